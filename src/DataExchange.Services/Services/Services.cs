/*
 * Loads server transports for this site from the DESite table and keeps their listening state in
 * line with a published flag. Publicator.LoadPublications queries unblocked rows for the current
 * site and host, drops rows whose configuration list is not enabled, and reconciles the rest with
 * the transports held by one Publication stored under the empty-string key. Stale or invalid
 * transports are unregistered and disposed, and missing ones are created and registered. Each
 * Publication subscribes to Publicator.PublishedChanged, so SetPublished starts or stops listening
 * on every transport it holds. When both locks are held, Publicator's is taken first and
 * Publication's second.
 */
using System;
using System.Collections.Generic;
using DataExchange.Types;
using DataExchange.Interfaces;
using DataExchange.Root;
using System.Data;
using DataExchange.Admissions;
using DataExchange.Versions;
using DataExchange.Tasks;
using DataExchange.Transformation;
using DataExchange.Transport;
using DataExchange.Exchange;
using DataExchange.Sheduler;
using System.Data.SqlClient;

namespace DataExchange.Services
{
    /// <summary>
    /// Class to serve TaskProcessor and Transport publication
    /// </summary>
    public class Publicator : DataExchangeServiceProvider, IDisposable
	{
        /// <summary>
        /// Collection of publications
        /// </summary>
        private Dictionary<String, Publication> publications;
        /// <summary>
        /// Flag, if data loaded
        /// </summary>
        private Boolean isPublished = false;
        /// <summary>
        /// Syncro object
        /// </summary>
        private readonly object syncObj = new object();
        /// <summary>
        /// Transport client chanel registrator
        /// </summary>
        private TransportRegistrator registrator = new TransportRegistrator();
        /// <summary>
        /// Host identifier, for that could services can be raised
        /// </summary>
        private Int32 hostID = 0;
        
        /// <summary>
        /// Create publicator object
        /// </summary>
        internal Publicator()
        {
            isPublished = false;
            publications = new Dictionary<String, Publication>();
            // DEHostID defaults to 0 when the setting is absent. The host code then only matches
            // rows whose HostCode is null or 0.
            hostID = SettingsParser.GetAppSetting<Int32>("DEHostID", hostID);
        }

        #region public properties
        /// <summary>
        /// Gets a value indicating whether this instance is published.
        /// </summary>
        /// <value><c>true</c> if this instance is published; otherwise, <c>false</c>.</value>
        public bool IsPublished
		{
			get { return isPublished; }
		}
        #endregion public properties
        #region public methods
        /// <summary>
        /// Load publications of service functions
        /// </summary>
        internal void LoadPublications()
        {
            // After Dispose sets registrator to null, this check turns every later call into a
            // no-op.
            IDataExchangeService service = DataExchangeService;
            if (service != null && registrator != null)
            {
                try
                {
                    // read publication data
                    using (SqlConnection connection = service.ExternalService.GetSqlConnectionByName(null))
                    using (SqlCommand command = new SqlCommand())
                    {
                        command.Connection = connection;
                        // hostID is an Int32, so it is formatted straight into the text; the site
                        // code goes in as a parameter. A row with a null HostCode applies to every
                        // host.
                        string selection = String.Format(@" select ds.* from DESite ds where ds.Blocked=0 and ds.SiteCode=@SiteCode and (ds.HostCode is null or ds.HostCode={0}) ", hostID);
                        command.CommandType = CommandType.Text;
                        command.CommandText = service.PrepareSqlScript(selection, null);
                        // ConvertSiteID returns "-1" when no service is available or the site has
                        // no code.
                        command.Parameters.AddWithValue("@SiteCode", ConvertSiteID(service.SiteID));

                        DataSet dataSet = new DataSet();
                        SqlDataAdapter adapter = new SqlDataAdapter(command);
                        adapter.Fill(dataSet);
                        if (dataSet.Tables.Count > 0)
                        {
                            // Rows whose ConfigurationList is not enabled are already removed
                            // here. A transport whose row was filtered out is treated as stale
                            // below.
                            DataTable publicationTable = FilterPublications(dataSet.Tables[0]);
                            // syncro
                            lock (syncObj)
                            {
                                // Every transport goes into a single Publication under the
                                // empty-string key, so GetPublication("") returns it. It is
                                // created on the first load and reused on later loads.
                                string publicationsKey = string.Empty;
                                Publication targetPublication = null;
                                if (this.publications.ContainsKey(publicationsKey))
                                {
                                    targetPublication = this.publications[publicationsKey];
                                }
                                else
                                {
                                    targetPublication = new Publication(this);
                                    this.publications.Add(publicationsKey, targetPublication);
                                }
                                // create or load new ones
                                IServerTransport[] loadedTransports = targetPublication.AvailableTransports;
                                Dictionary<string, IServerTransport> existingTransports = new Dictionary<string, IServerTransport>();
                                foreach (IServerTransport loadedTransport in loadedTransports)
                                {
                                    bool isValid = false;
                                    // Example: the held transports have codes 3 and 7, and the
                                    // table has ids 3 and 9. Transport 7 finds no row, so it is
                                    // unregistered and disposed. Transport 3 is refreshed and kept
                                    // if its registration is still valid.
                                    if (publicationTable.Select(String.Format("{0}={1}", "id", loadedTransport.RegistrationCode)).Length > 0)
                                    {
                                        loadedTransport.RefreshRegistrationInfo();

                                        if (loadedTransport.IsRegistrationValid)
                                        {
                                            isValid = true;
                                        }
                                    }
                                    // An invalid transport is unregistered and left out of
                                    // existingTransports. The second loop then creates a fresh
                                    // transport for the same row.
                                    if (!isValid)
                                    {
                                        UnregisterServerTransport(loadedTransport, targetPublication);
                                    }
                                    else
                                    {
                                        // A duplicate registration code is recorded only once, so
                                        // only one transport per code blocks re-creation.
                                        if (!existingTransports.ContainsKey(loadedTransport.RegistrationCode))
                                        {
                                            existingTransports.Add(loadedTransport.RegistrationCode, loadedTransport);
                                        }
                                    }
                                }
                                // Continuing the example, row 3 is skipped because it is already
                                // held, and row 9 gets a new transport built from its registration
                                // info.
                                foreach (DataRow publicationRow in publicationTable.Rows)
                                {
                                    string registrationCode = publicationRow["id"].ToString();
                                    if (!existingTransports.ContainsKey(registrationCode))
                                    {
                                        IDictionary<string, string> registrationInfo = registrator.GetRegistrationInfo(publicationRow);
                                        IServerTransport newTransport = service.ServerTransportCreator.CreateTransport(registrator, registrationCode, registrationInfo);
                                        RegisterServerTransport(newTransport, targetPublication);
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // The exception is not rethrown. Transports already registered or unregistered
                    // in this pass keep that state.
                    string message = "Cannot load server transports!";
                    service.DataExchangeLogger.LogError(this, message);
                    service.DataExchangeLogger.LogException(this, e);
                }
            }
        }
        /// <summary>
        /// Regisers new transport
        /// </summary>
        /// <param name="transport">Transport to register</param>
        /// <param name="publication">Publication to register at</param>
        private void RegisterServerTransport(IServerTransport transport, Publication publication)
        {
            try
            {
                // Failures are logged and swallowed, so one bad transport does not stop
                // LoadPublications from processing the remaining rows.
                publication.RegisterTransport(transport);
            }
            catch (Exception ex)
            {
                IDataExchangeService service = DataExchangeService;
                if (service != null)
                {
                    string message = String.Format("Server transport with code [{0}] is not correctly uregistered", transport.RegistrationCode);
                    service.DataExchangeLogger.LogError(this, message, transport.RegistrationCode);
                    service.DataExchangeLogger.LogException(this, ex);
                }
            }
        }
        /// <summary>
        /// Unregisers transport
        /// </summary>
        /// <param name="transport">Transport to unregister</param>
        /// <param name="publication">Publication to unregister from</param>
        private void UnregisterServerTransport(IServerTransport transport, Publication publication)
        {
            try
            {
                // The transport is disposed only after it has been detached. If either step
                // throws, the error is logged and the transport stays undisposed.
                publication.UnregisterTransport(transport);
                transport.Dispose();
            }
            catch (Exception ex)
            {
                IDataExchangeService service = DataExchangeService;
                if (service != null)
                {
                    string message = String.Format("Server transport with code [{0}] is not correctly unregistered", transport.RegistrationCode);
                    service.DataExchangeLogger.LogError(this, message, transport.RegistrationCode);
                    service.DataExchangeLogger.LogException(this, ex);
                }
            }
        }
        /// <summary>
        /// Convert site identifier by rules
        /// </summary>
        /// <param name="siteID">Identifier to cnvert</param>
        /// <returns>Converted code</returns>
        internal string ConvertSiteID(Guid siteID)
        {
            string result = "-1";
            IDataExchangeService service = DataExchangeService;
            if (service != null)
            {
                string siteCode = service.GetSiteCode(siteID);
                if (siteCode != null && siteCode.Trim().Length >= 0)
                {
                    result = siteCode;
                }
            }
            return result;
        }
        /// <summary>
        /// Gets the publication by its name
        /// </summary>
        /// <param name="name">Name of the publication</param>
        /// <returns>Publication or null</returns>
        public Publication GetPublication(string name)
        {
            // Dictionary.ContainsKey throws ArgumentNullException for a null name.
            lock (syncObj)
            {
                Publication result = null;
                if (publications.ContainsKey(name))
                {
                    result = publications[name];
                }
                return result;
            }
        }
        /// <summary>
        /// Is executed, when master (publicator) published data
        /// </summary>
        /// <param name="isPublished">New published state</param>
        internal void SetPublished(bool isPublished)
        {
            lock (syncObj)
            {
                // The event fires only on a real change, and it runs inside this lock. Handlers
                // therefore execute while Publicator's lock is held.
                if (this.isPublished != isPublished)
                {
                    this.isPublished = isPublished;
                    this.OnPublishedChanged(EventArgs.Empty);
                }
            }
        }
        #endregion public methods
        #region events
        internal event EventHandler PublishedChanged;
		/// <summary>
		/// Raises the <see cref="E:Published"/> event.
		/// </summary>
		/// <param name="eventArgs">The <see cref="System.EventArgs"/> instance containing the event data.</param>
		protected void OnPublishedChanged(EventArgs eventArgs)
		{
			// With no subscribers, the state change has no further effect.
			if (PublishedChanged != null)
			{
				PublishedChanged(this, eventArgs);
			}
		}
        #endregion events
        #region private methods
        /// <summary>
        /// Gets configuration list for current controller.
        /// </summary>
        /// <param name="loadedSites">Table with information about publication.</param>
        protected DataTable FilterPublications(DataTable loadedSites)
        {
            // A table without a ConfigurationList column is returned unfiltered.
            if (loadedSites.Columns.Contains("ConfigurationList"))
            {
                foreach (DataRow row in loadedSites.Rows)
                {
                    // Null is passed as the comparison list. The wrapper returns true when it has
                    // no service provider, which keeps the row.
                    if (!DataExchangeService.ExternalService.IsConfigurationListEnabled(row["ConfigurationList"].ToString(), null))
                    {
                        // After Fill the rows are Unchanged, so Delete only marks them and the
                        // Rows enumeration is not disturbed. AcceptChanges then removes the marked
                        // rows.
                        row.Delete();
                    }
                }
                loadedSites.AcceptChanges();
            }
            return loadedSites;
        }
        #endregion private methods

        #region IDisposable Members
        /// <summary>
        /// Disposes this instance.
        /// </summary>
        public void Dispose()
        {
            lock (syncObj)
            {
                // Clearing the registrator blocks any later LoadPublications call. Each
                // Publication then unregisters and disposes its own transports.
                registrator = null;
                foreach (KeyValuePair<string, Publication> item in this.publications)
                {
                    item.Value.Dispose();
                }
                this.publications.Clear();
            }
        }
        #endregion
    }

    /// <summary>
    /// Class, that stores owned transports
    /// </summary>
    public class Publication : DataExchangeServiceProvider, IDisposable
    {
        /// <summary>
        /// Owner of the publication
        /// </summary>
        private Publicator publicator;
        /// <summary>
        /// Transport collection
        /// </summary>
        private List<IServerTransport> availableTransports;
        /// <summary>
        /// Sync obj
        /// </summary>
        private readonly object syncObj = new object();
        /// <summary>
        /// Create instance of publication
        /// </summary>
        /// <param name="owner">Publicator (owner)</param>
        public Publication(Publicator owner)
        {
            publicator = owner;
            availableTransports = new List<IServerTransport>();
            // The subscription is removed in Dispose. Until then, every Publicator state change
            // reaches this instance.
            publicator.PublishedChanged += new EventHandler(publicator_PublishedChanged);
        }

        /// <summary>
        /// Call when master publicator state changed
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Event arguments</param>
        private void publicator_PublishedChanged(object sender, EventArgs e)
        {
            OnPublishedChanged();
        }

        #region public properties
        /// <summary>
        /// Gets a value indicating whether this instance is published.
        /// </summary>
        /// <value><c>true</c> if this instance is published; otherwise, <c>false</c>.</value>
        public bool IsPublished
        {
            // The published state has no copy of its own; it is always read from the owning
            // Publicator.
            get { return publicator.IsPublished; }
        }
        #endregion public properties

        #region public methods
        /// <summary>
        /// Attach transport to publication
        /// </summary>
        /// <param name="transport">Transport to attach</param>
        public void RegisterTransport(IServerTransport transport)
        {
            lock (syncObj)
            {
                IDataExchangeService service = this.DataExchangeService;
                // Null transports and ones already held are ignored. Without this check, a
                // duplicate would be attached to the exchange manager twice.
                if (service != null && transport != null && !availableTransports.Contains(transport))
                {
                        availableTransports.Add(transport);
                        // attach to exchange manager
                        service.ExchangeManager.AttachServerTransport(transport);
                        // start or stop listening
                        if (IsPublished)
                        {
                            // A transport added after publishing starts listening at once. Before
                            // publishing, it is explicitly stopped so it waits for
                            // SetPublished(true).
                            transport.StartListening();
                        }
                        else
                        {
                            transport.StopListening();
                        }
                }
            }
        }
        /// <summary>
        /// Deattach transport from publication
        /// </summary>
        /// <param name="transport">Transport to deattach</param>
        public void UnregisterTransport(IServerTransport transport)
        {
            lock (syncObj)
            {
                IDataExchangeService service = this.DataExchangeService;
                if (service != null && transport != null && availableTransports.Contains(transport))
                {
                    // Listening is stopped only while published, because unpublished transports
                    // are already stopped by RegisterTransport or OnPublishedChanged.
                    if (IsPublished)
                    {
                        transport.StopListening();
                    }
                    availableTransports.Remove(transport);
                    service.ExchangeManager.DetachServerTransport(transport);
                }
            }
        }
        /// <summary>
        /// Gets the collection of owned transports
        /// </summary>
        public IServerTransport[] AvailableTransports
        {
            get
            {
                IServerTransport[] result;
                lock (syncObj)
                {
                    // A copy is returned, so callers can enumerate it while transports are added
                    // or removed under the lock.
                    result = availableTransports.ToArray();
                }
                return result;
            }
        }
        /// <summary>
        /// Executes when owner master nofities to current instance 
        /// </summary>
        private void OnPublishedChanged()
        {
            lock (syncObj)
            {
                if (IsPublished)
                {
                    // This runs on the thread raising PublishedChanged, which already holds
                    // Publicator's lock. The locks are taken in the same order as in
                    // LoadPublications.
                    foreach (IServerTransport item in availableTransports)
                    {
                        item.StartListening();
                    }
                }
                else
                {
                    foreach (IServerTransport item in availableTransports)
                    {
                        item.StopListening();
                    }
                }
            }
        }
        #endregion public methods

        #region IDisposable Members
        /// <summary>
        /// Disposes this instance.
        /// </summary>
        public void Dispose()
        {
            lock (syncObj)
            {
                // Unsubscribing first stops a concurrent state change from restarting transports
                // that are being torn down.
                publicator.PublishedChanged -= new EventHandler(publicator_PublishedChanged);
                // ToArray is needed because UnregisterTransport removes items from
                // availableTransports. The re-entrant lock lets that call take syncObj again.
                foreach (IServerTransport transport in availableTransports.ToArray())
                {
                    this.UnregisterTransport(transport);
                    transport.Dispose();
                }
                // publicator is cleared only after the loop, because UnregisterTransport reads
                // IsPublished through it.
                publicator = null;
            }
        }
        #endregion
    }
}
