/*
 * Maps column metadata to text used in generated code. SqlSafeType and SqlDataType switch on the
 * type name that the SQL helper function put into DataType. DataType switches on the numeric
 * SystemTypeId instead. SqlDataType and DataType also return a trailing-comment text through rem.
 * An unmatched type yields a prefixed string that keeps the unmatched value, so it stays visible
 * in the output.
 */
using ValraLin.SqlOrm.Internal.Models;

namespace ValraLin.SqlOrm.Internal.Helpers
{
    internal class DataConverter
    {

        /// <summary>
        /// Returns the name of a Safe* conversion for the column's type name. For example,
        /// "nvarchar" gives "SafeString", and "money", "numeric" and "decimal" all give
        /// "SafeDecimal".
        /// </summary>
        public static string SqlSafeType(BaseColumn col)
        {
            switch (col.DataType)
            {
                case "int":
                case "tinyint":
                case "smallint":
                    return "SafeInt";

                case "bigint":
                    return "SafeLong";

                case "bit":
                    return "SafeBoolean";

                case "nvarchar":
                case "nchar":
                case "char":
                case "varchar":
                case "xml":
                    return "SafeString";

                case "uniqueidentifier":
                    return "SafeGuid";

                case "date":
                case "datetime":
                case "datetime2":
                    return "SafeDateTime";

                case "money":
                case "numeric":
                    return "SafeDecimal";

                case "float":
                    return "SafeDouble";

                case "decimal":
                    return "SafeDecimal";

                case "varbinary":
                    return "SafeByteArray";
            }

            // For example, "time" falls through to "SafeOnbekend_time".
            return "SafeOnbekend_" + col.DataType;
        }


        public static string SqlDataType(BaseColumn col, out string rem)
        {
            // With DataType "nvarchar" and MaxLength 100 the text is "  // nvarchar(100)", and
            // MaxLength -1 gives "  // nvarchar(MAX)". With Precision 18 and Scale 2 the text
            // gains " [18,2]".
            rem = col.MaxLength == -1 ? $"  // {col.DataType}(MAX)" : $"  // {col.DataType}({col.MaxLength})";

            if (col.Precision > 0)
                rem = $"{rem} [{col.Precision},{col.Scale}]";

            switch (col.DataType)
            {
                case "bigint":
                    return "long";

                case "bit":
                    return "bool";

                case "int":
                case "smallint":
                case "tinyint":
                    return "int";

                case "nvarchar":
                case "nchar":
                case "char":
                case "varchar":
                    return "string";

                // The xml and structured cases replace rem entirely, which drops the length and
                // precision text built above.
                case "xml":
                    rem = " // XML";
                    return "string";

                case "uniqueidentifier":
                    return "Guid";

                case "date":
                case "datetime":
                case "datetime2":
                    return "DateTime";

                case "varbinary":
                    return "Byte[]";

                case "money":
                case "decimal":
                case "numeric":
                    return "decimal";

                case "float":
                    return "double";

                // Table-type parameters become object, and rem carries the table type name read by
                // ProcedureColumn.
                case "structured":
                    rem = "  // " + col.UserType;
                    return "object";
            }

            // For example, "time" gives "Unknown_time". A value from the SQL function's fallback
            // gives "Unknown_unknown_DataType_" followed by the id.
            return "Unknown_" + col.DataType;
        }

        /// <summary>
        /// rem starts empty and is set only for the string, xml and decimal-like ids.
        /// </summary>
        public static string DataType(BaseColumn col, out string rem)
        {
            rem = string.Empty;

            switch (col.SystemTypeId)
            {
                case 127:
                    return "long";

                case 104:
                    return "bool";

                case 48:
                case 52:
                case 56:
                    return "int";

                case 167:
                case 175:
                case 231:
                case 239:
                    // A MaxLength of -1 or 0 gets no length note.
                    if (col.MaxLength > 0)
                        rem = $" // Length [{col.MaxLength}]";
                    return "string";

                case 241:
                    rem = " // XML";
                    return "string";

                case 36:
                    return "Guid";

                case 40:
                case 42:
                case 61:
                    return "DateTime";

                case 60:
                case 106:
                case 108:
                    rem = $" // Length [{col.MaxLength}] Precision {col.Precision},{col.Scale}";
                    return "decimal";

                case 165:
                    return "Byte[]";

                case 62:
                    return "double";

                // The type name is taken from the UserType column.
                case 243:
                    return col.UserType;
            }

            // For example, SystemTypeId 41 gives "Unknown_41".
            return $"Unknown_{col.SystemTypeId}";
        }
    }
}
