/*
 * Base for stored procedure wrappers; it sets the command type to StoredProcedure on construction,
 * which already requires a connection string.
 */
using System;
using System.Data;

namespace ValraLin.SqlOrm
{
    public abstract class DsProcedureBase : ConnectionBase
    {
        protected DsProcedureBase()
        {
            CommandType = CommandType.StoredProcedure;
        }

        public Exception Exception { get; set; }
    }
}
