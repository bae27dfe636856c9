// A stand-in for SQL Server: starts TdsServer on 127.0.0.1 and serves until stopped.
// Usage: dotnet run --project stubs/SqlServer -- PORT SCRIPT...
using System;
using System.Linq;
using System.Threading;

namespace Stubs.SqlServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            TdsServer Server = new TdsServer(int.Parse(args[0]), args.Skip(1).ToArray());
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + Server.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
