using Stubs.SqlServer;
using System;
using System.IO;
using Xunit;

namespace CoreComponents.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in with src/Schema.sql on a free port and points
    /// DefaultConnection at it through the environment, as a calling program would.
    /// </summary>
    public class StandInFixture : IDisposable
    {
        readonly TdsServer Server;

        public string ConnectionString { get; }

        public StandInFixture()
        {
            Server = new TdsServer(0, Path.Combine(AppContext.BaseDirectory, "Schema.sql"));
            ConnectionString = "Server=127.0.0.1," + Server.Port + ";User Id=sa;Password=any;Encrypt=False";
            Environment.SetEnvironmentVariable("ConnectionStrings__DefaultConnection", ConnectionString);
        }

        public void Dispose()
        {
            Server.Dispose();
        }
    }

    // One collection, so that the test that points DefaultConnection elsewhere runs alone.
    [CollectionDefinition("StandIn")]
    public class StandInCollection : ICollectionFixture<StandInFixture>
    {
    }
}
