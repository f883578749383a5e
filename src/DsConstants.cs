/*
 * File names for the creator's log and for its plain and encoded settings files, plus the
 * auto-property accessor text.
 */
namespace ValraLin.SqlOrm
{
    public static class DsConstants
    {
        internal const string GetSet = "{ get; set; }";
        public static string LogFile => "DsCreator.log";
        public static string ConfigFile => "DsCreatorConfig.json";
        public static string ConfigFileX => "DsCreatorConfig.jsonx";

    }
}
