/*
 * Loads database metadata for the builders. Read opens a connection and first recreates the helper
 * SQL function that the column queries call. It then loads every table/view column and every
 * procedure parameter into Columns. Last, it lists tables, views, procedures and objects, and
 * gives each one the column rows whose TableId matches its id. The order matters, because
 * ReadObjects filters Columns, which must already be full. The connection lives only for the
 * duration of Read.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using ValraLin.FrameWork;
using ValraLin.SqlOrm.Internal.Helpers;
using ValraLin.SqlOrm.Internal.Models;

namespace ValraLin.SqlOrm.Internal
{
    internal class DsProcessor
    {

        /// <summary>
        /// With DatabaseNameSpace "MyDb" and part "Models" this gives "MyDb.Models". BaseReplace
        /// then appends the builder's folder, e.g. "MyDb.Models.Objects".
        /// </summary>
        public string ModelsNameSpace => DsSettings.Creator.DatabaseNameSpace + "." + DsSettings.Creator.ModelsNamespacePart;
        public SqlConnection Connection { get; set; }

        public List<BaseColumn> Columns { get; }
        public List<TableAndViewItem> TablesAndViews { get; }

        public DsProcessor()
        {
            Columns = new List<BaseColumn>();
            TablesAndViews = new List<TableAndViewItem>();
        }

        public bool Read()
        {
            // Fails before any connection attempt when the setting is null, empty or whitespace.
            if (string.IsNullOrWhiteSpace(DsSettings.Creator.ConnectionString))
                throw new ArgumentNullException(nameof(DsSettings.Creator.ConnectionString), "Connectionstring is empty");

            Connection = new SqlConnection(DsSettings.Creator.ConnectionString);
            try
            {
                Connection.Open();

                // The drop and create share one command, and each call replaces CommandText. The
                // column queries below call dbo.DsCreatorFunction_DataType, so it must exist
                // before them.
                using (var command = new SqlCommand { Connection = Connection })
                {
                    FunctionHelper.DeleteSqlFunction(command);
                    FunctionHelper.CreateSqlFunction(command);
                }

                Log.Information("# Reading Columns");
                ReadTableColumns();
                ReadProcedureColumns();

                Log.Information("# Reading Tables and Views");
                ReadTablesAndViews();
            }
            finally
            {
                // The connection is closed and cleared whether reading succeeds or throws.
                Connection.Close();
                Connection = null;
            }

            // Success always returns true, and failures surface as exceptions.
            return true;
        }

        private void ReadTablesAndViews()
        {
            ReadObjects(DsQueries.TableObjectsQuery, ItemType.Table);
            ReadObjects(DsQueries.ViewObjectsQuery, ItemType.View);
            ReadObjects(DsQueries.ProcedureObjectsQuery, ItemType.Procedure);
            // ObjectsQuery and TableObjectsQuery read the same catalog view, so each table is
            // added twice: once as Table and once as Object.
            ReadObjects(DsQueries.ObjectsQuery, ItemType.Object);
        }

        private void ReadObjects(string query, ItemType type)
        {
            using (var cmd = new SqlCommand(query, Connection))
            {
                var r = cmd.ExecuteReader();

                while (r.Read())
                {
                    // Id and name are read by position, so each object query must return them as
                    // its first two columns.
                    var table = new TableAndViewItem(type) { Id = r[0].SafeInt(), Name = r[1].SafeString() };

                    // Procedure parameters carry their procedure's object_id, so procedures get
                    // their parameters here the same way tables get their columns.
                    table.Columns = Columns.Where(x => x.TableId == table.Id).ToList();
                    TablesAndViews.Add(table);
                }

                // The reader is closed before the next command runs on the same connection,
                // because an open reader blocks further commands on it.
                r.Close();
            }
        }

        private void ReadTableColumns()
        {
            var command = new SqlCommand(DsQueries.TableAndViewQuery, Connection);
            // Each row becomes a ViewColumn, which reads the index and identity fields that only
            // this query returns.
            var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var col = new ViewColumn();
                col.SafeRead(reader);
                Columns.Add(col);
            }
            reader.Close();
        }

        private void ReadProcedureColumns()
        {
            var command = new SqlCommand(DsQueries.ProcedureQuery, Connection);
            // Each row becomes a ProcedureColumn, which reads the output and table-type fields of
            // this query.
            var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var col = new ProcedureColumn();
                col.SafeRead(reader);
                Columns.Add(col);
            }
            reader.Close();
        }
    }
}
