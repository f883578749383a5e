/*
 * Holds SQL Server connection settings as properties, builds a connection string from them and
 * parses one back. The ConnectionString getter starts from a Data Source part and passes it
 * through the Add overloads, which drop blank strings and zero ints, so unset settings add
 * nothing. FromConnectionString reads a string through SqlConnectionStringBuilder and splits its
 * data source into Server and Port. ToString returns the built string.
 */
using System;
using System.Data.SqlClient;
using Newtonsoft.Json;
using System.Diagnostics;
using ValraLin.FrameWork;
using ValraLin.FrameWork.Extensions;

namespace ValraLin.SqlOrm
{
    public class DsConnection
    {
        public int Port { get; set; } = 1433;

        /// <summary>
        /// Derived from Server alone and excluded from JSON, so settings with only a Database
        /// filled in still count as empty.
        /// </summary>
        [JsonIgnore]
        public bool HasContent => !string.IsNullOrWhiteSpace(Server);
        public string Server { get; set; }  

        public string Database { get; set; }

        public bool IntegratedSecurity { get; set; }

        public bool PersistSecurityInfo { get; set; }

        /// <summary>
        /// Zero leaves the Connect Timeout key out of ConnectionString.
        /// </summary>
        public int ConnectionTimeout { get; set; }

        public string ApplicationName { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        internal string ConnectionString
        {
            get
            {
                // Port is appended after a comma unless it is 0, even when Server is empty, giving
                // "Data Source=,1433".
                var s = Port == 0 ? $"Data Source={Server}" : $"Data Source={Server},{Port}";

                s = s.Add("Initial Catalog", Database);
                // Bools go through the string overload as "True" or "False", never blank, so these
                // two keys are written even when false.
                s = s.Add("Integrated Security", IntegratedSecurity);
                s = s.Add("Persist Security Info", PersistSecurityInfo);
                // Appended whenever non-blank, whatever IntegratedSecurity is set to.
                s = s.Add("User ID", UserName);
                s = s.Add("Password", Password);
                s = s.Add("Connect Timeout", ConnectionTimeout);
                s = s.Add("Application Name", ApplicationName);
                return s;
            }
        }

        public static DsConnection FromConnectionString(string connectionString)
        {
            try
            {
                // A malformed string makes the builder throw; the catch below writes it to debug
                // output and rethrows.
                var sc = new SqlConnectionStringBuilder(connectionString);
                var con = new DsConnection
                {
                    ApplicationName = sc.ApplicationName,
                    ConnectionTimeout = sc.ConnectTimeout,
                    Database = sc.InitialCatalog,
                    IntegratedSecurity = sc.IntegratedSecurity,
                    Password = sc.Password,
                    PersistSecurityInfo = sc.PersistSecurityInfo,
                    UserName = sc.UserID
                };
                // Splits at the first comma only: "db01,1433" gives Server "db01" and Port from
                // "1433"; without a comma Port keeps its default of 1433, except for a named
                // instance such as "db01\SQLEXPRESS", whose port is looked up, so Port becomes 0.
                if (sc.DataSource.Contains(","))
                {
                    var i = sc.DataSource.IndexOf(",", StringComparison.Ordinal);
                    con.Server = sc.DataSource.Left(i);
                    con.Port = sc.DataSource.Substring(i + 1).SafeInt();
                }
                else
                {
                    con.Server = sc.DataSource;
                    if (con.Server.Contains("\\"))
                        con.Port = 0;
                }
                return con;
            }
            catch (Exception e)
            {
                Debug.WriteLine("FromConnectionString(...)");
                Debug.WriteLine(e);
                // A bare throw keeps the original exception and its stack trace.
                throw;
            }
        }

        public override string ToString() => ConnectionString;
    }

    internal static class DsConnectionExtension
    {
        internal static string Add(this string source, string parameter, bool value) => source.Add(parameter, value.ToString());

        /// <summary>
        /// Zero is treated as unset and skipped; negative values are still written.
        /// </summary>
        internal static string Add(this string source, string parameter, int value) => value == 0 ? source : source.Add(parameter, value.ToString());

        /// <summary>
        /// Null, empty or whitespace-only values leave the string unchanged; others are passed on
        /// as parameter=value.
        /// </summary>
        internal static string Add(this string source, string parameter, string value) => string.IsNullOrWhiteSpace(value) ? source : source.SeperatorAdd( parameter + "=" + value);
    }

}
