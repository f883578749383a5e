/*
 * Helpers that clip a string to its first or last n characters and join values with a separator.
 */
namespace ValraLin.FrameWork.Extensions
{
    /// <summary>
    /// String helpers for building SQL fragments and connection strings.
    /// </summary>
    public static class StringExtensions
    {
        public static string Left(this string value, int length) => value.Length <= length ? value : value.Substring(0, length);

        public static string Right(this string value, int length) => value.Length <= length ? value : value.Substring(value.Length - length);

        public static string CommaAdd(this string source, string value) => source.SeperatorAdd(value, ",");

        /// <summary>
        /// A null or empty source gives value alone: "" with "a" gives "a", then "a" with "b" gives
        /// "a,b".
        /// </summary>
        public static string SeperatorAdd(this string source, string value, string seperator = ";") => string.IsNullOrEmpty(source) ? value : source + seperator + value;
    }
}
