/*
 * Static helpers that run one-off queries for record and list types. Each creates a throwaway
 * instance through its parameterless constructor to get the table name and connection, sets
 * Select, opens with the filter, executes and always closes in finally; any exception is stored on
 * the instance and rethrown. ConvertToDataTable turns a list of objects into a DataTable with one
 * column per property.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using ValraLin.FrameWork;

namespace ValraLin.SqlOrm
{
    public static class DsRecordStatic
    {
        /// <summary>
        /// Returns 0 when no row is read; otherwise it returns the first column of the first row.
        /// </summary>
        public static int Count<T>(DsRecordFilter filter = null) where T : DsRecordBase
        {
            DsRecordBase dsRecordBase = (DsRecordBase)Activator.CreateInstance(typeof(T));
            try
            {
                dsRecordBase.Select = "SELECT COUNT(0) FROM [" + dsRecordBase.TableName + "]";
                dsRecordBase.Open(filter);
                var rd = dsRecordBase.ExecuteReader();
                if (rd.Read())
                    return rd[0].SafeInt();
            }
            catch (Exception ex)
            {
                dsRecordBase.Exception = ex;
                throw;
            }
            finally
            {
                dsRecordBase.Close();
            }
            return 0;
        }
        /// <summary>
        /// A null filter deletes every row of the table. Returns the affected row count.
        /// </summary>
        public static int DeleteWhere<T>(DsRecordFilter filter) where T : DsRecordBase
        {
            DsRecordBase record = (DsRecordBase)Activator.CreateInstance(typeof(T));
            try
            {
                record.Select = "DELETE [" + record.TableName + "]";
                if (filter != null)
                {
                    // DELETE takes no ORDER BY, so the caller's filter loses its order text here,
                    // and the change remains on the filter after the call.
                    filter.OrderByFullString = string.Empty;
                }
                record.Open(filter);
                return record.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                record.Exception = ex;
                throw;
            }
            finally
            {
                record.Close();
            }
        }

        /// <summary>
        /// Needs a non-null filter, whose Fields text becomes the column list. With no matching
        /// row, the fresh instance comes back unread with IsNew still true. T must override
        /// SafeRead.
        /// </summary>
        public static T GetWhere<T>(DsRecordFilter filter) where T : DsRecordBase
        {
            DsRecordBase record = (DsRecordBase)Activator.CreateInstance(typeof(T));
            try
            {
                record.Select = "SELECT TOP 1 " + filter.Fields + " FROM [" + record.TableName + "]";
                record.Open(filter);
                var rd = record.ExecuteReader();
                if (rd.Read())
                {
                    record.SafeRead(rd);
                }
            }
            catch (Exception ex)
            {
                record.Exception = ex;
                throw;
            }
            finally
            {
                record.Close();
            }
            return (T)record;
        }

        public static T1 GetWhere<T1, T2>(DsRecordListFilter filter) where T1 : DsRecordListBase<T2> where T2 : DsRecordBase
        {
            DsRecordListBase<T2> lijst = (DsRecordListBase<T2>)Activator.CreateInstance(typeof(T1));

            try
            {
                // A positive MaxRecords limits rows with TOP; for example, the default 100000
                // gives SELECT TOP 100000. Zero or less reads every row.
                lijst.Select = filter.MaxRecords > 0
                    ? $"SELECT TOP {filter.MaxRecords} {filter.Fields} FROM [{lijst.TableName}]"
                    : "SELECT " + filter.Fields + " FROM [" + lijst.TableName + "]";
                lijst.Open(filter);
                SqlDataReader rd = lijst.ExecuteReader();
                while (rd.Read())
                {
                    // Each row gets a new T2 instance filled by SafeRead and is added in reader
                    // order.
                    DsRecordBase r = (DsRecordBase)Activator.CreateInstance(typeof(T2));
                    r.SafeRead(rd);
                    lijst.Add((T2)r);
                }
            }
            catch (Exception ex)
            {
                lijst.Exception = ex;
                throw;
            }
            finally
            {
                lijst.Close();
            }
            return (T1)lijst;
        }

        /// <summary>
        /// Creates one column per public property of T found by TypeDescriptor. Nullable types are
        /// unwrapped, so an int? property gives an int column, and null values are stored as
        /// DBNull. Rows follow the list order, and the result can be passed to
        /// ConnectionBase.AddParameter as a table-valued parameter.
        /// </summary>
        public static DataTable ConvertToDataTable<T>(IList<T> data)
        {
            PropertyDescriptorCollection properties = TypeDescriptor.GetProperties(typeof(T));
            DataTable dataTable = new DataTable();
            foreach (PropertyDescriptor prop in properties)
            {
                dataTable.Columns.Add(prop.Name, Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType);
            }
            foreach (T item in data)
            {
                DataRow row = dataTable.NewRow();
                foreach (PropertyDescriptor prop in properties)
                {
                    row[prop.Name] = prop.GetValue(item) ?? DBNull.Value;
                }
                dataTable.Rows.Add(row);
            }
            return dataTable;
        }
    }
}
