namespace DataExchange.Services.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using DataExchange.Exchange;
    using DataExchange.Host;
    using DataExchange.Interfaces;
    using DataExchange.Root;
    using DataExchange.Types;
    using Xunit;
    using IServiceProvider = DataExchange.Root.IServiceProvider;

    /// <summary>
    /// Tests of the service, through the host stand-in on the SQL Server stand-in and PostgreSQL
    /// </summary>
    [Collection("Service")]
    public class DataExchangeServiceTests
    {
        /// <summary>
        /// Started service
        /// </summary>
        private readonly ServiceFixture fixture;

        /// <summary>
        /// Creates the tests
        /// </summary>
        public DataExchangeServiceTests(ServiceFixture fixture)
        {
            // xUnit passes in this fixture because of the Collection attribute, and it is the same
            // instance for every test of the collection.
            this.fixture = fixture;
        }

        /// <summary>
        /// Provider of the services, that answers with the name of the service
        /// </summary>
        private class EchoProvider : IServiceProvider
        {
            /// <summary>
            /// Answers every call with the requested member name, so a non-null result from the
            /// service's GetService shows the request reached this provider.
            /// </summary>
            public object GetService(string name, string type, params object[] arguments)
            {
                return name;
            }
        }

        [Fact]
        public void InitializeRegistersLocalSiteAndPublishesItsTransport()
        {
            // Reads the configuration through the host rather than the service; exactly one row
            // with SiteType 0 is expected, coded SHOP01 like the DELocalSiteID setting.
            DataTable sites = (DataTable)fixture.Host.GetService("IExternalService.GetSqlDataTable", null, "DESitesConfig",
                "SELECT * FROM DESitesConfig WHERE SiteType = 0", null);
            Assert.Equal(1, sites.Rows.Count);
            Assert.Equal("SHOP01", sites.Rows[0]["SiteCode"]);
            Assert.Equal(sites.Rows[0]["SiteIdentifier"], fixture.Service.SiteID);
            // SiteRowId is the DESite row the fixture added before Initialize, so initializing
            // alone must have published its channel.
            Assert.Equal(1, ServiceFixture.Channels(fixture.Host, fixture.SiteRowId));
        }

        [Fact]
        public void SiteLookUpsFindKnownSiteAndNotUnknownOne()
        {
            Guid site = fixture.Service.SiteID;
            // The id found by the service must match the ID column read straight from the
            // database.
            int id = fixture.Service.GetSiteID(site);
            Assert.Equal(id, fixture.Sql("SELECT ID FROM DESitesConfig WHERE SiteType = 0", null));
            Assert.Equal("SHOP01", fixture.Service.GetSiteCode(site));
            Assert.Equal(site, fixture.Service.GetSiteIdentifierByID(id));
            Assert.Equal(site, fixture.Service.GetSiteIdentifierByCode("SHOP01"));

            // A fresh identifier matches no row, so each look-up falls back to -1, null or
            // Guid.Empty instead of throwing.
            Guid unknown = Guid.NewGuid();
            Assert.Equal(-1, fixture.Service.GetSiteID(unknown));
            Assert.Null(fixture.Service.GetSiteCode(unknown));
            Assert.Equal(Guid.Empty, fixture.Service.GetSiteIdentifierByID(-5));
            Assert.Equal(Guid.Empty, fixture.Service.GetSiteIdentifierByCode("NOSUCHSITE"));
        }

        [Fact]
        public void RegisterSiteAddsRemoteSiteAndUnregisterSiteRemovesIt()
        {
            Guid remote = Guid.NewGuid();
            fixture.Service.RegisterSite(remote, "REMOTE1");
            Assert.Equal("REMOTE1", fixture.Service.GetSiteCode(remote));
            Assert.Equal(remote, fixture.Service.GetSiteIdentifierByCode("REMOTE1"));
            fixture.Service.UnregisterSite(remote);
            Assert.Null(fixture.Service.GetSiteCode(remote));

            // the local site and the empty identifier are left alone
            fixture.Service.RegisterSite(fixture.Service.SiteID, "CHANGED");
            // Unregistering the local site must also leave its row in place, as the assertions
            // below confirm.
            fixture.Service.UnregisterSite(fixture.Service.SiteID);
            fixture.Service.RegisterSite(Guid.Empty, "EMPTY");
            Assert.Equal("SHOP01", fixture.Service.GetSiteCode(fixture.Service.SiteID));
            Assert.Equal(Guid.Empty, fixture.Service.GetSiteIdentifierByCode("EMPTY"));
        }

        [Fact]
        public void RegisterSiteForConnectionAddsSiteOnThatDatabaseOnly()
        {
            // the first call on the connection, whose sites are not loaded yet, adds the site too
            Guid first = Guid.NewGuid();
            fixture.Service.RegisterSiteForConnection(first, "Remote");
            Assert.True(fixture.Service.GetSiteID(first, "Remote") > 0);

            Guid site = Guid.NewGuid();
            Assert.Equal(-1, fixture.Service.GetSiteID(site, "Remote"));
            fixture.Service.RegisterSiteForConnection(site, "Remote");
            int id = fixture.Service.GetSiteID(site, "Remote");
            Assert.True(id > 0);
            // The site is found on the Remote connection (database dataexchange_remote), and the
            // row id matches what that database holds.
            Assert.Equal(id, fixture.Sql(String.Format("SELECT ID FROM DESitesConfig WHERE SiteIdentifier = '{0}'", site), "Remote"));
            // Without a connection name the look-up uses the default database, which never saw
            // this site.
            Assert.Equal(-1, fixture.Service.GetSiteID(site));
        }

        [Fact]
        public void RefreshSitesListPublishesEnabledRowsAndDropsBlockedOnes()
        {
            // Values are SiteCode, HostCode, Blocked, ConfigurationList, Protocol, Port. With
            // DEHostID "0", Configurations "POS" and local site SHOP01, only the rows with a
            // matching or NULL host, a matching or NULL configuration, the local code and a port
            // are expected to be published.
            int added = fixture.AddPublication("'SHOP01', NULL, 0, NULL, 'tcp', 9101");
            int blocked = fixture.AddPublication("'SHOP01', 0, 0, 'POS', 'tcp', 9102");
            int otherHost = fixture.AddPublication("'SHOP01', 7, 0, NULL, 'tcp', 9103");
            int otherConfiguration = fixture.AddPublication("'SHOP01', NULL, 0, 'HOS', 'tcp', 9104");
            int otherSite = fixture.AddPublication("'SHOP02', NULL, 0, NULL, 'tcp', 9105");
            int noPort = fixture.AddPublication("'SHOP01', NULL, 0, NULL, 'tcp', NULL");
            try
            {
                fixture.Service.RefreshSitesList();
                Assert.Equal(1, ServiceFixture.Channels(fixture.Host, added));
                Assert.Equal(1, ServiceFixture.Channels(fixture.Host, blocked));
                Assert.Equal(0, ServiceFixture.Channels(fixture.Host, otherHost));
                Assert.Equal(0, ServiceFixture.Channels(fixture.Host, otherConfiguration));
                Assert.Equal(0, ServiceFixture.Channels(fixture.Host, otherSite));
                Assert.Equal(0, ServiceFixture.Channels(fixture.Host, noPort));

                // Once this row is marked blocked, the next refresh takes its channel back, while
                // the other published row keeps its own.
                fixture.Sql(String.Format("UPDATE DESite SET Blocked = 1 WHERE id = {0}", blocked), null);
                fixture.Service.RefreshSitesList();
                Assert.Equal(0, ServiceFixture.Channels(fixture.Host, blocked));
                Assert.Equal(1, ServiceFixture.Channels(fixture.Host, added));
            }
            finally
            {
                // Deletes every DESite row except the fixture's and refreshes, so the extra
                // channels are given back and later tests again see only the local site's one
                // channel.
                fixture.Sql(String.Format("DELETE FROM DESite WHERE id <> {0}", fixture.SiteRowId), null);
                fixture.Service.RefreshSitesList();
            }
            Assert.Equal(0, ServiceFixture.Channels(fixture.Host, added));
            Assert.Equal(1, ServiceFixture.Channels(fixture.Host, fixture.SiteRowId));
        }

        [Fact]
        public void SuspendGivesChannelsBackAndResumeAsksAgain()
        {
            // Suspending gives the channel back to the host and clears the client flag on the
            // ExchangeManager.Current instance.
            fixture.Service.SuspendDataExchange();
            Assert.Equal(0, ServiceFixture.Channels(fixture.Host, fixture.SiteRowId));
            Assert.False(ExchangeManager.Current.IsClientDataExchangeEnabled);
            fixture.Service.ResumeDataExchange();
            Assert.Equal(1, ServiceFixture.Channels(fixture.Host, fixture.SiteRowId));
            Assert.True(ExchangeManager.Current.IsClientDataExchangeEnabled);

            // a sheduler's tick, that fails on the database, is logged and the service goes on
            fixture.Service.SuspendDataExchange();
            // Renaming DETask makes the task-list read fail on the next scheduler tick. The loop
            // then polls DELog up to 50 times, 100 ms apart (about 5 seconds), for the logged
            // failure.
            fixture.Sql("ALTER TABLE DETask RENAME TO DETaskHidden", null);
            try
            {
                fixture.Service.ResumeDataExchange();
                for (int i = 0; i < 50 && (long)fixture.Sql("SELECT count(*) FROM DELog WHERE Message LIKE '%UpdateTaskList%'", null) == 0; i++)
                {
                    Thread.Sleep(100);
                }
                Assert.NotEqual(0L, fixture.Sql("SELECT count(*) FROM DELog WHERE Message LIKE '%UpdateTaskList%'", null));
            }
            finally
            {
                // Restores the table even if the assertion fails, since the tests of task custom
                // data need DETask and its TASK1 row.
                fixture.Sql("ALTER TABLE DETaskHidden RENAME TO DETask", null);
            }

            // The same operations also work when called by name through the service's GetService.
            fixture.Service.GetService("IDataExchangeService.SuspendDataExchange", null);
            Assert.Equal(0, ServiceFixture.Channels(fixture.Host, fixture.SiteRowId));
            fixture.Service.GetService("IDataExchangeService.ResumeDataExchange", null);
            Assert.Equal(1, ServiceFixture.Channels(fixture.Host, fixture.SiteRowId));
        }

        [Fact]
        public void StoreCustomDataForTaskStoresDataOfKnownTaskOnly()
        {
            // For the Object type the value is stored serialized, and the stored text is expected
            // to contain the element for 42.
            Assert.True(fixture.Service.StoreCustomDataForTask("TASK1", 42, (int)DataExchangeTaskDataType.Object));
            Assert.Contains("<int>42</int>", (string)fixture.Sql("SELECT Data FROM DETaskCustomData WHERE TaskCode = 'TASK1'", null));
            // A second call for the same task replaces the stored data and its DataType, as the
            // single-row reads below show.
            Assert.True(fixture.Service.StoreCustomDataForTask("TASK1", "some text", (int)DataExchangeTaskDataType.Text));
            Assert.Equal("some text", fixture.Sql("SELECT Data FROM DETaskCustomData WHERE TaskCode = 'TASK1'", null));
            Assert.Equal((short)DataExchangeTaskDataType.Text, fixture.Sql("SELECT DataType FROM DETaskCustomData WHERE TaskCode = 'TASK1'", null));

            // An unknown task, null data and the unknown type code 9 each return false, and the
            // earlier text stays stored.
            Assert.False(fixture.Service.StoreCustomDataForTask("NOSUCHTASK", "text", (int)DataExchangeTaskDataType.Text));
            Assert.False(fixture.Service.StoreCustomDataForTask("TASK1", null, (int)DataExchangeTaskDataType.Text));
            Assert.False(fixture.Service.StoreCustomDataForTask("TASK1", "text", 9));
            Assert.Equal("some text", fixture.Sql("SELECT Data FROM DETaskCustomData WHERE TaskCode = 'TASK1'", null));
        }

        [Fact]
        public void GetServiceGivesHostAndAsksRegisteredProviders()
        {
            // The name IExternalService returns the host object itself.
            Assert.Same(fixture.Host, fixture.Service.GetService("IExternalService", null));
            EchoProvider provider = new EchoProvider();
            // Before registration nothing answers the name, so the result is null; after
            // unregistering it is null again.
            Assert.Null(fixture.Service.GetService("Test.Member", null));
            fixture.Service.RegisterServiceProvider(provider);
            Assert.Equal("Test.Member", fixture.Service.GetService("Test.Member", null));
            fixture.Service.UnregisterServiceProvider(provider);
            Assert.Null(fixture.Service.GetService("Test.Member", null));
        }

        [Fact]
        public void SubVersionIsPreparedAndReachedBySuspendAndResume()
        {
            Dictionary<string, string> settings = fixture.NewSettings();
            // DEVersions points at this very assembly, so the copy is expected to start a
            // sub-version of itself on this host.
            settings["DEVersions"] = typeof(DataExchangeService).Assembly.Location;
            DataExpertHost host = fixture.NewHost(settings);
            // A separate AssemblyLoadContext loads the types again, so the copy's static state is
            // kept apart from the fixture's service.
            IVersionStarter copy = ServiceFixture.LoadCopy();
            copy.Initialize(host);
            // the root version and its sub-version each publish the transport
            Assert.Equal(2, ServiceFixture.Channels(host, fixture.SiteRowId));
            ((IServiceProvider)copy).GetService("IDataExchangeService.SuspendDataExchange", null);
            Assert.Equal(0, ServiceFixture.Channels(host, fixture.SiteRowId));
            ((IServiceProvider)copy).GetService("IDataExchangeService.ResumeDataExchange", null);
            Assert.Equal(2, ServiceFixture.Channels(host, fixture.SiteRowId));
            ((IServiceProvider)copy).GetService("IDataExchangeService.SuspendDataExchange", null);
            ((IDisposable)copy).Dispose();
        }

        [Fact]
        public void DisposeGivesPublishedChannelsBack()
        {
            // A new host starts with no channels, so the count covers only this copy's
            // publication.
            DataExpertHost host = fixture.NewHost(fixture.NewSettings());
            IVersionStarter copy = ServiceFixture.LoadCopy();
            copy.Initialize(host);
            Assert.Equal(1, ServiceFixture.Channels(host, fixture.SiteRowId));
            ((IDisposable)copy).Dispose();
            Assert.Empty(host.Channels);
        }

        [Fact]
        public void ExternalServiceCallsHostAndOpensConnectionsWithIsolationLevel()
        {
            IExternalService external = fixture.Service.ExternalService;
            Assert.Equal("SHOP01", external.GetAppSetting("DELocalSiteID"));
            Assert.False(external.CosInstalled);
            // Configurations is "POS", so a list containing POS is enabled and a list of only HOS
            // is not.
            Assert.True(external.IsConfigurationListEnabled("HOS;POS", null));
            Assert.False(external.IsConfigurationListEnabled("HOS", null));
            try
            {
                // The shared settings dictionary is changed in place, and the next calls read the
                // new values.
                fixture.Settings["Configurations"] = "HOS, POS";
                Assert.True(external.IsConfigurationListEnabled("POS", null));
                fixture.Settings["DETransactionIsolationLevel"] = "serializable";
                Assert.Equal("serializable", IsolationLevel(external));
                fixture.Settings["DETransactionIsolationLevel"] = "NO SUCH LEVEL";
                // An unrecognized level name falls back to read committed on the opened
                // connection.
                Assert.Equal("read committed", IsolationLevel(external));
            }
            finally
            {
                // Puts back the values NewSettings gave, for the tests that run later.
                fixture.Settings["DETransactionIsolationLevel"] = "READ COMMITTED";
                fixture.Settings["Configurations"] = "POS";
            }

            // Broken names a database that does not exist. The call returns null and logs the
            // connection name both to DELog and to DataExchange.log in LogPath, without the
            // password from the connection string.
            Assert.Null(external.GetSqlConnectionByName("Broken"));
            Assert.NotEqual(0L, fixture.Sql("SELECT count(*) FROM DELog WHERE Message LIKE 'Could not obtain database connection. Connection name=[Broken]%'", null));
            Assert.Contains("Connection name=[Broken]", File.ReadAllText(Path.Combine(fixture.LogPath, "DataExchange.log")));
            Assert.DoesNotContain("Password=", File.ReadAllText(Path.Combine(fixture.LogPath, "DataExchange.log")));
        }

        [Fact]
        public void LoggedErrorIsMailedWhileMailToIsSet()
        {
            // Port 0 lets the system pick a free port, read back from LocalEndpoint when the
            // setting is built.
            TcpListener smtp = new TcpListener(IPAddress.Loopback, 0);
            smtp.Start();
            StringBuilder received = new StringBuilder();
            Thread server = new Thread(delegate()
            {
                try
                {
                    while (true)
                    {
                        using (TcpClient client = smtp.AcceptTcpClient())
                        using (StreamReader reader = new StreamReader(client.GetStream()))
                        using (StreamWriter writer = new StreamWriter(client.GetStream()))
                        {
                            writer.AutoFlush = true;
                            // Minimal SMTP dialogue: a 220 greeting, 250 for each command, 354
                            // after DATA, and 221 at QUIT.
                            writer.Write("220 test\r\n");
                            bool data = false;
                            string line;
                            while ((line = reader.ReadLine()) != null && !line.StartsWith("QUIT"))
                            {
                                lock (received)
                                {
                                    received.AppendLine(line);
                                }
                                // While data is true the message body is only recorded; the lone
                                // "." line ends it and gets the 250 reply.
                                if (!data || line == ".")
                                {
                                    data = line.StartsWith("DATA");
                                    writer.Write(data ? "354 go on\r\n" : "250 OK\r\n");
                                }
                            }
                            writer.Write("221 bye\r\n");
                        }
                    }
                }
                catch (Exception)
                {
                    // listener stopped
                }
            });
            // As a background thread, the blocked accept loop cannot keep the test process alive.
            server.IsBackground = true;
            server.Start();
            try
            {
                fixture.Settings["DEMailServer"] = "127.0.0.1:" + ((IPEndPoint)smtp.LocalEndpoint).Port;
                // An unknown site makes the service log an error. With only DEMailServer set,
                // nothing reaches the SMTP listener.
                fixture.Service.GetSiteCode(Guid.NewGuid());
                lock (received)
                {
                    Assert.Equal(0, received.Length);
                }
                fixture.Settings["DEMailTo"] = "shop@example.com";
                // Now that DEMailTo is set, the same logged error is expected to be mailed to that
                // address.
                fixture.Service.GetSiteCode(Guid.NewGuid());
            }
            finally
            {
                // Removing DEMailTo stops later errors from being mailed, and stopping the
                // listener makes AcceptTcpClient throw, which ends the server thread.
                fixture.Settings.Remove("DEMailTo");
                smtp.Stop();
            }
            lock (received)
            {
                Assert.Contains("RCPT TO:<shop@example.com>", received.ToString());
                Assert.Contains("Cannot find site configuration!", received.ToString());
            }
        }

        /// <summary>
        /// Gets the isolation level of a connection of the service
        /// </summary>
        private static string IsolationLevel(IExternalService external)
        {
            using (SqlConnection connection = external.GetSqlConnectionByName(null))
            using (SqlCommand command = new SqlCommand("SELECT current_setting('transaction_isolation')", connection))
            {
                return (string)command.ExecuteScalar();
            }
        }
    }
}
