namespace DataExchange.Services.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Runtime.Loader;
    using DataExchange.Host;
    using DataExchange.Root;
    using SqlServerStandIn;
    using Xunit;

    /// <summary>
    /// Starts the SQL Server stand-in and, on the host stand-in, the service of this process (it initializes once)
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        /// <summary>
        /// SQL Server stand-in
        /// </summary>
        public readonly TdsServer Server;
        /// <summary>
        /// Settings of the host of the service
        /// </summary>
        public readonly Dictionary<string, string> Settings;
        /// <summary>
        /// Host of the service
        /// </summary>
        public readonly DataExpertHost Host;
        /// <summary>
        /// The service
        /// </summary>
        public readonly DataExchangeService Service = new DataExchangeService();
        /// <summary>
        /// Folder of the log file
        /// </summary>
        public readonly string LogPath = Directory.CreateTempSubdirectory("delog").FullName;
        /// <summary>
        /// DESite row of the local site, published at start
        /// </summary>
        public readonly int SiteRowId;

        /// <summary>
        /// Starts the stand-in, cleans the database and starts the service
        /// </summary>
        public ServiceFixture()
        {
            // Port 0 lets the server take a free port. NewHost reads it back from Server.Port.
            this.Server = new TdsServer(0, "127.0.0.1");
            this.Server.Start();
            this.Settings = NewSettings();
            this.Host = NewHost(this.Settings);
            // The tests start from empty tables, so DELog counts and DESitesConfig rows come only
            // from this run. TASK1 is the one task StoreCustomDataForTask knows.
            Sql("DELETE FROM DETaskCustomData; DELETE FROM DETask; DELETE FROM DESite; DELETE FROM DESitesConfig; DELETE FROM DELog; " +
                "INSERT INTO DETask VALUES ('TASK1')", null);
            // This is added before Initialize so that Initialize publishes it. The tests count
            // channels by this id.
            this.SiteRowId = AddPublication("'SHOP01', NULL, 0, NULL, 'tcp', 9100");
            ((IVersionStarter)this.Service).Initialize(this.Host);
        }

        /// <summary>
        /// Gets the settings, that the host gives the service
        /// </summary>
        public Dictionary<string, string> NewSettings()
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            // DEHostID 0, Configurations POS and DELocalSiteID SHOP01 decide which DESite rows get
            // published.
            result["CosInstalled"] = "false";
            result["Configurations"] = "POS";
            result["DELocalSiteID"] = "SHOP01";
            result["DEHostID"] = "0";
            result["DETransactionIsolationLevel"] = "READ COMMITTED";
            result["DELogPath"] = this.LogPath;
            return result;
        }

        /// <summary>
        /// Creates the host stand-in on the SQL Server stand-in: databases dataexchange, dataexchange_remote and a missing one
        /// </summary>
        public DataExpertHost NewHost(Dictionary<string, string> settings)
        {
            Dictionary<string, string> connections = new Dictionary<string, string>();
            string format = "Data Source=127.0.0.1,{0};Initial Catalog={1};User ID=dataexchange;Password=dataexchange";
            connections["DataExchange"] = String.Format(format, this.Server.Port, "dataexchange");
            connections["Remote"] = String.Format(format, this.Server.Port, "dataexchange_remote");
            // This points at a database that does not exist, so opening it fails.
            connections["Broken"] = String.Format(format, this.Server.Port, "nosuchdatabase");
            return new DataExpertHost(settings, connections);
        }

        /// <summary>
        /// Loads another copy of the service into its own context, as VersionManager loads a sub-version
        /// </summary>
        public static IVersionStarter LoadCopy()
        {
            // Each copy gets a context with its own name, so its static fields stay apart from
            // those of the service of this process, which initializes once.
            AssemblyLoadContext context = new AssemblyLoadContext("copy" + Guid.NewGuid());
            Assembly assembly = context.LoadFromAssemblyPath(typeof(DataExchangeService).Assembly.Location);
            // Dependencies not found in the new context come from the default one, so the copy's
            // IVersionStarter is the same type as ours and the cast holds.
            return (IVersionStarter)Activator.CreateInstance(assembly.GetType(typeof(DataExchangeService).FullName));
        }

        /// <summary>
        /// Runs the SQL through the host
        /// </summary>
        /// <returns>First value</returns>
        public object Sql(string sql, string connectionName)
        {
            // Gives the first column of the first row. A null connection name means the connection
            // of the service.
            return this.Host.GetService("IExternalService.GetSqlScalarValue", null, sql, connectionName);
        }

        /// <summary>
        /// Adds the DESite row
        /// </summary>
        /// <param name="values">SiteCode, HostCode, Blocked, ConfigurationList, Protocol, Port</param>
        /// <returns>Its id</returns>
        public int AddPublication(string values)
        {
            // The values go into the SQL as text, so the caller quotes the strings. RETURNING
            // gives back the new id.
            return (int)Sql(String.Format("INSERT INTO DESite (SiteCode, HostCode, Blocked, ConfigurationList, Protocol, Port) VALUES ({0}) RETURNING id", values), null);
        }

        /// <summary>
        /// Counts the server channels of the publication, that the host gave out
        /// </summary>
        public static int Channels(DataExpertHost host, int publicationId)
        {
            int result = 0;
            foreach (string channel in host.Channels.Values)
            {
                // Channels are named "server DataExchange{id} ...". The space after the id keeps
                // publication 1 from also counting "server DataExchange12 ...".
                if (channel.StartsWith(String.Format("server DataExchange{0} ", publicationId)))
                {
                    result++;
                }
            }
            return result;
        }

        /// <summary>
        /// Stops the stand-in
        /// </summary>
        public void Dispose()
        {
            this.Server.Dispose();
        }
    }

    /// <summary>
    /// The tests, that share the service
    /// </summary>
    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
