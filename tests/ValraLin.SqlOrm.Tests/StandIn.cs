using System;
using System.Data.SqlClient;
using System.IO;
using System.Text.RegularExpressions;
using SqlServerStandIn;

namespace ValraLin.SqlOrm.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in in-process once, with the example's schema.sql run on it.
    /// </summary>
    internal static class StandIn
    {
        /// <summary>
        /// The default Lazy mode lets only one thread run Start, so parallel tests share one
        /// server.
        /// </summary>
        private static readonly Lazy<string> s_connectionString = new Lazy<string>(Start);

        public static string ExampleFolder
        {
            get
            {
                var folder = new DirectoryInfo(AppContext.BaseDirectory);
                // Climbs from the build output folder until an ancestor holds example/schema.sql.
                while (!File.Exists(Path.Combine(folder.FullName, "example", "schema.sql")))
                    folder = folder.Parent;
                return Path.Combine(folder.FullName, "example");
            }
        }

        public static DsCreatorSettings Settings(string destinationPath) => new DsCreatorSettings
        {
            ConnectionString = s_connectionString.Value,
            DestinationPath = destinationPath,
            DatabaseNameSpace = "Example"
        };

        private static string Start()
        {
            // The value returned by TdsServer.Start becomes the port in the connection string.
            var connectionString = $"Data Source=127.0.0.1,{TdsServer.Start(0)};Initial Catalog=Example;User ID=sa;Password=Example";
            using (var connection = new SqlConnection(connectionString))
            {
                connection.Open();
                // GO is a client-side batch separator, not T-SQL, so the script is split on lines
                // holding only GO.
                foreach (var batch in Regex.Split(File.ReadAllText(Path.Combine(ExampleFolder, "schema.sql")), @"^\s*GO\s*$", RegexOptions.Multiline))
                {
                    // Skips blank pieces, such as the text after a trailing GO.
                    if (batch.Trim().Length > 0)
                        new SqlCommand(batch, connection).ExecuteNonQuery();
                }
            }
            return connectionString;
        }
    }
}
