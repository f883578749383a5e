// Stand-in for SQL Server used by the example and the tests: starts the TDS server on 127.0.0.1.
using System;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = TdsServer.Start(args.Length > 0 ? int.Parse(args[0]) : 1433);
            Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
