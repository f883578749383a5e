/*
 * Base for a list of records read from one table or view, holding its own lazily created
 * connection and command, separate from the records' own. A query is set in Select, optionally
 * narrowed by a DsRecordListFilter on Open, read through ExecuteReader and ended with Close.
 * Update saves each item through that item's own connection.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Text;
using Newtonsoft.Json;

namespace ValraLin.SqlOrm
{
    public abstract class DsRecordListBase<T> : List<T> where T : DsRecordBase
    {

        [JsonIgnore]
        private SqlConnection m_conn;
        [JsonIgnore]
        private SqlCommand m_cmd;
        [JsonIgnore]
        private DsRecordListFilter m_filter;

        public virtual bool ShouldSerializeException() => false;

        public virtual bool ShouldSerializeTableName() => false;

        [JsonIgnore]
        private SqlCommand Cmd => m_cmd ?? (m_cmd = new SqlCommand(Select, Conn));

        [JsonIgnore]
        internal SqlConnection Conn
        {
            // Reads the connection string from the settings directly, without the blank check done
            // in ConnectionBase.
            get => m_conn ?? (m_conn = new SqlConnection(DsSettings.Creator.ConnectionString));
            set => m_conn = value;
        }

        [JsonIgnore]
        internal string Select { get; set; }

        public int RecordsAffected { get; private set; }

        public Exception Exception { get; internal set; }

        public virtual string TableName => "";

        /// <summary>
        /// Does not open the connection; Open must come first.
        /// </summary>
        internal SqlDataReader ExecuteReader() => Cmd.ExecuteReader();

        public virtual int ExecuteNonQuery()
        {
            // Reset first, so a failing command leaves 0.
            RecordsAffected = 0;
            return RecordsAffected = Cmd.ExecuteNonQuery();
        }

        public virtual void Open()
        {
            // Any kept filter, including one from an earlier Open(filter) call, is applied to
            // Select before the command is built, and its parameters replace any already on the
            // command.
            if (m_filter != null)
            {
                Select = m_filter.CommandText(Select);
                if (m_filter.Parameters.Count > 0)
                {
                    Cmd.Parameters.Clear();
                    Cmd.Parameters.AddRange(m_filter.Parameters.ToArray());
                }
            }
            Conn.Open();
        }

        public virtual void Open(DsRecordListFilter filter)
        {
            // The filter is kept on the list and used again by every later Open() and by ToString.
            m_filter = filter;
            Open();
        }
        public virtual void Close()
        {
            if (!string.IsNullOrWhiteSpace(m_cmd?.CommandText))
            {
                m_cmd = null;
            }
            m_conn?.Close();
            m_conn = null;
        }

        internal int DeleteAllDatabaseRecords()
        {
            // Without a table name, nothing runs and 0 is returned.
            if (string.IsNullOrEmpty(TableName))
                return 0;
            try
            {
                // There is no WHERE of its own, but Open still appends the conditions of any kept
                // filter.
                Select = "DELETE [" + TableName + "]";
                Open();
                return ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                Exception = ex;
                throw;
            }
            finally
            {
                Close();
            }
        }

        /// <summary>
        /// Sums the affected rows reported by each item's Update, in list order; an exception from
        /// an item stops the loop.
        /// </summary>
        public virtual int Update()
        {
            int records = 0;

            foreach (T lijstitem in this)
            {
                records += lijstitem.Update();
            }
            return records;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("FULL QUERY:");
            DsRecordFilter filter = m_filter ?? new DsRecordFilter();
            // Once Open has run, Select already contains the filter text.
            sb.AppendLine(Select);
            if (filter.HasParameters)
            {
                sb.AppendLine(filter.ParameterFullString);
            }
            if (Exception != null)
            {
                sb.AppendLine($"EXCEPTION: {Exception}");
            }
            return sb.ToString();
        }

    }
}
