/*
 * Runs one generation pass: it reads the source definitions through DsProcessor, then, depending
 * on two switches, builds views, tables and stored procedures, and then object classes, logging
 * each stage. The log is cleared at the start and saved under the configured destination path only
 * when the read succeeds.
 */
using System;
using System.IO;
using ValraLin.SqlOrm.Internal;
using ValraLin.SqlOrm.Internal.Builder;

namespace ValraLin.SqlOrm
{
    public static class DsCreator
    {
        public static bool BuildDatabase { get; set; } = true;

        public static bool BuildObjects { get; set; } = true;
        public static bool Build()
        {
            DsProcessor processor = new DsProcessor();
            Log.Clear();
            Log.Information(DateTime.Now.ToString("dd MMM yyyy HH:mm:ss"));
            // A failed read ends the pass at once, before any builder runs and without saving the
            // log.
            if (!processor.Read())
                return false;

            // Within the database stage the order is views, then tables, then stored procedures.
            if (BuildDatabase)
            {
                Log.Information("# Creating Views");
                ViewBuilder viewWorker = new ViewBuilder(processor);
                viewWorker.Build();

                Log.Information("# Creating Tables");
                TableBuilder tableWorker = new TableBuilder(processor);
                tableWorker.Build();
                Log.Information("# Stored Procedures");
                var procWorker = new ProcedureBuilder(processor);
                procWorker.Build();
            }
            if (BuildObjects)
            {
                Log.Information("# Objects");
                ObjectBuilder objectWorker = new ObjectBuilder(processor);
                objectWorker.Build();
            }
           

            // Each successful log ends with the texts of the four DsQueries queries, each set
            // between separator lines.
            Log.Information("# Done");
            Log.Information("----------------------------");
            Log.Information("DsQueries.TableObjectsQuery");
            Log.Information(DsQueries.TableObjectsQuery);
            Log.Information("----------------------------");
            Log.Information("DsQueries.ViewObjectsQuery");
            Log.Information(DsQueries.ViewObjectsQuery);
            Log.Information("----------------------------");
            Log.Information("DsQueries.TableAndViewQuery");
            Log.Information(DsQueries.TableAndViewQuery);
            Log.Information("----------------------------");
            Log.Information("DsQueries.StoredProcedureQuery");
            Log.Information(DsQueries.ProcedureQuery);
            Log.Information("----------------------------");

            Log.Save(Path.Combine(DsSettings.Creator.DestinationPath, DsConstants.LogFile));

            return true;
        }
    }
}
