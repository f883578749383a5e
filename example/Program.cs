using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ValraLin.SqlOrm;

namespace Example
{
    /// <summary>
    /// Does the caller's part: creates the example database, generates the classes for it into
    /// Models.gen/ and then uses them.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            var projectPath = Directory.GetCurrentDirectory();
            DsSettings.Load(projectPath);

            var script = File.ReadAllText(Path.Combine(projectPath, "schema.sql"));
            using (var connection = new SqlConnection(DsSettings.Creator.ConnectionString))
            {
                connection.Open();
                foreach (var batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase).Where(b => b.Trim().Length > 0))
                {
                    using (var command = new SqlCommand(batch, connection))
                        command.ExecuteNonQuery();
                }
            }
            Console.WriteLine("Database created from schema.sql");

            DsCreator.Build();
            var generated = Path.Combine(DsSettings.Creator.DestinationPath, DsSettings.Creator.ModelsNamespacePart + ".gen");
            foreach (var file in Directory.GetFiles(generated, "*.cs", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                Console.WriteLine("Generated " + Path.GetRelativePath(projectPath, file));
        }
    }
}
