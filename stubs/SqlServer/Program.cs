// Stand-in for SQL Server: serves TDS on 127.0.0.1 at the port of its first argument (default 14330)
// and hands each statement to the PostgreSQL server of its second argument (default 127.0.0.1).
namespace SqlServerStandIn
{
    using System;
    using System.Threading;

    /// <summary>
    /// Starts the stand-in and keeps it running
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Entry point
        /// </summary>
        /// <param name="args">Port, PostgreSQL host</param>
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? Int32.Parse(args[0]) : 14330;
            TdsServer server = new TdsServer(port, args.Length > 1 ? args[1] : "127.0.0.1");
            server.Start();
            Console.WriteLine("SQL Server stand-in listens on 127.0.0.1,{0}", server.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
