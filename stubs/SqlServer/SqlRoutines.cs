// Stand-in for SQL Server used by the example and the tests: BEGIN TRY/CATCH, scalar functions,
// stored procedures and table types, with sys.procedures, sys.parameters and sys.table_types.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    internal partial class SqlEngine
    {
        private readonly Dictionary<string, Function> m_functions = new Dictionary<string, Function>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Procedure> m_procedures = new Dictionary<string, Procedure>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, TableType> m_types = new Dictionary<string, TableType>(StringComparer.OrdinalIgnoreCase);
        private int m_nextUserTypeId = 256;
        private int m_nextTemp;

        private class Function
        {
            public List<string> Parameters;
            public List<(string Condition, string Result)> Lines;
        }

        private class Procedure
        {
            public int ObjectId;
            public List<(string Name, string Type, string Default, TableType Table)> Parameters;
            public string Body;
        }

        private class TableType
        {
            public int UserTypeId;
            public List<(string Name, string Type)> Columns;
        }

        private void CreateRoutineCatalog()
        {
            Run(@"CREATE TABLE sys.procedures (object_id int, name text, schema_id int);
                CREATE TABLE sys.parameters (object_id int, parameter_id int, name text, system_type_id int, user_type_id int, max_length int, precision int, scale int, is_output int, is_readonly int);
                CREATE TABLE sys.table_types (name text, system_type_id int, user_type_id int, type_table_object_id int, schema_id int);", null);
        }

        /// <summary>
        /// The statements of this part, or null when the text is none of them.
        /// </summary>
        private List<SqlResult> DispatchRoutine(string sql, Dictionary<string, object> parameters)
        {
            Match m;
            // Any exception from the try part, syntax errors included, runs the catch part here,
            // while SQL Server does not catch compile errors raised at the same level as the TRY
            // block.
            if ((m = Regex.Match(sql, @"^BEGIN\s+TRY\b(?<try>.*?)\bEND\s+TRY\s*BEGIN\s+CATCH\b(?<catch>.*?)\bEND\s+CATCH\s*;?$", Options)).Success)
            {
                try
                {
                    return Dispatch(m.Groups["try"].Value.Trim(), parameters);
                }
                catch (Exception)
                {
                    var handler = m.Groups["catch"].Value.Trim();
                    return handler.Length > 0 ? Dispatch(handler, parameters) : new List<SqlResult>();
                }
            }
            // The declared RETURNS type is matched but dropped, so the result keeps whatever type
            // Evaluate gives it, whereas SQL Server converts the returned value to the declared
            // type.
            if ((m = Regex.Match(sql, @"^CREATE\s+FUNCTION\s+(?<name>[^\s(]+)\s*\((?<params>.*?)\)\s*RETURNS\s+\w+(\s*\([^)]*\))?\s+AS\s+BEGIN\b(?<body>.*)\bEND\s*;?$", Options)).Success)
                return CreateFunction(ObjectName(m), m.Groups["params"].Value, m.Groups["body"].Value);
            if ((m = Regex.Match(sql, @"^CREATE\s+PROC(EDURE)?\s+(?<name>[^\s(]+)\s*(?<params>.*?)\s+AS\s+(?<body>.*)$", Options)).Success)
                return CreateProcedure(ObjectName(m), m.Groups["params"].Value, m.Groups["body"].Value);
            if ((m = Regex.Match(sql, @"^CREATE\s+TYPE\s+(?<name>\S+)\s+AS\s+TABLE\s*\((?<body>.*)\)\s*;?$", Options)).Success)
                return CreateType(ObjectName(m), m.Groups["body"].Value);
            if ((m = Regex.Match(sql, @"^DROP\s+(?<kind>FUNCTION|PROC|PROCEDURE|TYPE)\s+(?<exists>IF\s+EXISTS\s+)?(?<name>\S+?);?$", Options)).Success)
                return DropRoutine(m.Groups["kind"].Value.ToUpperInvariant(), ObjectName(m), m.Groups["exists"].Success);
            return null;
        }

        private List<SqlResult> DropRoutine(string kind, string name, bool ifExists)
        {
            bool found;
            switch (kind)
            {
                case "FUNCTION":
                    found = m_functions.Remove(name);
                    break;
                case "TYPE":
                    found = m_types.Remove(name);
                    // A table type is removed even when a procedure parameter still uses it, while
                    // SQL Server refuses to drop a type that is still referenced.
                    if (found)
                        Run("DELETE FROM sys.table_types WHERE name = @name COLLATE NOCASE", new Dictionary<string, object> { ["@name"] = name });
                    break;
                default:
                    found = m_procedures.TryGetValue(name, out var procedure);
                    if (found)
                    {
                        m_procedures.Remove(name);
                        DeleteCatalog(procedure.ObjectId);
                    }
                    break;
            }
            if (!found && !ifExists)
                throw new SqlError(3701, $"Cannot drop the {kind.ToLowerInvariant()} '{name}', because it does not exist or you do not have permission.");
            return new List<SqlResult>();
        }

        private void MustBeNew(string name)
        {
            if (m_functions.ContainsKey(name) || m_procedures.ContainsKey(name) || m_types.ContainsKey(name))
                throw new SqlError(2714, $"There is already an object named '{name}' in the database.");
        }

        #region Functions

        /// <summary>
        /// Keeps the function's own text, one statement a line: "if (condition) return expression"
        /// or "return expression"; SQLite calls it by name.
        /// </summary>
        private List<SqlResult> CreateFunction(string name, string parameters, string body)
        {
            MustBeNew(name);
            var function = new Function
            {
                Parameters = Split(parameters, ',').Select(p => p.Split(' ', 2)[0]).ToList(),
                Lines = new List<(string, string)>()
            };
            // Only lines of the form if (condition) return expression or return expression are
            // accepted, where SQL Server takes any T-SQL statements in a function body.
            foreach (var line in body.Split('\n').Select(l => Regex.Replace(l, "--.*$", "").Trim()).Where(l => l.Length > 0))
            {
                var m = Regex.Match(line, @"^(if\s*\((?<cond>.*)\)\s*)?return\s+(?<expr>.+?);?$", Options);
                if (!m.Success)
                    throw new SqlError(156, $"Incorrect syntax near '{line}'.");
                function.Lines.Add((m.Groups["cond"].Success ? m.Groups["cond"].Value : null, m.Groups["expr"].Value));
            }
            m_functions[name] = function;
            m_db.CreateFunction(name, (object[] args) => CallFunction(name, args));
            return new List<SqlResult>();
        }

        private object CallFunction(string name, object[] args)
        {
            if (!m_functions.TryGetValue(name, out var function))
                throw new SqlError(4121, $"Cannot find either column \"dbo\" or the user-defined function or aggregate \"dbo.{name}\", or the name is ambiguous.");
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < function.Parameters.Count; i++)
                values[function.Parameters[i]] = i < args.Length ? args[i] : null;
            foreach (var line in function.Lines)
            {
                if (line.Condition == null || Condition(line.Condition, values))
                    return Evaluate(line.Result, values);
            }
            return null;
        }

        private static bool Condition(string text, Dictionary<string, object> values)
        {
            var m = Regex.Match(text.Trim(), @"^(?<a>.+?)\s*(?<op><>|!=|<=|>=|=|<|>)\s*(?<b>.+)$", Options);
            var a = Evaluate(m.Groups["a"].Value, values);
            var b = Evaluate(m.Groups["b"].Value, values);
            if (a == null || b == null)
                return false;
            int compare = IsNumber(a) && IsNumber(b)
                ? Convert.ToDouble(a).CompareTo(Convert.ToDouble(b))
                : string.Compare(Convert.ToString(a, CultureInfo.InvariantCulture), Convert.ToString(b, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
            switch (m.Groups["op"].Value)
            {
                case "=": return compare == 0;
                case "<": return compare < 0;
                case ">": return compare > 0;
                case "<=": return compare <= 0;
                case ">=": return compare >= 0;
                default: return compare != 0;
            }
        }

        /// <summary>
        /// Terms joined by +: string literals, numbers, parameters, convert(type, x), cast(x as
        /// type) and parentheses; + joins text when either side is text and adds numbers otherwise.
        /// </summary>
        private static object Evaluate(string text, Dictionary<string, object> values)
        {
            object result = null;
            bool first = true;
            foreach (var term in Split(text, '+'))
            {
                var value = Term(term, values);
                if (first)
                    result = value;
                else if (result == null || value == null)
                    result = null;
                else if (IsNumber(result) && IsNumber(value))
                    result = result is long x && value is long y ? x + y : Convert.ToDouble(result) + Convert.ToDouble(value);
                else
                    result = Convert.ToString(result, CultureInfo.InvariantCulture) + Convert.ToString(value, CultureInfo.InvariantCulture);
                first = false;
            }
            return result;
        }

        private static object Term(string term, Dictionary<string, object> values)
        {
            Match m;
            if ((m = Regex.Match(term, @"^N?'(?<s>(''|[^'])*)'$", Options)).Success)
                return m.Groups["s"].Value.Replace("''", "'");
            if (long.TryParse(term, NumberStyles.Integer, CultureInfo.InvariantCulture, out var whole))
                return whole;
            if (double.TryParse(term, NumberStyles.Float, CultureInfo.InvariantCulture, out var real))
                return real;
            if (term.StartsWith("@"))
                return values.TryGetValue(term, out var value) && !(value is DBNull) ? value : null;
            if (term.Equals("NULL", StringComparison.OrdinalIgnoreCase))
                return null;
            if ((m = Regex.Match(term, @"^convert\s*\(\s*(?<type>\w+)(\s*\([^)]*\))?\s*,(?<x>.*)\)$", Options)).Success
                || (m = Regex.Match(term, @"^cast\s*\((?<x>.*)\s+as\s+(?<type>\w+)(\s*\([^)]*\))?\s*\)$", Options)).Success)
            {
                var x = Evaluate(m.Groups["x"].Value, values);
                // Only a conversion to a char or text type changes the value; any other target,
                // such as int, returns it as is, while SQL Server converts to that type, so
                // cast('5' as int) stays the text '5' here.
                return x == null || !Regex.IsMatch(m.Groups["type"].Value, "char|text", RegexOptions.IgnoreCase) ? x : Convert.ToString(x, CultureInfo.InvariantCulture);
            }
            if (term.StartsWith("(") && term.EndsWith(")"))
                return Evaluate(term.Substring(1, term.Length - 2), values);
            throw new SqlError(102, $"Incorrect syntax near '{term}'.");
        }

        private static bool IsNumber(object value) => value is long || value is double;

        #endregion

        #region Procedures and table types

        private List<SqlResult> CreateType(string name, string body)
        {
            MustBeNew(name);
            var type = new TableType
            {
                UserTypeId = ++m_nextUserTypeId,
                Columns = Split(body, ',').Select(c => Regex.Match(c, @"^(?<name>\[[^\]]+\]|\w+)\s+(?<type>\w+(\s*\([^)]*\))?)", Options))
                    .Select(c => (c.Groups["name"].Value.Trim('[', ']'), c.Groups["type"].Value)).ToList()
            };
            int objectId = NextObjectId();
            for (int i = 0; i < type.Columns.Count; i++)
                InsertColumn(objectId, i + 1, type.Columns[i].Name, type.Columns[i].Type, true, false);
            Insert("table_types", name, 243, type.UserTypeId, objectId, 1);
            m_types[name] = type;
            return new List<SqlResult>();
        }

        private List<SqlResult> CreateProcedure(string name, string parameters, string body)
        {
            MustBeNew(name);
            var procedure = new Procedure { ObjectId = NextObjectId(), Parameters = new List<(string, string, string, TableType)>() };
            parameters = parameters.Trim();
            if (parameters.StartsWith("(") && parameters.EndsWith(")"))
                parameters = parameters.Substring(1, parameters.Length - 2);
            foreach (var item in Split(parameters, ','))
            {
                var m = Regex.Match(item, @"^(?<name>@\w+)\s+(AS\s+)?(?<type>[\w\[\].]+(\s*\([^)]*\))?)(\s*=\s*(?<def>N?'[^']*'|[^\s]+))?(?<rest>.*)$", Options);
                if (!m.Success)
                    throw new SqlError(102, $"Incorrect syntax near '{item}'.");
                var typeName = ObjectName(m.Groups["type"].Value);
                m_types.TryGetValue(typeName, out var table);
                var t = table != null ? (Id: 243, Length: -1, Precision: 0, Scale: 0) : SqlType(typeName);
                // A table-valued parameter is recorded as read-only without the READONLY keyword
                // being required, while SQL Server rejects such a parameter declared without
                // READONLY.
                Insert("parameters", procedure.ObjectId, procedure.Parameters.Count + 1, m.Groups["name"].Value, t.Id, table?.UserTypeId ?? t.Id, t.Length, t.Precision, t.Scale,
                    Regex.IsMatch(m.Groups["rest"].Value, @"\bOUT(PUT)?\b", Options), table != null);
                procedure.Parameters.Add((m.Groups["name"].Value, typeName, m.Groups["def"].Success ? m.Groups["def"].Value : null, table));
            }
            // SET NOCOUNT is removed from the body and has no effect, while in SQL Server NOCOUNT
            // ON suppresses the row counts sent for each statement.
            body = Regex.Replace(body.Trim(), @"\bSET\s+NOCOUNT\s+(ON|OFF)\s*;?", "", Options).Trim();
            var block = Regex.Match(body, @"^BEGIN\b(?<inner>.*)\bEND\s*;?$", Options);
            procedure.Body = (block.Success ? block.Groups["inner"].Value : body).Trim();
            Insert("procedures", procedure.ObjectId, name, 1);
            m_procedures[name] = procedure;
            return new List<SqlResult>();
        }

        /// <summary>
        /// Runs a procedure's body with its parameters bound by name; a table-valued parameter
        /// becomes a temporary table that the body reads under the parameter's name.
        /// </summary>
        public List<SqlResult> ExecuteProcedure(string name, Dictionary<string, object> parameters)
        {
            lock (m_db)
            {
                name = ObjectName(name);
                if (!m_procedures.TryGetValue(name, out var procedure))
                    throw new SqlError(2812, $"Could not find stored procedure '{name}'.");
                var body = procedure.Body;
                var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                var temps = new List<string>();
                try
                {
                    foreach (var p in procedure.Parameters)
                    {
                        // Only declared parameters are read, so extra names in parameters are
                        // ignored here, while SQL Server fails the call when an argument is not a
                        // parameter of the procedure.
                        if (!parameters.TryGetValue(p.Name, out var value))
                        {
                            if (p.Default == null)
                                throw new SqlError(201, $"Procedure or function '{name}' expects parameter '{p.Name}', which was not supplied.");
                            value = Term(p.Default, values) ?? DBNull.Value;
                        }
                        if (p.Table == null)
                        {
                            values[p.Name] = value;
                            continue;
                        }
                        var temp = "tvp_" + ++m_nextTemp;
                        temps.Add(temp);
                        Run($"CREATE TEMP TABLE [{temp}] ({string.Join(", ", p.Table.Columns.Select(c => $"[{c.Name}] {SqliteType(c.Type)}"))})", null);
                        foreach (DataRow row in ((value as DataTable)?.Rows.Cast<DataRow>() ?? Enumerable.Empty<DataRow>()))
                        {
                            var cells = new Dictionary<string, object>();
                            for (int i = 0; i < p.Table.Columns.Count; i++)
                                cells["@c" + i] = i < row.ItemArray.Length ? row[i] : DBNull.Value;
                            Run($"INSERT INTO [{temp}] VALUES ({string.Join(", ", cells.Keys)})", cells);
                        }
                        body = Regex.Replace(body, Regex.Escape(p.Name) + @"\b", $"[{temp}]", RegexOptions.IgnoreCase);
                    }
                    return Run(Translate(body), values);
                }
                finally
                {
                    foreach (var temp in temps)
                        Run($"DROP TABLE temp.[{temp}]", null);
                }
            }
        }

        #endregion
    }
}
