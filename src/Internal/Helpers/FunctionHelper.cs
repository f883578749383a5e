/*
 * Installs a scalar function, dbo.DsCreatorFunction_DataType, in the connected database; it turns
 * a system type id into a type name. DsProcessor.Read calls DeleteSqlFunction and then
 * CreateSqlFunction on one command before running the column queries, which call the function by
 * name. The drop comes first because CREATE FUNCTION fails when the function already exists. The
 * drop's errors are caught inside the batch, so a first run with no function still goes on. Both
 * calls change the target database schema.
 */
using System.Data.SqlClient;

namespace ValraLin.SqlOrm.Internal.Helpers
{
    internal class FunctionHelper
    {
        public static void DeleteSqlFunction(SqlCommand command)
        {
            // The empty CATCH block swallows the error raised when the function is absent, so
            // ExecuteNonQuery does not throw in that case.
            command.CommandText = @"BEGIN TRY
                                       DROP FUNCTION [dbo].[DsCreatorFunction_DataType]
                                     END TRY
                                     BEGIN CATCH
                                     END CATCH
                                    ";
            command.ExecuteNonQuery();
        }

        public static void CreateSqlFunction(SqlCommand command)
        {
            // An id with no matching line returns 'unknown_DataType_' plus the id, e.g. 100 gives
            // 'unknown_DataType_100'.
            command.CommandText = @"
                CREATE FUNCTION [dbo].[DsCreatorFunction_DataType]
                (
                    @id int
                )
                RETURNS varchar(20)
                AS
                BEGIN

                    if (@id = 34)  return 'image'
                    if (@id = 35)  return 'text'
                    if (@id = 36)  return 'uniqueidentifier'
                    if (@id = 40)  return 'date'
                    if (@id = 41)  return 'time'
                    if (@id = 42)  return 'datetime2'
                    if (@id = 48)  return 'tinyint'
                    if (@id = 52)  return 'smallint'
                    if (@id = 56)  return 'int'
                    if (@id = 58)  return 'smalldatetime'
                    if (@id = 59)  return 'real'
                    if (@id = 60)  return 'money'
                    if (@id = 61)  return 'datetime'
                    if (@id = 62)  return 'float'
                    if (@id = 98)  return 'sql_variant'
                    if (@id = 99)  return 'ntext'
                    if (@id = 104)  return 'bit'
                    if (@id = 106)  return 'decimal'
                    if (@id = 108)  return 'numeric'
                    if (@id = 122)  return 'smallmoney'
                    if (@id = 127)  return 'bigint'
                    if (@id = 165)  return 'varbinary'
                    if (@id = 167)  return 'varchar'
                    if (@id = 173)  return 'binary'
                    if (@id = 175)  return 'char'
                    if (@id = 189)  return 'timestamp'
                    if (@id = 231)  return 'nvarchar'
                    if (@id = 239)  return 'nchar'
                    if (@id = 241)  return 'xml'
                    if (@id = 243)  return 'structured'


                    return 'unknown_DataType_' + convert(varchar(20),@id)
                END";
            // CREATE FUNCTION must be alone in its batch, so it is sent as its own command after
            // the drop.
            command.ExecuteNonQuery();
        }
    }
}
