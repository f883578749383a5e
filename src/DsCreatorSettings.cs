/*
 * Settings for the generator and for runtime database access, loaded from and saved to JSON by
 * DsSettings, with defaults for namespaces, output path, name prefixes and flags.
 */
using System.Collections.Generic;

namespace ValraLin.SqlOrm
{
    public class DsCreatorSettings
    {
        private string m_listSuffix;
        public string DatabaseNameSpace { get; set; } = "ValraLin.ProjectX";

        public string ControllerNameSpace { get; set; } = "ValraLin.ProjectX";

        public string ObjectNameSpace { get; set; } = "ValraLin.ProjectX";

        public string DestinationPath { get; set; } = @"C:\ORM\";

        public bool CleanBeforeBuild { get; set; } = true;

        public string ListSuffix
        {
            // A blank or missing suffix falls back to List, so the getter never returns blank.
            get
            {
                if (string.IsNullOrWhiteSpace(m_listSuffix))
                    m_listSuffix = "List";
                return m_listSuffix;
            }
            set => m_listSuffix = value;
        }
        /// <summary>
        /// Has no setter; the constructor creates the list, and Newtonsoft.Json fills that existing
        /// list when deserializing.
        /// </summary>
        public List<string> IgnoreItems { get; }
        /// <summary>
        /// A public field rather than a property; Newtonsoft.Json still reads and writes it.
        /// </summary>
        public bool UsePrefix = true;
        public string TablePrefix { get; set; } = "T_";
        public string ViewPrefix { get; set; } = "V_";
        public string StoredProcedurePrefix { get; set; } = "P_";
        public string ModelsNamespacePart { get; set; } = "Models";
        public string ControllersNamespacePart { get; set; } = "Controllers";
        public string ConnectionString { get; set; }
        public bool UseResharperSuppression { get; set; } = true;
        public bool GeneratePartialUserClasses { get; set; } = false;

        public DsCreatorSettings()
        {
            IgnoreItems = new List<string>();
        }
    }
}
