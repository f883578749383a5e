/*
 * Holds one metadata row for a table column, view column or procedure parameter. SafeRead fills
 * the fields that both column queries return, reading by alias name. ViewColumn and
 * ProcedureColumn override SafeRead to read the fields that only their query returns. A base-only
 * read leaves those fields at their defaults.
 */
using ValraLin.FrameWork;
using System.Data.SqlClient;

namespace ValraLin.SqlOrm.Internal.Models
{
    internal class BaseColumn
    {

        /// <summary>
        /// These object-list queries alias the id as TableID, unlike the ones in DsQueries.
        /// </summary>
        public static string SqlVwProcedures = "select [TableID] = object_id, [Name] = name from sys.procedures where schema_id = 1";
        public static string SqlVwTables = "select [TableID] = object_id, [Name] = name from sys.tables where schema_id = 1";
        public static string SqlVwViews = "select [TableID] = object_id, [Name] = name from sys.views where schema_id = 1";
        public static string SqlVwSchemas = "select [SchemaID] = schema_id, [Name] = name from sys.schemas";

        public int TableId { get; set; }
        public int ColumnId { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// Type name text produced by the SQL helper function; SystemTypeId holds the raw id.
        /// </summary>
        public string DataType { get; set; }
        public int MaxLength { get; set; }
        public int Precision { get; set; }
        public int Scale { get; set; }

        public int SystemTypeId { get; set; }

        /// <summary>
        /// Filled only by ViewColumn.
        /// </summary>
        public bool IsIdentity { get; set; }
        public string IndexName { get; set; }
        public bool IsPrimaryKey { get; set; }
        public string IndexType { get; set; }

        /// <summary>
        /// Filled only by ProcedureColumn.
        /// </summary>
        public bool IsOutput { get; set; }
        public string UserType { get; set; }
        public int UserTypeId { get; set; }

        /// <summary>
        /// Fields are read by name, so query column order does not matter, but each name read here
        /// must exist in the result, or the reader indexer throws.
        /// </summary>
        public virtual void SafeRead(SqlDataReader rd)
        {
            TableId = rd["TableId"].SafeInt();
            ColumnId = rd["ColumnId"].SafeInt();
            Name = rd["Name"].SafeString();

            DataType = rd["DataType"].SafeString();
            MaxLength = rd["MaxLength"].SafeInt();
            Precision = rd["Precision"].SafeInt();
            Scale = rd["Scale"].SafeInt();

            SystemTypeId = rd["SystemTypeId"].SafeInt();
        }


    }
}
