/*
 * Base for a single table or view record that adds a new-versus-existing flag, create and update
 * events, save hooks and a row count on top of ConnectionBase. Update asks the derived Exists
 * whether the row is there. Save then runs the command prepared in Select and raises Created or
 * Updated when rows changed. Derived classes supply TableName and override Exists, Delete and
 * SafeRead, whose base versions throw NotImplementedException.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Text;
using ValraLin.FrameWork;
using Newtonsoft.Json;

namespace ValraLin.SqlOrm
{
    public abstract class DsRecordBase : ConnectionBase
    {
        #region Event
        public event CreateEventHandler Created;
        public event UpdateEventHandler Updated;

        public void OnRecordCreated(EventArgs e)
        {
            Created?.Invoke(this, e);
        }
        public void OnRecordUpdated(EventArgs e)
        {
            Updated?.Invoke(this, e);
        }

        /// <summary>
        /// Default handlers, subscribed in the constructor, that only write a debug line naming the
        /// table.
        /// </summary>
        private void RecordCreated(object sender, EventArgs e)
        {
            Debug.WriteLine("EVENT: " + TableName + " Record Created");
        }
        private void RecordUpdated(object sender, EventArgs e)
        {
            Debug.WriteLine("EVENT: " + TableName + " Record Updated");

        }
        #endregion

        public Exception Exception { get; set; }

        public bool IsNew { get; set; }

        /// <summary>
        /// Needs a public parameterless constructor on T; the instance supplies TableName and the
        /// connection. Returns 0 when no row is read, and errors are kept on the instance and
        /// rethrown.
        /// </summary>
        public static int Count<T>(DsRecordFilter filter = null) where T : DsRecordBase
        {
            DsRecordBase dsRecordBase = (DsRecordBase)Activator.CreateInstance(typeof(T));
            try
            {
                // For example, a TableName of T_User with a filter on Id gives SELECT COUNT(0)
                // FROM [T_User] followed by the filter's WHERE clause.
                dsRecordBase.Select = "SELECT COUNT(0) FROM [" + dsRecordBase.TableName + "]";
                dsRecordBase.Open(filter);
                SqlDataReader rd = dsRecordBase.ExecuteReader();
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

        protected DsRecordBase()
        {
            // A new instance counts as not yet stored until a save changes rows.
            IsNew = true;
            Created += RecordCreated;
            Updated += RecordUpdated;
        }

        ~DsRecordBase()
        {
            Created -= RecordCreated;
            Updated -= RecordUpdated;
        }

        [JsonIgnore]
        public virtual string TableName => "";

        [JsonIgnore]
        public virtual bool IsTable => false;

        public virtual bool Delete() => throw new NotImplementedException();

        public virtual bool Exists() => throw new NotImplementedException();

        public virtual void SafeRead(SqlDataReader rd) => throw new NotImplementedException();

        /// <summary>
        /// IsNew is recomputed from Exists before every save, so it decides whether Created or
        /// Updated fires.
        /// </summary>
        public virtual int Update()
        {
            try
            {
                IsNew = !Exists();
                return Save();
            }
            catch (Exception ex)
            {
                Exception = ex;
                throw;
            }
        }
        /// <summary>
        /// Here we execute non query      
        /// </summary>
        public virtual int Save()
        {
            // BeforeRecordSave runs before the command executes, so an override can still set
            // Select and parameters.
            BeforeRecordSave();
            int affected = ExecuteNonQuery();
            // With zero affected rows, no event fires, IsNew stays as it was and AfterRecordSave
            // is skipped. Save never calls Close, so the connection stays open afterwards.
            if (affected > 0)
            {
                // ReSharper disable once InvertIf
                if (IsNew)
                {
                    OnRecordCreated(EventArgs.Empty);
                }
                else
                {
                    OnRecordUpdated(EventArgs.Empty);
                }
                IsNew = false;
                AfterRecordSave();
            }
            return affected;
        }
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("FULL QUERY:");
            DsRecordFilter filter = new DsRecordFilter();
            // A fresh filter has no WHERE or ORDER BY, so this line is Select unchanged.
            sb.AppendLine(filter.CommandText(Select));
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

        /// <summary>
        /// Static shorthand for the record's own Update.
        /// </summary>
        public static int UpdateTable(DsRecordBase lijst) => lijst.Update();

        public virtual void BeforeRecordRead() { }
        public virtual void AfterRecordRead() { }
        public virtual void BeforeRecordSave() { }
        public virtual void AfterRecordSave() { }

    }
}
