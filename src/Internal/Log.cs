/*
 * Collects log lines in memory in one static StringBuilder. The static constructor calls Clear,
 * which starts the text with a header. Information appends one line at a time, and Save writes the
 * whole text to a file, replacing any existing content.
 */
using System;
using System.IO;
using System.Text;

namespace ValraLin.SqlOrm.Internal
{
    internal static class Log
    {
        static Log()
        {
            Clear();
        }
        private static StringBuilder logger;

        public static void Clear()
        {
            // A new builder replaces the old one, so all earlier lines are discarded.
            logger = new StringBuilder();
            logger.AppendLine("// ----------------------------------------------------------");
            logger.AppendLine("// ValraLin ORM Generator");
            logger.AppendLine($"// (c)2008-{DateTime.Now.Year} ValraLin - https://www.ormgenerator.example");
            logger.AppendLine("// ----------------------------------------------------------");
        }

        public static void Information(string value)
        {
            logger.AppendLine(value);
        }

        public static void Save(string filename)
        {
            // The buffer is kept, so a later Save writes these lines again along with any new
            // ones.
            File.WriteAllText(filename, logger.ToString());
        }
    }
}
