using Microsoft.Extensions.Configuration;
using System;

namespace CoreComponents
{
    /// <summary>
    /// Connection strings of the calling program: the ConnectionStrings section of the
    /// appsettings.json beside its binaries, overridden by environment variables such as
    /// ConnectionStrings__DefaultConnection.
    /// </summary>
    public static class DB
    {
        public static string GetConnectionString(string Name)
        {
            IConfiguration Configuration = new ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json", optional: true)
                .AddEnvironmentVariables()
                .Build();
            return Configuration.GetConnectionString(Name) ?? "";
        }
    }
}
