/*
 * Reads a procedure parameter row: the base fields plus the output flag and the table-type name
 * and id. These extra fields are returned only by ProcedureQuery.
 */
using ValraLin.FrameWork;
using System.Data.SqlClient;

namespace ValraLin.SqlOrm.Internal.Models
{
    internal class ProcedureColumn : BaseColumn
    {
        public override void SafeRead(SqlDataReader rd)
        {
            base.SafeRead(rd);
            IsOutput = rd["IsOutput"].SafeBoolean();
            UserType = rd["UserType"].SafeString();
            UserTypeId = rd["UserTypeId"].SafeInt();
        }
    }
}
