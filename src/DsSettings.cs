/*
 * Holds the process-wide DsCreatorSettings, loading them on first access from the application's
 * base directory and writing them back as a plain JSON file and an encoded copy. Load prefers the
 * plain file but accepts either form, and falls back to defaults when neither file exists or
 * reading fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using ValraLin.FrameWork;
using Newtonsoft.Json;
using Formatting = Newtonsoft.Json.Formatting;

namespace ValraLin.SqlOrm
{
    public static class DsSettings
    {
        /// <summary>
        /// The base directory, joined with the relative search path when one is set.
        /// </summary>
        private static string CurrentPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppDomain.CurrentDomain.RelativeSearchPath ?? "");

        private static DsCreatorSettings creator;

        public static string Version => "2.0.705";

        public static DsCreatorSettings Creator
        {
            get
            {
                // The first read loads from the application's path; assigning Creator beforehand
                // skips that.
                if (creator == null)
                    Load(CurrentPath);
                return creator;
            }
            set => creator = value;
        }

        public static void Load(string projectPath)
        {
            try
            {
                string file = Path.Combine(projectPath, DsConstants.ConfigFile);
                if (!File.Exists(file))
                {
                    // Without the plain file, the encoded one is tried.
                    file = Path.Combine(projectPath, DsConstants.ConfigFileX);
                }
                if (File.Exists(file))
                {
                    string json = File.ReadAllText(file);
                    // Text that does not start with a brace is treated as encoded and passed to
                    // Encryption.Decrypt.
                    if (!json.StartsWith("{"))
                        json = Encryption.Decrypt(json);
                    Creator = JsonConvert.DeserializeObject<DsCreatorSettings>(json);
                    // When the encoded copy is missing, both files are written, which also
                    // rewrites the plain file from the loaded settings.
                    if (!File.Exists(Path.Combine(projectPath, DsConstants.ConfigFileX)))
                    {
                        Save(projectPath);
                    }
                }
                else
                {
                    // With no settings file, defaults pointing at this path are created and
                    // written out as both files.
                    Creator = new DsCreatorSettings
                    {
                        DestinationPath = projectPath,
                    };
                    Save(projectPath);
                }
            }
            catch (Exception ex)
            {
                // Any failure leaves in-memory defaults with a fixed connection string and writes
                // nothing; the error only goes to the debug output.
                Creator = new DsCreatorSettings
                {
                    DestinationPath = projectPath,
                    ConnectionString = "Data Source=127.0.0.1;Initial Catalog=MyDatabase;Integrated Security=True;Persist Security Info=False"
                };
                Debug.WriteLine(ex);
            }
        }


        public static void Save(string projectPath)
        {
            // Failures are only written to debug output, so a caller cannot tell whether the files
            // were written.
            try
            {
                string file = Path.Combine(projectPath, DsConstants.ConfigFile);
                // Creates the folder if needed before writing both files.
                Directory.CreateDirectory(projectPath);
                string json = JsonConvert.SerializeObject(Creator, Formatting.Indented);
                File.WriteAllText(file, json);
                file = Path.Combine(projectPath, DsConstants.ConfigFileX);
                File.WriteAllText(file, Encryption.Encrypt(json));
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex);
            }
        }
    }
}
