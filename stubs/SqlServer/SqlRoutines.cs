// Stand-in for SQL Server used by the example and the tests: scalar functions, stored procedures
// and table types.
using System.Collections.Generic;

namespace SqlServerStandIn
{
    internal partial class SqlEngine
    {
        private void CreateRoutineCatalog()
        {
        }

        private List<SqlResult> DispatchRoutine(string sql, Dictionary<string, object> parameters) => null;

        public List<SqlResult> ExecuteProcedure(string name, Dictionary<string, object> parameters) => throw new SqlError(2812, $"Could not find stored procedure '{name}'.");
    }
}
