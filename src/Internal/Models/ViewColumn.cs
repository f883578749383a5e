/*
 * Reads a table or view column row: the base fields plus the identity, index name, primary-key
 * flag and index type. These extra fields are returned only by TableAndViewQuery.
 */
using ValraLin.FrameWork;
using System.Data.SqlClient;

namespace ValraLin.SqlOrm.Internal.Models
{
    internal class ViewColumn : BaseColumn
    {
        public override void SafeRead(SqlDataReader rd)
        {
            base.SafeRead(rd);

            IsIdentity = rd["IsIdentity"].SafeBoolean();
            IndexName = rd["IndexName"].SafeString();
            IsPrimaryKey = rd["IsPrimaryKey"].SafeBoolean();
            IndexType = rd["IndexType"].SafeString();
        }
    }
}
