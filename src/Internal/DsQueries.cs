/*
 * Holds the SQL text that DsProcessor runs against the system catalog. The two column queries
 * alias their fields to the exact names read by SafeRead in BaseColumn and its subclasses. Both
 * column queries call dbo.DsCreatorFunction_DataType, so FunctionHelper must create that function
 * first. The four object-list queries return id and name, which are read by position, and they
 * cover only objects with schema_id 1.
 */
namespace ValraLin.SqlOrm.Internal
{
    internal class DsQueries
    {
        /// <summary>
        /// A column in several indexes yields one row, with its primary key if it is in one, else
        /// with the index that has the lowest index_id.
        /// </summary>
        public static string TableAndViewQuery => @"
            SELECT 
                [TableId] = COL.object_id,
                [ColumnId] = COL.column_id,
                [Name] = COL.name,
                [DataType]= dbo.DsCreatorFunction_DataType(COL.system_type_id),
                [MaxLength] = COL.max_length,
                [Precision] = COL.precision,
                [Scale] = COL.scale,
                [SystemTypeId] = COL.system_type_id,

                [IsIdentity] = COL.is_identity,
                [IndexName] = ISNULL(IDX.name,'') ,
                [IsPrimaryKey] = ISNULL(IDX.is_primary_key,0),
                [IndexType] = ISNULL(IDX.type_desc,'')
            FROM 
                sys.columns COL

            LEFT OUTER JOIN sys.index_columns IC
                ON COL.object_id = IC.object_id AND COL.column_id = IC.column_id
                AND IC.index_id = (SELECT TOP 1 X.index_id FROM sys.index_columns X
                    JOIN sys.indexes XI ON XI.object_id = X.object_id AND XI.index_id = X.index_id
                    WHERE X.object_id = COL.object_id AND X.column_id = COL.column_id
                    ORDER BY XI.is_primary_key DESC, X.index_id)
            LEFT OUTER JOIN sys.indexes IDX
                ON COL.object_id = IDX.object_id AND IC.index_id = IDX.index_id

            ORDER BY 
                COL.object_id, COL.column_id";


        /// <summary>
        /// Returns one row per parameter, with parameter_id used as ColumnId. The left join to
        /// sys.table_types fills UserType and UserTypeId only for table-type parameters and leaves
        /// them NULL otherwise.
        /// </summary>
        public static string ProcedureQuery => @"
            SELECT 
                [TableId] = COL.object_id,
                [ColumnId] = COL.parameter_id,
                [Name] = COL.name,
                [DataType]= dbo.DsCreatorFunction_DataType(COL.system_type_id),
                [MaxLength] = COL.max_length,
                [Precision] = COL.precision,
                [Scale] = COL.scale,
                [SystemTypeId] = COL.system_type_id,

                [IsOutput] = COL.is_output,
                [UserType]= TT.[name],
                [UserTypeId]= TT.type_table_object_id
            FROM 
                sys.parameters COL
            LEFT OUTER JOIN sys.table_types TT 
                ON TT.user_type_id = COL.user_type_id AND TT.system_type_id = COL.system_type_id
            ORDER BY 
                COL.object_id, COL.parameter_id";

        /// <summary>
        /// The aliases are not read; ReadObjects takes column 0 as the id and column 1 as the name.
        /// </summary>
        public static string ViewObjectsQuery => "select [Id] = object_id, [Name] = name from sys.views where schema_id = 1";
        public static string TableObjectsQuery => "select [Id] = object_id, [Name] = name from sys.tables where schema_id = 1";
        /// <summary>
        /// This text is identical to TableObjectsQuery, so the Object items are the same tables as
        /// the Table items.
        /// </summary>
        public static string ObjectsQuery => "select [Id] = object_id, [Name] = name from sys.tables where schema_id = 1";
        public static string ProcedureObjectsQuery => "select [Id] = object_id, [Name] = name from sys.procedures where schema_id = 1";
    }
}
