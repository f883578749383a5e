// Stand-in for SQL Server used by the example and the tests: runs what the TDS side receives on
// one in-memory SQLite database. T-SQL is translated to SQLite for the statements the library
// sends, and the catalog (sys.tables, sys.columns, ...) is kept as real tables in an attached
// schema named sys.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public class SqlResult
    {
        /// <summary>
        /// Null when the statement returns no rows.
        /// </summary>
        public List<string> Columns { get; set; }
        public List<object[]> Rows { get; } = new List<object[]>();
        public int RecordsAffected { get; set; } = -1;
    }

    internal partial class SqlEngine
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private readonly SqliteConnection m_db = new SqliteConnection("Data Source=:memory:");
        private int m_nextObjectId = 1000;

        public SqlEngine()
        {
            m_db.Open();
            Run(@"ATTACH DATABASE ':memory:' AS sys;
                CREATE TABLE sys.tables (object_id int, name text, schema_id int);
                CREATE TABLE sys.views (object_id int, name text, schema_id int);
                CREATE TABLE sys.columns (object_id int, column_id int, name text, system_type_id int, user_type_id int, max_length int, precision int, scale int, is_nullable int, is_identity int);
                CREATE TABLE sys.indexes (object_id int, index_id int, name text, type_desc text, is_primary_key int);
                CREATE TABLE sys.index_columns (object_id int, index_id int, index_column_id int, column_id int);", null);
            CreateRoutineCatalog();
        }

        /// <summary>
        /// Declarations, sp_executesql's list such as "@Id int,@Photo nvarchar(4000)", are checked
        /// against the columns that the parameters go into.
        /// </summary>
        public List<SqlResult> Execute(string sql, Dictionary<string, object> parameters, string declarations = null)
        {
            lock (m_db)
            {
                sql = Regex.Replace(sql, @"^(\s*--[^\n]*)*", "").Trim();
                if (declarations != null)
                    CheckBinaryTargets(sql, declarations);
                return Dispatch(sql, parameters);
            }
        }

        private List<SqlResult> Dispatch(string sql, Dictionary<string, object> parameters)
        {
            Match m;
            if ((m = Regex.Match(sql, @"^CREATE\s+TABLE\s+(?<name>\S+)\s*\((?<body>.*)\)\s*;?$", Options)).Success)
                return CreateTable(ObjectName(m), m.Groups["body"].Value);
            if ((m = Regex.Match(sql, @"^CREATE\s+VIEW\s+(?<name>\S+)\s+AS\s+(?<body>.*?);?$", Options)).Success)
                return CreateView(ObjectName(m), m.Groups["body"].Value);
            if ((m = Regex.Match(sql, @"^CREATE\s+(?<unique>UNIQUE\s+)?(?<kind>CLUSTERED\s+|NONCLUSTERED\s+)?INDEX\s+(?<index>\S+)\s+ON\s+(?<name>\S+)\s*\((?<cols>[^)]*)\)\s*;?$", Options)).Success)
                return CreateIndex(ObjectName(m), m.Groups["index"].Value.Trim('[', ']'), m.Groups["unique"].Success, m.Groups["kind"].Value.Trim().ToUpperInvariant(), m.Groups["cols"].Value);
            if ((m = Regex.Match(sql, @"^DROP\s+(?<kind>TABLE|VIEW)\s+(?<exists>IF\s+EXISTS\s+)?(?<name>\S+?);?$", Options)).Success)
                return Drop(m.Groups["kind"].Value.ToLowerInvariant() + "s", ObjectName(m), m.Groups["exists"].Success);
            return DispatchRoutine(sql, parameters) ?? Run(Translate(sql), parameters);
        }

        private static string ObjectName(Match m) => ObjectName(m.Groups["name"].Value);

        /// <summary>
        /// A name without its dbo schema and brackets: [dbo].[T] gives T.
        /// </summary>
        private static string ObjectName(string name) => Regex.Replace(name, @"^(\[dbo\]|dbo)\.", "", RegexOptions.IgnoreCase).Trim('[', ']');

        private int NextObjectId() => m_nextObjectId += 16;

        #region Tables and views

        private List<SqlResult> CreateTable(string name, string body)
        {
            var columns = new List<(string Name, string Type, bool NotNull, bool Identity)>();
            var key = new List<string>();
            string keyName = null, keyType = null;
            void Key(Match m)
            {
                keyName = m.Groups["cn"].Success ? m.Groups["cn"].Value.Trim('[', ']') : null;
                keyType = m.Groups["kind"].Success ? m.Groups["kind"].Value.ToUpperInvariant() : null;
            }
            foreach (var item in Split(body, ','))
            {
                var pk = Regex.Match(item, @"^(CONSTRAINT\s+(?<cn>\S+)\s+)?PRIMARY\s+KEY\s*(?<kind>CLUSTERED|NONCLUSTERED)?\s*\((?<cols>[^)]*)\)", Options);
                if (pk.Success)
                {
                    key.AddRange(Split(pk.Groups["cols"].Value, ',').Select(c => Regex.Replace(c, @"\s+(ASC|DESC)$", "", RegexOptions.IgnoreCase).Trim('[', ']')));
                    Key(pk);
                    continue;
                }
                var col = Regex.Match(item, @"^(?<name>\[[^\]]+\]|\w+)\s+(?<type>\w+(\s*\([^)]*\))?)(?<rest>.*)$", Options);
                if (!col.Success)
                    throw new SqlError(102, $"Incorrect syntax near '{item}'.");
                var rest = col.Groups["rest"].Value;
                // Only NOT NULL and IDENTITY are read from the rest of a column definition; a
                // DEFAULT, a CHECK or an identity seed is dropped here, where SQL Server applies
                // them.
                columns.Add((col.Groups["name"].Value.Trim('[', ']'), col.Groups["type"].Value, Regex.IsMatch(rest, @"\bNOT\s+NULL\b", Options), Regex.IsMatch(rest, @"\bIDENTITY\b", Options)));
                var inline = Regex.Match(rest, @"(CONSTRAINT\s+(?<cn>\S+)\s+)?PRIMARY\s+KEY\s*(?<kind>CLUSTERED|NONCLUSTERED)?", Options);
                if (inline.Success)
                {
                    key.Add(columns.Last().Name);
                    Key(inline);
                }
            }

            // An identity key becomes INTEGER PRIMARY KEY, which SQLite numbers itself; SQLite takes
            // no (max) in a type, so it is kept as (-1).
            bool identityKey = key.Count == 1 && columns.Any(c => c.Identity && c.Name.Equals(key[0], StringComparison.OrdinalIgnoreCase));
            var ddl = new StringBuilder($"CREATE TABLE [{name}] (");
            // An IDENTITY column that is not the table's single key column gets no automatic
            // numbering here, while SQL Server numbers every identity column.
            ddl.Append(string.Join(", ", columns.Select(c => identityKey && c.Identity ? $"[{c.Name}] INTEGER PRIMARY KEY" : $"[{c.Name}] {SqliteType(c.Type)}{(c.NotNull ? " NOT NULL" : "")}")));
            if (key.Count > 0 && !identityKey)
                ddl.Append(", PRIMARY KEY (" + string.Join(", ", key.Select(k => $"[{k}]")) + ")");
            Run(ddl.Append(")").ToString(), null);

            int id = NextObjectId();
            Insert("tables", id, name, 1);
            for (int i = 0; i < columns.Count; i++)
                InsertColumn(id, i + 1, columns[i].Name, columns[i].Type, !columns[i].NotNull, columns[i].Identity);
            if (key.Count > 0)
            {
                // A nonclustered key leaves the table a heap (index_id 0), so the key takes index_id 2.
                int keyIndex = keyType == "NONCLUSTERED" ? 2 : 1;
                // A key without a CONSTRAINT name is recorded as PK__ plus the table name, whereas
                // SQL Server adds a generated suffix to such names.
                Insert("indexes", id, keyIndex, keyName ?? $"PK__{name}", keyType ?? "CLUSTERED", 1);
                for (int i = 0; i < key.Count; i++)
                    Insert("index_columns", id, keyIndex, i + 1, columns.FindIndex(c => c.Name.Equals(key[i], StringComparison.OrdinalIgnoreCase)) + 1);
            }
            return new List<SqlResult>();
        }

        /// <summary>
        /// An index is recorded in sys.indexes and sys.index_columns beside the table's key: a
        /// clustered one takes index_id 1, any other the next free id from 2.
        /// </summary>
        private List<SqlResult> CreateIndex(string table, string index, bool unique, string kind, string columns)
        {
            var names = Split(columns, ',').Select(c => Regex.Replace(c, @"\s+(ASC|DESC)$", "", RegexOptions.IgnoreCase).Trim('[', ']')).ToList();
            Run($"CREATE {(unique ? "UNIQUE " : "")}INDEX [{index}] ON [{table}] ({string.Join(", ", names.Select(n => $"[{n}]"))})", null);
            var id = Run("SELECT object_id FROM sys.tables WHERE name = @name COLLATE NOCASE", new Dictionary<string, object> { ["@name"] = table })[0].Rows[0][0];
            // A second clustered index is accepted here and also gets index_id 1, whereas SQL
            // Server refuses more than one clustered index per table.
            var indexId = kind == "CLUSTERED" ? 1L : (long)Run("SELECT IFNULL(MAX(index_id), 1) + 1 FROM sys.indexes WHERE object_id = @id", new Dictionary<string, object> { ["@id"] = id })[0].Rows[0][0];
            Insert("indexes", id, indexId, index, kind == "CLUSTERED" ? kind : "NONCLUSTERED", 0);
            for (int i = 0; i < names.Count; i++)
                Run("INSERT INTO sys.index_columns SELECT object_id, @index, @i, column_id FROM sys.columns WHERE object_id = @id AND name = @name COLLATE NOCASE",
                    new Dictionary<string, object> { ["@id"] = id, ["@index"] = indexId, ["@i"] = i + 1, ["@name"] = names[i] });
            return new List<SqlResult>();
        }

        /// <summary>
        /// A view's columns take the declared types of the columns it selects, as SQLite reports
        /// them through pragma_table_info.
        /// </summary>
        private List<SqlResult> CreateView(string name, string select)
        {
            Run($"CREATE VIEW [{name}] AS {Translate(select)}", null);
            int id = NextObjectId();
            Insert("views", id, name, 1);
            var columns = Run("SELECT name, type FROM pragma_table_info(@name)", new Dictionary<string, object> { ["@name"] = name })[0].Rows;
            for (int i = 0; i < columns.Count; i++)
                InsertColumn(id, i + 1, (string)columns[i][0], (string)columns[i][1], true, false);
            return new List<SqlResult>();
        }

        private List<SqlResult> Drop(string kind, string name, bool ifExists)
        {
            var found = Run($"SELECT object_id FROM sys.{kind} WHERE name = @name COLLATE NOCASE", new Dictionary<string, object> { ["@name"] = name })[0].Rows;
            if (found.Count == 0)
            {
                if (ifExists)
                    return new List<SqlResult>();
                throw new SqlError(3701, $"Cannot drop the {kind.TrimEnd('s')} '{name}', because it does not exist or you do not have permission.");
            }
            Run($"DROP {kind.TrimEnd('s').ToUpperInvariant()} [{name}]", null);
            DeleteCatalog(found[0][0]);
            return new List<SqlResult>();
        }

        private void DeleteCatalog(object objectId)
        {
            foreach (var table in new[] { "tables", "views", "columns", "indexes", "index_columns", "procedures", "parameters" })
                Run($"DELETE FROM sys.{table} WHERE object_id = @id", new Dictionary<string, object> { ["@id"] = objectId });
        }

        private void InsertColumn(int objectId, int columnId, string name, string type, bool nullable, bool identity)
        {
            var t = SqlType(type);
            Insert("columns", objectId, columnId, name, t.Id, t.Id, t.Length, t.Precision, t.Scale, nullable, identity);
        }

        private void Insert(string table, params object[] values)
        {
            var parameters = new Dictionary<string, object>();
            for (int i = 0; i < values.Length; i++)
                parameters["@p" + i] = values[i];
            Run($"INSERT INTO sys.{table} VALUES ({string.Join(", ", parameters.Keys)})", parameters);
        }

        /// <summary>
        /// SQL Server converts no character type to a binary one implicitly, not even a NULL: an
        /// INSERT (columns paired with values by position) or UPDATE ... SET that puts a parameter
        /// declared char, varchar, nchar or nvarchar into a binary, varbinary or image column is
        /// refused with 257.
        /// </summary>
        private void CheckBinaryTargets(string sql, string declarations)
        {
            var declared = Split(declarations, ',').Select(d => Regex.Match(d, @"^(@\w+)\s+(\w+)")).Where(d => d.Success)
                .ToDictionary(d => d.Groups[1].Value, d => d.Groups[2].Value.ToLowerInvariant(), StringComparer.OrdinalIgnoreCase);
            var pairs = new List<(string Column, string Value)>();
            Match m;
            if ((m = Regex.Match(sql, @"^INSERT\s+INTO\s*(?<name>\S+?)\s*\((?<cols>[^)]*)\)\s*VALUES\s*\((?<vals>.*)\)\s*;?$", Options)).Success)
                pairs.AddRange(Split(m.Groups["cols"].Value, ',').Zip(Split(m.Groups["vals"].Value, ','), (c, v) => (c, v)));
            else if ((m = Regex.Match(sql, @"^UPDATE\s+(?<name>\S+)\s+SET\s+(?<set>.*)$", Options)).Success)
            {
                var set = m.Groups["set"].Value;
                pairs.AddRange(Split(set.Substring(0, FindTopLevel(set, 0, "WHERE")), ',')
                    .Select(item => item.Split(new[] { '=' }, 2)).Where(p => p.Length == 2).Select(p => (p[0], p[1])));
            }
            else
                return;

            var columns = Run(@"SELECT c.name, c.system_type_id, c.max_length FROM sys.columns c JOIN sys.tables t ON t.object_id = c.object_id
                WHERE t.name = @name COLLATE NOCASE AND c.system_type_id IN (34, 165, 173)", new Dictionary<string, object> { ["@name"] = ObjectName(m) })[0].Rows;
            foreach (var (column, value) in pairs)
            {
                var target = columns.FirstOrDefault(c => ((string)c[0]).Equals(column.Trim().Trim('[', ']'), StringComparison.OrdinalIgnoreCase));
                if (target == null || !declared.TryGetValue(value.Trim(), out var type) || !new[] { "char", "varchar", "nchar", "nvarchar" }.Contains(type))
                    continue;
                var name = Convert.ToInt32(target[1]) == 34 ? "image" : Convert.ToInt32(target[1]) == 173 ? "binary" : "varbinary";
                throw new SqlError(257, $"Implicit conversion from data type {type} to {name}{(Convert.ToInt32(target[2]) == -1 ? "(max)" : "")} is not allowed. Use the CONVERT function to run this query.");
            }
        }

        private static string SqliteType(string declared) => Regex.Replace(declared, @"\(\s*max\s*\)", "(-1)", RegexOptions.IgnoreCase);

        /// <summary>
        /// SQL Server's catalog values (system_type_id, max_length, precision, scale) for a
        /// declared type such as nvarchar(50) or decimal(18,2).
        /// </summary>
        private static (int Id, int Length, int Precision, int Scale) SqlType(string declared)
        {
            var m = Regex.Match(declared.Trim(), @"^\[?(?<name>\w+)\]?\s*(\(\s*(?<a>-?\w+)\s*(,\s*(?<b>\d+)\s*)?\))?", RegexOptions.IgnoreCase);
            var a = m.Groups["a"].Value;
            int n = a.Equals("max", StringComparison.OrdinalIgnoreCase) ? -1 : a.Length > 0 ? int.Parse(a) : 1;
            switch (m.Groups["name"].Value.ToLowerInvariant())
            {
                case "tinyint": return (48, 1, 3, 0);
                case "smallint": return (52, 2, 5, 0);
                case "int": case "integer": return (56, 4, 10, 0);
                case "bigint": return (127, 8, 19, 0);
                case "bit": return (104, 1, 1, 0);
                case "decimal":
                case "numeric":
                    int p = a.Length > 0 ? n : 18;
                    int s = m.Groups["b"].Success ? int.Parse(m.Groups["b"].Value) : 0;
                    return (m.Groups["name"].Value.ToLowerInvariant() == "decimal" ? 106 : 108, p <= 9 ? 5 : p <= 19 ? 9 : p <= 28 ? 13 : 17, p, s);
                case "money": return (60, 8, 19, 4);
                // float(n) is recorded as float(53) for any n here, whereas SQL Server treats
                // float(1) to float(24) as real, with max_length 4 and precision 24.
                case "float": return (62, 8, 53, 0);
                case "date": return (40, 3, 10, 0);
                case "datetime": return (61, 8, 23, 3);
                // datetime2(n) is recorded with precision 27 and scale 7 for any n here, whereas
                // SQL Server records the declared scale.
                case "datetime2": return (42, 8, 27, 7);
                case "uniqueidentifier": return (36, 16, 0, 0);
                case "char": return (175, n, 0, 0);
                case "varchar": return (167, n, 0, 0);
                case "nchar": return (239, n == -1 ? -1 : 2 * n, 0, 0);
                case "nvarchar": return (231, n == -1 ? -1 : 2 * n, 0, 0);
                case "varbinary": return (165, n, 0, 0);
                case "xml": return (241, -1, 0, 0);
                // binary, image, real, time, text, smalldatetime and other types that SQL Server
                // accepts are refused here with 2715.
                default: throw new SqlError(2715, $"Column, parameter, or variable: Cannot find data type {declared}.");
            }
        }

        #endregion

        #region Running SQL

        /// <summary>
        /// Runs SQLite text with the parameters bound by name; one result per row set, and one
        /// with the count for INSERT, UPDATE and DELETE.
        /// </summary>
        private List<SqlResult> Run(string sql, Dictionary<string, object> parameters)
        {
            var results = new List<SqlResult>();
            using (var cmd = m_db.CreateCommand())
            {
                cmd.CommandText = sql;
                foreach (var p in parameters ?? new Dictionary<string, object>())
                    cmd.Parameters.AddWithValue(p.Key, ToSqlite(p.Value));
                try
                {
                    int affected;
                    using (var rd = cmd.ExecuteReader())
                    {
                        do
                        {
                            if (rd.FieldCount == 0)
                                continue;
                            var result = new SqlResult { Columns = Enumerable.Range(0, rd.FieldCount).Select(rd.GetName).ToList() };
                            while (rd.Read())
                            {
                                var row = new object[rd.FieldCount];
                                rd.GetValues(row);
                                result.Rows.Add(row);
                            }
                            results.Add(result);
                        }
                        while (rd.NextResult());
                        affected = rd.RecordsAffected;
                    }
                    if (Regex.IsMatch(sql, @"^\s*(INSERT|UPDATE|DELETE)\b", RegexOptions.IgnoreCase))
                        results.Add(new SqlResult { RecordsAffected = affected });
                }
                catch (SqliteException ex)
                {
                    var missing = Regex.Match(ex.Message, @"no such table: (?:main\.)?([^\s']+)");
                    if (missing.Success)
                        throw new SqlError(208, $"Invalid object name '{missing.Groups[1].Value}'.");
                    // Other SQLite failures, such as a duplicate key, all come back as 50000 with
                    // SQLite's message, whereas SQL Server raises its own numbers, such as 2627
                    // for a duplicate key.
                    throw new SqlError(50000, ex.Message.Replace("SQLite Error", "Error"));
                }
            }
            return results;
        }

        /// <summary>
        /// DateTime as sortable text, Guid as its text and decimal as a number, so that they
        /// compare and read back sensibly.
        /// </summary>
        private static object ToSqlite(object value)
        {
            switch (value)
            {
                // Text keeps only milliseconds, so datetime2 values lose their sub-millisecond
                // ticks here, unlike SQL Server's 100-nanosecond datetime2.
                case DateTime d: return d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                case Guid g: return g.ToString();
                // decimal is stored as a double here, so values needing more than about 15
                // significant digits are not kept exactly, unlike SQL Server's exact decimal.
                case decimal m: return (double)m;
                case bool b: return b ? 1L : 0L;
                case float f: return (double)f;
                case null: return DBNull.Value;
                default: return value;
            }
        }

        /// <summary>
        /// T-SQL to SQLite for the forms the library sends: TOP n becomes LIMIT n (in a subquery too), DELETE gets its
        /// FROM, [Alias] = expr select items become expr AS [Alias], ISNULL becomes IFNULL, and the
        /// dbo schema and N'' prefixes are dropped.
        /// </summary>
        private static string Translate(string sql)
        {
            sql = Regex.Replace(sql, @"(\[dbo\]|\bdbo)\.", "", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bISNULL\s*\(", "IFNULL(", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"(?<![\w'])N'", "'");
            sql = Regex.Replace(sql, @"^\s*DELETE\s+(?!FROM\b)", "DELETE FROM ", RegexOptions.IgnoreCase);
            var top = Regex.Match(sql, @"^\s*SELECT\s+TOP\s*\(?\s*(\d+)\s*\)?", RegexOptions.IgnoreCase);
            if (top.Success)
                sql = "SELECT" + sql.Substring(top.Length).TrimEnd().TrimEnd(';') + " LIMIT " + top.Groups[1].Value;
            for (Match sub; (sub = Regex.Match(sql, @"\(\s*SELECT\s+TOP\s*\(?\s*(\d+)\s*\)?", RegexOptions.IgnoreCase)).Success;)
            {
                int close = sub.Index + 1;
                while (Depth(sql, sub.Index, close + 1) > 0)
                    close = Skip(sql, close) + 1;
                sql = sql.Substring(0, sub.Index) + "(SELECT " + sql.Substring(sub.Index + sub.Length, close - sub.Index - sub.Length) + " LIMIT " + sub.Groups[1].Value + sql.Substring(close);
            }

            var select = Regex.Match(sql, @"^\s*SELECT\s+(DISTINCT\s+)?", RegexOptions.IgnoreCase);
            if (!select.Success)
                return sql;
            int end = FindTopLevel(sql, select.Length, "FROM");
            var items = Split(sql.Substring(select.Length, end - select.Length), ',')
                .Select(item => Regex.Replace(item, @"^\[([^\]]+)\]\s*=(?!=)\s*(.+)$", "$2 AS [$1]", Options));
            return sql.Substring(0, select.Length) + string.Join(", ", items) + " " + sql.Substring(end);
        }

        /// <summary>
        /// Splits on a separator outside parentheses, brackets and string literals.
        /// </summary>
        private static List<string> Split(string text, char separator)
        {
            var parts = new List<string>();
            int start = 0;
            for (int i = 0; i <= text.Length; i = Skip(text, i) + 1)
            {
                if (i == text.Length || (text[i] == separator && Depth(text, start, i) == 0))
                {
                    if (text.Substring(start, i - start).Trim().Length > 0)
                        parts.Add(text.Substring(start, i - start).Trim());
                    start = i + 1;
                }
            }
            return parts;
        }

        /// <summary>
        /// The position of a keyword outside parentheses, brackets and string literals, or the
        /// text's end.
        /// </summary>
        private static int FindTopLevel(string text, int start, string keyword)
        {
            for (int i = start; i < text.Length; i = Skip(text, i) + 1)
            {
                if (string.Compare(text, i, keyword, 0, keyword.Length, StringComparison.OrdinalIgnoreCase) == 0 && (i == 0 || !char.IsLetterOrDigit(text[i - 1]))
                    && (i + keyword.Length >= text.Length || !char.IsLetterOrDigit(text[i + keyword.Length])) && Depth(text, start, i) == 0)
                    return i;
            }
            return text.Length;
        }

        /// <summary>
        /// Moves past a string literal or bracketed name that starts at i.
        /// </summary>
        private static int Skip(string text, int i)
        {
            if (i >= text.Length)
                return i;
            char close = text[i] == '\'' ? '\'' : text[i] == '[' ? ']' : '\0';
            if (close == '\0')
                return i;
            int end = text.IndexOf(close, i + 1);
            return end < 0 ? text.Length - 1 : end;
        }

        private static int Depth(string text, int start, int end)
        {
            int depth = 0;
            for (int i = start; i < end; i = Skip(text, i) + 1)
                depth += text[i] == '(' ? 1 : text[i] == ')' ? -1 : 0;
            return depth;
        }

        #endregion
    }
}
