/*
 * Base for database objects that own one lazily created SqlConnection and SqlCommand: callers set
 * Select, add parameters, then Open or execute, and Close releases the connection and discards a
 * command that has text, so the next use builds fresh ones. The connection string comes from the
 * shared DsSettings.Creator settings. On Open, a DsRecordFilter can extend Select with WHERE and
 * ORDER BY text and replace the command's parameters.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using ValraLin.FrameWork;
using Newtonsoft.Json;

namespace ValraLin.SqlOrm
{
    public abstract class ConnectionBase
    {
        [JsonIgnore]
        private SqlConnection m_conn;
        [JsonIgnore]
        private SqlCommand m_cmd;
        [JsonIgnore]
        private string m_commandText;
        public static string ConnectionString
        {
            get
            {
                // Reading this throws when the settings hold no connection string; the message
                // names the settings file under the destination path.
                if (string.IsNullOrWhiteSpace(DsSettings.Creator.ConnectionString))
                    throw new EntryPointNotFoundException("No ConnectionString found in " + Path.Combine(DsSettings.Creator.DestinationPath, DsConstants.ConfigFile));
                return DsSettings.Creator.ConnectionString;
            }
            set => DsSettings.Creator.ConnectionString = value;
        }

        /// <summary>
        /// The command takes Select's value when it is created; after that the Select setter keeps
        /// CommandText in step.
        /// </summary>
        public virtual SqlCommand Cmd => m_cmd ?? (m_cmd = new SqlCommand(Select, Conn));

        public virtual SqlConnection Conn => m_conn ?? (m_conn = new SqlConnection(ConnectionString));

        public string Select
        {
            get => m_commandText;
            // Setting Select creates Cmd, and with it Conn, so this already needs a connection
            // string.
            set => Cmd.CommandText = m_commandText = value;
        }
        public int RecordsAffected { get; private set; }

        public CommandType CommandType
        {
            get => Cmd.CommandType;
            internal set => Cmd.CommandType = value;
        }

        /// <summary>
        /// Newtonsoft.Json calls these ShouldSerialize methods and leaves out each property whose
        /// method returns false.
        /// </summary>
        public virtual bool ShouldSerializeCmd() => false;
        public virtual bool ShouldSerializeConn() => false;
        public virtual bool ShouldSerializeSelect() => false;
        public virtual bool ShouldSerializeCommandType() => false;
        public virtual bool ShouldSerializeRecordsAffected() => false;

        /// <summary>
        /// Sends the DataTable as a Structured (table-valued) parameter. Parameters live on Cmd, so
        /// they are lost when Close discards the command, or when Open applies a filter that has
        /// parameters.
        /// </summary>
        public SqlParameter AddParameter(string parametername, DataTable value, ParameterDirection direction = ParameterDirection.Input)
        {
            SqlParameter p = new SqlParameter
            {
                ParameterName = parametername,
                SqlDbType = SqlDbType.Structured,
                Value = value,
                Direction = direction
            };
            return Cmd.Parameters.Add(p);
        }

        public SqlParameter AddParameter(string parametername, byte[] value, ParameterDirection direction = ParameterDirection.Input)
        {
            SqlParameter p = new SqlParameter
            {
                ParameterName = parametername,
                SqlDbType = SqlDbType.VarBinary,
                Value = (object)value ?? DBNull.Value,
                Direction = direction
            };
            return Cmd.Parameters.Add(p);
        }

        public SqlParameter AddParameter(string parametername, object value, ParameterDirection direction = ParameterDirection.Input)
        {
            // The SQL type is inferred from the value; null is sent as DBNull.
            return Cmd.Parameters.Add(new SqlParameter(parametername, value ?? DBNull.Value)
            {
                Direction = direction
            });
        }

        public SqlDataReader ExecuteReader()
        {
            if (Conn.State != ConnectionState.Open)
                Conn.Open();
            return Cmd.ExecuteReader();
        }
        /// <summary>
        /// Runs Select as a stored procedure and returns the first column of the first row as text,
        /// or an empty string when no row comes back. The connection is always closed afterwards.
        /// </summary>
        public string ExecuteRead()
        {
            try
            {
                CommandType = CommandType.StoredProcedure;
                Open();
                SqlDataReader rd = ExecuteReader();
                return rd.Read() ? rd[0].SafeString() : string.Empty;
            }
            finally
            {
                Close();
            }
        }
        public int ExecuteNonQuery()
        {
            if (Conn.State != ConnectionState.Open)
                Conn.Open();
            // Opens the connection only when it is not open yet, and keeps the row count in
            // RecordsAffected.
            return RecordsAffected = Cmd.ExecuteNonQuery();
        }
        public virtual void Open(DsRecordFilter filter = null)
        {
            // The filter's WHERE and ORDER BY text is appended to Select, and the result becomes
            // the new Select and CommandText.
            if (filter != null)
            {
                Select = filter.CommandText(Select);
                if (filter.Parameters.Count > 0)
                {
                    // Any parameters already on the command are replaced by the filter's.
                    Cmd.Parameters.Clear();
                    Cmd.Parameters.AddRange(filter.Parameters.ToArray());
                }
            }

            if (string.IsNullOrWhiteSpace(Select))
                throw new Exception("No executing command provided");
            Conn.Open();
        }
        /// <summary>
        /// A command that has text is discarded, so the next Cmd access builds a new one from
        /// Select with no parameters; the connection is closed and released either way.
        /// </summary>
        public virtual void Close()
        {
            if (!string.IsNullOrWhiteSpace(m_cmd?.CommandText))
            {
                m_cmd = null;
            }
            m_conn?.Close();
            m_conn = null;
        }
    }
}
