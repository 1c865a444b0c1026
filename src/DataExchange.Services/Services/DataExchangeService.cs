/*
 * Hosts the data exchange subsystem and wires its parts together. Initialize (or PrepareVersion,
 * for a version that is not the root) first wraps the host's external service and sets up the
 * version converter, root and manager. It then runs the configuration procedures, and Init builds
 * the transports, logger, managers, publicator, timer and schedulers before ResumeDataExchange
 * starts them. Site lookups read a cached copy of the sites configuration table and reload it once
 * on a miss; a separate cache holds that table per named connection. Suspend and resume are
 * forwarded to the other registered versions through GetService names, and GetService routes other
 * named requests to registered providers.
 */
using System;
using System.IO;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Serialization;

using DataExchange.Data;
using DataExchange.Tasks;
using DataExchange.Root;
using DataExchange.Sheduler;
using DataExchange.Exchange;
using DataExchange.Logger;
using DataExchange.Transport;
using DataExchange.Admissions;
using DataExchange.Types;
using DataExchange.Interfaces;
using DataExchange.Versions;
using DataExchange.Transformation;

using IServiceProvider = DataExchange.Root.IServiceProvider;

namespace DataExchange.Services
{
    /// <summary>
    /// Serves as the remoting object exposed to the host, the service provider asked for by name by
    /// other versions, and the starter that PrepareVersion uses for a non-root version.
    /// </summary>
    public class DataExchangeService : RemotingObject, IDataExchangeService, IServiceProvider, IVersionStarter, IDisposable
    {
        #region [Internal Constants]

        /// <summary>
        /// Table read for both the local and the per-connection site caches; rows are matched by
        /// the identifier column below.
        /// </summary>
        private const string strSitesConfigTableName = "DESitesConfig";
        private const string strSiteIdentifierColumnName = "SiteIdentifier";

        /// <summary>
        /// Called once from Initialize with the local SiteCode, after the optional install
        /// procedures and before Init loads the site table.
        /// </summary>
        private const string strSitesInitProcedureName = "sp_DEInitConfiguration";
        /// <summary>
        /// Called by UpdateSiteInformation with Register as 1 or 0, followed by a forced reload of
        /// the local site table.
        /// </summary>
        private const string strSitesUpdateProcedureName = "sp_DEUpdateConfiguration";
        private const string strSaveCustomDataProcedureName = "sp_DESaveCustomDataForTask";
        /// <summary>
        /// The three install procedures run only when the auto-upgrade setting is 1; CosInstalled
        /// chooses between the BOS one and the pair of HOS ones.
        /// </summary>
        private const string strInstallBosProcedureName = "sp_DEInstallPosConfiguration";
        private const string strInstallHosProcedureName = "sp_DEInstallHosConfiguration";
        private const string strInstallClientOnHosProcedureName = "sp_DEInstallBosClientOnHos";

        #endregion [Internal Constants]

        #region [Local Constants]

        /// <summary>
        /// Read in Initialize with default 1; only the value 4 turns on slave mode.
        /// </summary>
        private const string strDECommonSectionName = "Configuration_DE";
        private const string strDEAutoUpgradeSectionName = "DEAutoUpgrade";
        /// <summary>
        /// Application setting read lazily by the SiteCode property.
        /// </summary>
        private const string strDELocalSiteIdSectionName = "DELocalSiteID";

        #endregion [Local Constants]

        #region [Fields]

        /// <summary>
        /// Filled on demand by SiteCode; while it is blank, each read of SiteCode queries the
        /// setting again.
        /// </summary>
        private string siteCode = String.Empty;

        /// <summary>
        /// Set under syncObj by Dispose; Suspend, Resume and Initialize check it before touching
        /// components.
        /// </summary>
        private bool disposed = false;
        /// <summary>
        /// Written once in Initialize; when true, Init creates no schedulers and Suspend/Resume
        /// leave schedulers alone.
        /// </summary>
        private bool isSlaveMode = false;
        /// <summary>
        /// Local site table, guarded by syncObjConfiguration; null means not loaded yet, which
        /// makes any lookup try to load it.
        /// </summary>
        private DataTable tableSitesConfiguration = null;
        /// <summary>
        /// Identifier of the single row with SiteType=0; it is reset to Guid.Empty at the start of
        /// every reload.
        /// </summary>
        private Guid siteID = Guid.Empty;

        /// <summary>
        /// Guards externalSitesConfigurations only; the local table uses the static
        /// syncObjConfiguration.
        /// </summary>
        private readonly object syncObjExternalSitesConfig = new object();
        /// <summary>
        /// Keyed by connection name; an entry is replaced on every successful reload and is not
        /// removed anywhere in this class.
        /// </summary>
        private Dictionary<string, DataTable> externalSitesConfigurations = new Dictionary<string, DataTable>();
        
        /// <summary>
        /// Providers consulted in registration order by GetService for names it does not handle
        /// itself; guarded by syncObj.
        /// </summary>
        private List<IServiceProvider> serviceProviders = new List<IServiceProvider>();

        // обычные
        private Timer timerUpdateTransportInfo = null;

        private DataExchangeSheduler sheduler = null;
        private AbsoluteTimeScheduler absoluteScheduler = null;
        private PacketsSheduler shedulerPackets = null;
        private Publicator publicator = null;
        private DataManager dataManager = null;
        private TaskManager taskManager = null;
        private AdmissionManager admissionManager = null;
        private ExchangeManager exchangeManager = null;
        private DataExchangeLogger dataExchangeLogger = null;
        private TransformationManager transformationManager = null;
        private ClientTransportCreator clientTransportCreator = null;
        private ServerTransportCreator serverTransportCreator = null;
        /// <summary>
        /// Like the other manager fields, assigned in Init from the type's Current instance and
        /// null before Init runs.
        /// </summary>
        private IPacketsManager packetsManager = null;
        /// <summary>
        /// Wrapper around externalServiceProvider built by PrepareExternalService; all database and
        /// log calls in this class go through it.
        /// </summary>
        private IExternalService externalService = null;
        /// <summary>
        /// Raw provider obtained from the host or base root; GetService("IExternalService") hands
        /// it out so other versions can wrap it too.
        /// </summary>
        private IServiceProvider externalServiceProvider = null;

        // обычные версионированные
        private volatile object isSilentMode = null;
        /// <summary>
        /// Lazily cached version strings; null means not computed yet.
        /// </summary>
        private volatile string rootVersion = null;
        private volatile string currnetVersion = null;

        #endregion [Fields]

        #region [Static Fields]

        /// <summary>
        /// Shared by all instances in the application domain: once any instance has started
        /// Initialize, later calls on any instance do nothing.
        /// </summary>
        static bool bInit = false;
        /// <summary>
        /// Static lock that also guards per-instance state (disposed, serviceProviders, the
        /// component references in Suspend/Resume), so all instances serialize on it.
        /// </summary>
        static readonly object syncObj = new object();
        /// <summary>
        /// Static lock for the local site table and siteID; it is never held while the database is
        /// queried.
        /// </summary>
        static readonly object syncObjConfiguration = new object();

        #endregion [Static Fields]

        #region [Private Methods]
        
        /// <summary>
        /// Loads the sites table through the named connection and stores it in the per-connection
        /// cache; an empty name does nothing and a null result keeps any earlier entry.
        /// </summary>
        private void InitSitesConfigurationInfo(string connectionName)
        {
            if (!String.IsNullOrEmpty(connectionName))
            {
                DataTable table = ExternalService.GetSqlDataTable(strSitesConfigTableName, null, connectionName) as DataTable;
                if(table != null)
                {
                    lock (syncObjExternalSitesConfig)
                        externalSitesConfigurations[connectionName] = table;
                }
            }
        }

        /// <summary>
        /// Loads the local site table when force is set or nothing is cached yet; errors, including
        /// a missing local site, are logged and not rethrown.
        /// </summary>
        private void InitSitesConfigurationInfo(bool force)
        {
            try
            {
                // The condition is read under the lock but the query runs outside it, and the lock
                // is taken again to store the result.
                bool checkNeeded = false;

                lock (syncObjConfiguration)
                {
                    // force иммет более высокий приоритет
                    checkNeeded = force || tableSitesConfiguration == null;
                }

                if (checkNeeded)
                {
                    // сохраняем во временной переменной таблицу, т.к. GetSqlDataTable может требовать syncObjConfiguration
                    DataTable table = ExternalService.GetSqlDataTable(strSitesConfigTableName, null, null) as DataTable;
                    if (table != null)
                    {
                        lock (syncObjConfiguration)
                        {
                            // Rechecked because another thread may have loaded the table while
                            // this one queried; without force, the first stored table wins.
                            if (force || tableSitesConfiguration == null)
                            {
                                siteID = Guid.Empty;

                                // The table is stored before the local row is checked, so if the
                                // check throws the table stays cached while siteID remains
                                // Guid.Empty.
                                tableSitesConfiguration = table;

                                // Exactly one row of type 0 must exist; zero rows or two such rows
                                // leave siteID empty and end in the logged exception.
                                DataRow[] rows = tableSitesConfiguration.Select("SiteType=0");
                                if (rows != null && rows.Length == 1)
                                {
                                    siteID = (Guid)rows[0][strSiteIdentifierColumnName];
                                }
                                else
                                {
                                    throw new Exception("Local site information undefined!");
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                string message = "Cannot load local site configuration!";
                DataExchangeLogger.LogError(this, message);
                DataExchangeLogger.LogException(this, ex);
            }
        }

        /// <summary>
        /// Reads one column of the site row with the given identifier; with no connection name it
        /// uses the local table, otherwise the cache for that connection.
        /// </summary>
        private object GetSiteInformation(Guid guid, string column, string connectionName)
        {
            object result = null;
            if (String.IsNullOrEmpty(connectionName))
            {
                // Local path: the first pass uses the cache, and a null result forces one reload
                // and a second pass. For example, with a site added in the database after loading,
                // the first pass logs "Unknown site", the reload picks the row up, and the second
                // pass returns its value.
                bool forceUpdate = false;
                do
                {
                    InitSitesConfigurationInfo(forceUpdate);

                    try
                    {
                        lock (syncObjConfiguration)
                        {
                            if (tableSitesConfiguration != null)
                            {
                                // Builds a filter such as SiteIdentifier='<guid>'; a Guid formats
                                // without braces, so the filter matches the stored identifier
                                // text.
                                DataRow[] rows = tableSitesConfiguration.Select(String.Format("{0}='{1}'",
                                    strSiteIdentifierColumnName,
                                    guid));

                                if (rows != null && rows.Length == 1)
                                {
                                    // A DBNull cell is non-null here, so it does not trigger the
                                    // forced reload and is returned to the caller as is.
                                    result = rows[0][column];
                                }
                                else
                                {
                                    throw new Exception(string.Format("Unknown site - [{0}]!", guid));
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        DataExchangeLogger.LogError(this, "Cannot find site configuration!");
                        DataExchangeLogger.LogException(this, ex);
                    }

                    // Stops after the forced pass whatever it found, so at most two passes run and
                    // an unknown site yields null.
                    if (forceUpdate)
                        break;

                    if (result == null)
                        forceUpdate = true;
                }
                while (forceUpdate);
            }
            else
            {
                // Connection path: loads the table only when the connection has no cache entry,
                // with no forced retry; a missing column, missing row or duplicate rows all give
                // null.
                bool initNeeded = false;
                lock (syncObjExternalSitesConfig)
                {
                    initNeeded = !externalSitesConfigurations.ContainsKey(connectionName);
                }

                if (initNeeded)
                    InitSitesConfigurationInfo(connectionName);

                lock (syncObjExternalSitesConfig)
                {
                    if (externalSitesConfigurations.ContainsKey(connectionName) &&
                        externalSitesConfigurations[connectionName].Columns.Contains(strSiteIdentifierColumnName) &&
                        externalSitesConfigurations[connectionName].Columns.Contains(column))
                    {
                        DataRow[] rows = externalSitesConfigurations[connectionName].Select(String.Format("{0}='{1}'",
                            strSiteIdentifierColumnName,
                            guid));

                        if (rows != null && rows.Length == 1)
                        {
                            result = rows[0][column];
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Shortcut for the local site table.
        /// </summary>
        private object GetSiteInformation(Guid guid, string column)
        {
            return GetSiteInformation(guid, column, null);
        }

        /// <summary>
        /// Finds the identifier of the local site whose column equals the value, using the same
        /// two-pass reload as GetSiteInformation; Guid.Empty means not found.
        /// </summary>
        private Guid GetSiteIdentity(string column, object value)
        {
            Guid result = Guid.Empty;

            bool forceUpdate = false;
            do
            {
                InitSitesConfigurationInfo(forceUpdate);

                try
                {
                    lock (syncObjConfiguration)
                    {
                        if (tableSitesConfiguration != null)
                        {
                            // Strings are quoted and other values are written bare, so
                            // GetSiteIdentity("ID", 5) filters on ID=5 and a code "A1" on
                            // SiteCode='A1'.
                            DataRow[] rows = tableSitesConfiguration.Select(String.Format((value is String ? "{0}='{1}'" : "{0}={1}"), column, value));
                            if (rows != null && rows.Length == 1)
                            {
                                result = (Guid)rows[0][strSiteIdentifierColumnName];
                            }
                            else
                            {
                                throw new Exception(string.Format("Unable to find site identifier - [{0}] = [{1}]!", column, value));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    DataExchangeLogger.LogError(this, "Cannot find site configuration!");
                    DataExchangeLogger.LogException(this, ex);
                }

                if (forceUpdate)
                    break;

                // Only an empty result triggers the forced second pass; a found row ends the loop
                // after one pass.
                if (result == Guid.Empty)
                    forceUpdate = true;
            }
            while (forceUpdate);

            return result;
        }
        
        /// <summary>
        /// Registers or unregisters a remote site through the update procedure, then forces a local
        /// reload so later lookups see the change; errors are logged, not thrown.
        /// </summary>
        private void UpdateSiteInformation(bool register, Guid guid, string siteCode)
        {
            try
            {
                bool updateNeeded = false;
                lock (syncObjConfiguration)
                {
                    // The local site itself and an empty identifier are skipped, so neither can be
                    // registered or unregistered here.
                    updateNeeded = guid != siteID && guid != Guid.Empty;
                }

                if (updateNeeded)
                {
                    ExternalService.ExecuteSqlProcedure(strSitesUpdateProcedureName, null, false,
                        new SqlParameter("Register", Convert.ToInt32(register)),
                        new SqlParameter("Identifier", guid),
                        new SqlParameter("SiteCode", siteCode));
                    
                    UpdateSitesConfigurationInfo();
                }
            }
            catch(Exception ex)
            {
                string message = string.Format("Cannot update site configuration for site [{0}]!", guid);
                DataExchangeLogger.LogError(this, message);
                DataExchangeLogger.LogException(this, ex);
            }
        }

        #endregion [Private Methods]

        #region [Public Properties]

        public IDataManager DataManager
        {
            get
            {
                return this.dataManager;
            }
        }

        public ITaskManager TaskManager
        {
            get
            {
                return this.taskManager;
            }
        }

        public IExchangeManager ExchangeManager
        {
            get
            {
                return this.exchangeManager;
            }
        }

        public ITransformationManager TransformationManager
        {
            get
            {
                return transformationManager;
            }
        }

        /// <summary>
        /// Null until Init creates the logger; every error path in this class except those in
        /// Initialize and SiteCode logs through it.
        /// </summary>
        public IDataExchangeLogger DataExchangeLogger
        {
            get
            {
                return this.dataExchangeLogger;
            }
        }

        public IAdmissionManager AdmissionManager
        {
            get
            {
                return this.admissionManager;
            }
        }

        public IExternalService ExternalService
        {
            get
            {
                return this.externalService;
            }
        }

        public IClientTransportCreator ClientTransportCreator
        {
            get
            {
                return this.clientTransportCreator;
            }
        }

        public IServerTransportCreator ServerTransportCreator
        {
            get
            {
                return this.serverTransportCreator;
            }
        }

        public IPacketsManager PacketsManager
        {
            get
            {
                return packetsManager;
            }
        }

        /// <summary>
        /// Loads the local table if nothing is cached yet; returns Guid.Empty while the table or
        /// its local row cannot be read.
        /// </summary>
        public Guid SiteID
        {
            get
            {
                Guid ret = Guid.Empty;

                InitSitesConfigurationInfo(false);

                lock (syncObjConfiguration)
                {
                    ret = siteID;
                }

                return ret;
            }
        }
        
        /// <summary>
        /// Returns -1 when the site is unknown or its ID is DBNull; the cast expects the ID column
        /// to hold an int.
        /// </summary>
        public int GetSiteID(Guid guid)
        {
            object obj = GetSiteInformation(guid, "ID");
            return (obj != null && obj != DBNull.Value) ? (int)obj : -1;
        }

        /// <summary>
        /// Same lookup through a named connection; a miss is logged and also gives -1.
        /// </summary>
        public int GetSiteID(Guid guid, string connectionName)
        {
            object obj = GetSiteInformation(guid, "ID", connectionName);
            if (obj == null || obj == DBNull.Value)
            {
                DataExchangeLogger.LogError(this, string.Format("Site [{0}] is not registred for connection [{1}].", guid, connectionName));
                obj = -1;
            }

            return (int)obj;
        }

        /// <summary>
        /// Trims the stored code, so a padded value such as "A1  " comes back as "A1"; unknown
        /// sites give null.
        /// </summary>
        public string GetSiteCode(Guid guid)
        {
            object obj = GetSiteInformation(guid, "SiteCode");
            return (obj != null && obj != DBNull.Value) ? Convert.ToString(obj).Trim() : null;
        }

        public Guid GetSiteIdentifierByID(int id)
        {
            return GetSiteIdentity("ID", id);
        }

        public Guid GetSiteIdentifierByCode(string code)
        {
            return GetSiteIdentity("SiteCode", code);
        }

        /// <summary>
        /// Forces a reload of the local table only; per-connection caches are refreshed by
        /// RegisterSiteForConnection.
        /// </summary>
        public void UpdateSitesConfigurationInfo()
        {
            InitSitesConfigurationInfo(true);
        }

        /// <summary>
        /// Relies on Init having created the publicator.
        /// </summary>
        public void RefreshSitesList()
        {
            publicator.LoadPublications();
        }

        public void RegisterSite(Guid guid, string siteCode)
        {
            UpdateSiteInformation(true, guid, siteCode);
        }

        public void UnregisterSite(Guid guid)
        {
            // Passes a null site code, which only the register case uses.
            UpdateSiteInformation(false, guid, null);
        }

        /// <summary>
        /// Makes sure a row for the site exists in the named database, then reloads that
        /// connection's cache.
        /// </summary>
        public void RegisterSiteForConnection(Guid guid, string connectionName)
        {
            bool checkNeeded = false;
            lock (syncObjExternalSitesConfig)
            {
                // The insert is attempted whenever the connection has no cache yet or its cached
                // table has no row for the site.
                checkNeeded = !externalSitesConfigurations.ContainsKey(connectionName) ||
                              (externalSitesConfigurations[connectionName].Select(
                                  string.Format("{0}='{1}'", strSiteIdentifierColumnName, guid)).Length <= 0);
            }

            if (checkNeeded)
            {
                try
                {
                    using (SqlConnection conn = ExternalService.GetSqlConnectionByName(connectionName))
                    {
                        // The WHERE NOT EXISTS clause keeps the insert from creating a duplicate
                        // row even when the cache is out of date.
                        SqlCommand cmd = new SqlCommand(string.Format("INSERT INTO {0} ({1}) SELECT @SiteIdentifier " +
                                                        "WHERE NOT EXISTS (SELECT 1 FROM {0} WHERE {1} = @SiteIdentifier)",
                                                        strSitesConfigTableName, strSiteIdentifierColumnName), conn);
                        cmd.Parameters.Add(new SqlParameter(strSiteIdentifierColumnName, guid));
                        cmd.ExecuteNonQuery();
                    }
                }
                catch(Exception ex)
                {
                    DataExchangeLogger.LogError(this, string.Format("Could not register site configuration for site [{0}] using connection [{1}].",
                        guid, connectionName));
                    DataExchangeLogger.LogException(this, ex);
                }
            }

            // Runs even if the insert failed, so the cache reflects whatever the database now
            // holds.
            InitSitesConfigurationInfo(connectionName);
        }

        public Publicator Publicator
        {
            get
            {
                return publicator;
            }
        }

        /// <summary>
        /// Stops exchange in every registered version, then in this one; a version root is reached
        /// through its GetService, which calls its own SuspendDataExchange.
        /// </summary>
        public void SuspendDataExchange()
        {
            string versionName = string.Empty;
            try
            {
                // A silent (non-root) version does not forward, so the forwarding does not bounce
                // between versions; the first failing version ends the loop, and its name is in
                // the log message.
                if (!IsSilentMode)
                {
                    string[] versions = EntryPoint.Root.VersionManager.RegisteredVersions;
                    for (int i = 0; i < versions.Length; i++)
                    {
                        versionName = versions[i];
                        IVersionRoot versionRoot = EntryPoint.Root.VersionManager.GetVersionRoot(versions[i]);
                        if (versionRoot != null)
                            ((IServiceProvider)versionRoot).GetService("IDataExchangeService.SuspendDataExchange", null);
                    }
                }
            }
            catch (Exception ex)
            { 
                DataExchangeLogger.LogError(this, string.Format("Exception during suspending data exchange for subversion {0}!", versionName));
                DataExchangeLogger.LogException(this, ex);
            }

            // Local shutdown order: schedulers stop first (skipped in slave mode), then
            // publication is withdrawn, then client exchange is disabled; each step is skipped
            // after Dispose.
            lock (syncObj)
            {
                if (!IsSlaveMode)
                {
                    if (sheduler != null && !disposed)
                        sheduler.StopShedule();

                    if (absoluteScheduler != null && !disposed)
                        absoluteScheduler.StopShedule();

                    if (shedulerPackets != null && !disposed)
                        shedulerPackets.StopShedule();
                }

                if (publicator != null && !disposed)
                    publicator.SetPublished(false);

                if (exchangeManager != null && !disposed)
                    exchangeManager.IsClientDataExchangeEnabled = false;
            }
        }

        /// <summary>
        /// Mirror of SuspendDataExchange: forwards to the registered versions, then restarts local
        /// parts in reverse order.
        /// </summary>
        public void ResumeDataExchange()
        {
            string versionName = string.Empty;
            try
            {
                if (!IsSilentMode)
                {
                    string[] versions = EntryPoint.Root.VersionManager.RegisteredVersions;
                    for (int i = 0; i < versions.Length; i++)
                    {
                        versionName = versions[i];
                        IVersionRoot versionRoot = EntryPoint.Root.VersionManager.GetVersionRoot(versions[i]);
                        if (versionRoot != null)
                            ((IServiceProvider)versionRoot).GetService("IDataExchangeService.ResumeDataExchange", null);
                    }
                }
            }
            catch (Exception ex)
            {
                DataExchangeLogger.LogError(this, string.Format("Exception during resuming data exchange for subversion {0}!", versionName));
                DataExchangeLogger.LogException(this, ex);
            }

            // Publication comes back first, then the packet, absolute and main schedulers start
            // (not in slave mode), and client exchange is enabled last.
            lock (syncObj)
            {
                if (publicator != null && !disposed)
                    publicator.SetPublished(true);

                if (!IsSlaveMode)
                {
                    if (shedulerPackets != null && !disposed)
                        shedulerPackets.StartShedule();

                    if (absoluteScheduler != null && !disposed)
                        absoluteScheduler.StartShedule();

                    if (sheduler != null && !disposed)
                        sheduler.StartShedule();
                }

                if (exchangeManager != null && !disposed)
                    exchangeManager.IsClientDataExchangeEnabled = true;
            }
        }

        /// <summary>
        /// Converts the data to text by type and saves it with the task code through a stored
        /// procedure; returns true only on a positive result, and logs and returns false on any
        /// error.
        /// </summary>
        public bool StoreCustomDataForTask(string taskCode, object data, int dataType)
        {
            bool result = false;
            try
            {
                if (data == null)
                    throw new Exception("Data has not been defined.");

                string dataText = data.ToString();
                // Object data is XML-serialized using its runtime type; Xml, Binary and Text use
                // ToString; any other value of dataType throws and so returns false.
                switch ((DataExchangeTaskDataType)dataType)
                {
                    case DataExchangeTaskDataType.Object:
                        XmlSerializer xmlSerializer = new XmlSerializer(data.GetType());
                        StringWriter sw = new StringWriter();
                        xmlSerializer.Serialize(sw, data);
                        dataText = sw.ToString();
                        break;
                    case DataExchangeTaskDataType.Xml:
                    case DataExchangeTaskDataType.Binary:
                    case DataExchangeTaskDataType.Text:
                        dataText = data.ToString();
                        break;
                    default:
                        throw new Exception("Unknown type of task data to be stored.");
                }

                // prepare parameters for procedure
                SqlParameter paramTaskCode = new SqlParameter("@taskCode", SqlDbType.NVarChar);
                paramTaskCode.Direction = ParameterDirection.Input;
                paramTaskCode.Value = taskCode;

                SqlParameter paramDataType = new SqlParameter("@dataType", SqlDbType.SmallInt);
                paramDataType.Direction = ParameterDirection.Input;
                paramDataType.Value = dataType;

                // The text is sent as SQL Text whatever dataType says; dataType itself travels as
                // a small integer.
                SqlParameter paramData = new SqlParameter("@dataObj", SqlDbType.Text);
                paramData.Direction = ParameterDirection.Input;
                paramData.Value = dataText;

                ArrayList parameters = new ArrayList();
                parameters.Add(paramTaskCode);
                parameters.Add(paramDataType);
                parameters.Add(paramData);

                // call procedure
                object resultObj = ExternalService.ExecuteSqlProcedure(strSaveCustomDataProcedureName,
                    null, false, (SqlParameter[])parameters.ToArray(typeof(SqlParameter)));

                DataSet resultDataSet = resultObj as DataSet;
                int resultValue = 0;
                // Success needs a DataSet whose first table's first cell parses as a positive
                // integer: "1" gives true, while "0", an empty set or non-numeric text give false.
                if (resultDataSet != null &&
                    resultDataSet.Tables.Count > 0 &&
                    resultDataSet.Tables[0].Rows.Count > 0 &&
                    Int32.TryParse(resultDataSet.Tables[0].Rows[0][0].ToString(), out resultValue) &&
                    resultValue > 0)
                {
                    result = true;
                }
            }
            catch (Exception ex)
            {
                DataExchangeLogger.LogError(this, string.Format("Exception during storing custom data for task {0}!", taskCode), taskCode);
                DataExchangeLogger.LogException(this, ex);
            }
            return result;
        }

        /// <summary>
        /// Starts the service once per application domain; a second call, a call on another
        /// instance or a call after Dispose does nothing.
        /// </summary>
        public void Initialize(object externalService)
        {
            try
            {
                // initialize
                bool init = false;
                lock (syncObj)
                {
                    if (!bInit && !disposed)
                    {
                        // bInit is set before the work runs and stays set if it fails, so a failed
                        // start is not retried.
                        bInit = true;
                        init = true;
                    }
                }

                if (init)
                {
                    // Must come first: every later step logs or queries through ExternalService.
                    this.externalService = PrepareExternalService(externalService);

                    // The version converter, root and manager are registered on EntryPoint.Root in
                    // this order; the manager is initialized with the root just created.
                    VersionConverter versionConverter = VersionConverter.Current;
                    EntryPoint.Root.InitVersionConverterRoot(versionConverter);
                    versionConverter.Initialize(null);

                    VersionRoot versionRoot = VersionRoot.Current;
                    EntryPoint.Root.InitVersionRoot(versionRoot);
                    versionRoot.Initialize(this);

                    VersionManager versionManager = VersionManager.Current;
                    EntryPoint.Root.InitVersionManager(versionManager);
                    versionManager.Initialize(versionRoot);

                    ExternalService.WriteToLog(ExternalLogType.Info, this, "Starting initialization of DataExchangeService!");

                    // define if running in slave mode
                    isSlaveMode = SettingsParser.GetAppSetting<int>(strDECommonSectionName, 1) == 4;

                    // Any value other than 1 skips the install procedures.
                    int autoUpgrade = SettingsParser.GetAppSetting<int>(strDEAutoUpgradeSectionName, 1);
                    if (autoUpgrade == 1)
                    {
                        // With CosInstalled, the HOS procedure runs and then the one that installs
                        // the client on HOS; otherwise only the BOS procedure runs.
                        if (ExternalService.CosInstalled)
                        {
                            ExternalService.ExecuteSqlProcedure(strInstallHosProcedureName, null, false);
                            ExternalService.ExecuteSqlProcedure(strInstallClientOnHosProcedureName, null, false);
                        }
                        else
                        {
                            ExternalService.ExecuteSqlProcedure(strInstallBosProcedureName, null, false);
                        }
                    }

                    // Reading SiteCode here loads it from the application setting on first use.
                    ExternalService.ExecuteSqlProcedure(strSitesInitProcedureName, null, false,
                        new SqlParameter("SiteCode", SiteCode));

                    // Init(false) updates the task list and creates the schedulers (unless in
                    // slave mode) that ResumeDataExchange then starts.
                    Init(false);
                    ResumeDataExchange();
                }
            }
            catch (Exception ex)
            {
                ExternalService.WriteToLog(ExternalLogType.Error, this, "Exception during initialization DataExchangeService!");
                ExternalService.WriteToLog(ExternalLogType.Exception, this, ex);
            }
        }

        /// <summary>
        /// Sets up this assembly as a version beside an existing root; returns null, doing nothing,
        /// when the base already uses this version root.
        /// </summary>
        public IRoot PrepareVersion(IRoot baseRoot)
        {
            IRoot result = null;
            IVersionRoot oldVersionRoot = baseRoot.VersionRoot;
            IVersionRoot currentVersionRoot = VersionRoot.Current;
            if (oldVersionRoot != currentVersionRoot)
            {
                result = EntryPoint.Root;
                // The external service is taken from the base root's own provider, so this version
                // talks to the same host service.
                this.externalService = PrepareExternalService(baseRoot);

                result.InitVersionRoot(currentVersionRoot);
                if (currentVersionRoot is VersionRoot)
                    ((VersionRoot)currentVersionRoot).Initialize(this);

                // The base's version manager is shared, while the converter is initialized with
                // the base's converter.
                result.InitVersionManager(baseRoot.VersionManager);

                VersionConverter versionConverter = VersionConverter.Current;
                result.InitVersionConverterRoot(versionConverter);
                versionConverter.Initialize(baseRoot.VersionConverterRoot);

                // Silent init skips the task list update and creates no schedulers, so Resume here
                // only publishes and enables client exchange.
                Init(true);
                ResumeDataExchange();
            }
            return result;
        }

        /// <summary>
        /// Accepts either a root, whose version root is asked for its "IExternalService" provider,
        /// or a provider passed in directly; the result is remembered for GetService.
        /// </summary>
        private IExternalService PrepareExternalService(object externalServiceInfo)
        {
            if (externalServiceInfo is IRoot)
                externalServiceProvider = ((IRoot)externalServiceInfo).VersionRoot.ServiceProvider.GetService("IExternalService", null) as IServiceProvider;
            else
                externalServiceProvider = externalServiceInfo as IServiceProvider;

            return new ExternalServiceWrapper(externalServiceProvider, this);
        }

        /// <summary>
        /// Builds the runtime components; the logger exists before the managers and the timer, and
        /// the publications are loaded before the site table is reloaded.
        /// </summary>
        private void Init(bool silent)
        {
            // configuration transport
            clientTransportCreator = new ClientTransportCreator();
            serverTransportCreator = new ServerTransportCreator();

            // configuration log system
            dataExchangeLogger = new DataExchangeLogger();
            // Each log entry goes to the three listeners added here, in this order.
            dataExchangeLogger.AddListener(new DBLogListener());
            dataExchangeLogger.AddListener(new FilePackageGenerator());
            dataExchangeLogger.AddListener(new MailLogListener());

            // initialize managers
            transformationManager = DataExchange.Transformation.TransformationManager.Current;
            admissionManager = DataExchange.Admissions.AdmissionManager.Current;
            packetsManager = DataExchange.Transport.PacketsManager.Current;
            dataManager = DataExchange.Data.DataManager.Current;
            dataManager.LoadDataProviders();
            taskManager = DataExchange.Tasks.TaskManager.Current;
            // Silent (non-root) versions do not update the task list.
            if (!silent)
                taskManager.UpdateTaskList();
            exchangeManager = DataExchange.Exchange.ExchangeManager.Current;

            // start timer for update transport information on periodically base
            timerUpdateTransportInfo = new Timer(delegate(object state)
            {
                if (timerUpdateTransportInfo != null)
                {
                    timerUpdateTransportInfo.Dispose();
                    timerUpdateTransportInfo = null;
                }

                try
                {
                    exchangeManager.UpdateTransportInformation(true);
                }
                catch (Exception ex)
                {
                    DataExchangeLogger.LogException(this, ex);
                }
            }, null, 600000, 600000);

            // initialize publication
            publicator = new Publicator();
            publicator.LoadPublications();

            // update site configuration
            UpdateSitesConfigurationInfo();

            // Only a non-silent, non-slave instance gets schedulers; elsewhere the scheduler
            // fields stay null and Suspend/Resume skip them.
            if (!silent && !IsSlaveMode)
            {
                // get actual sheduler
                sheduler = DataExchangeSheduler.GetInstance();

                // get PacketsSheduler
                shedulerPackets = PacketsSheduler.GetInstance();
            }
        }
        #region [Store Local Site ID]

        /// <summary>
        /// Html код подразделения, где установлен сервер / клиент передачи данных
        /// </summary>
        private string SiteCode
        {
            get
            {
                // Whitespace counts as not loaded; a failed or missing setting is logged through
                // the host log and retried on the next read.
                if (this.siteCode.Trim().Length <= 0)
                {
                    try
                    {
                        object siteCodeObj = this.ExternalService.GetAppSetting(strDELocalSiteIdSectionName);
                        if (siteCodeObj != null)
                            this.siteCode = siteCodeObj.ToString();
                    }
                    catch (Exception ex)
                    {
                        string errMsg = "Cannot load local site code!";
                        this.ExternalService.WriteToLog(ExternalLogType.Error, this, errMsg);
                        this.ExternalService.WriteToLog(ExternalLogType.Exception, this, ex);
                    }
                }

                return this.siteCode;
            }
        }

        #endregion [Store Local Site ID]

        /// <summary>
        /// Adds a provider for GetService lookups; objects that are not providers and repeated
        /// registrations are ignored, and earlier providers are asked first.
        /// </summary>
        public void RegisterServiceProvider(object provider)
        {
            IServiceProvider providerObj = provider as IServiceProvider;
            if (providerObj != null)
            {
                lock (syncObj)
                {
                    if (!serviceProviders.Contains(providerObj))
                        serviceProviders.Add(providerObj);
                }
            }
        }

        /// <summary>
        /// Removes the provider if present; unknown objects are ignored.
        /// </summary>
        public void UnregisterServiceProvider(object provider)
        {
            IServiceProvider providerObj = provider as IServiceProvider;
            if (providerObj != null)
            {
                lock (syncObj)
                {
                    if (serviceProviders.Contains(providerObj))
                        serviceProviders.Remove(providerObj);
                }
            }
        }

        /// <summary>
        /// Handles three names itself: Suspend and Resume run the matching method and return null,
        /// and "IExternalService" returns the raw host provider; type and arguments are ignored for
        /// these.
        /// </summary>
        public object GetService(string name, string type, params object[] arguments)
        {
            object result = null;

            switch (name)
            {
                case "IDataExchangeService.SuspendDataExchange":
                    this.SuspendDataExchange();
                    break;
                case "IDataExchangeService.ResumeDataExchange":
                    this.ResumeDataExchange();
                    break;
                case "IExternalService":
                    lock (syncObj)
                    {
                        result = externalServiceProvider;
                    }
                    break;
                default:
                    // Other names go to the registered providers, queried on a snapshot outside
                    // the lock so that a provider can call back into this object; the first
                    // non-null answer wins, and null means none answered.
                    IServiceProvider[] providers = null;
                    lock (syncObj)
                    {
                        providers = serviceProviders.ToArray();
                    }
                    if (providers != null)
                    {
                        foreach (IServiceProvider provider in providers)
                        {
                            result = provider.GetService(name, type, arguments);
                            if (result != null)
                                break;
                        }
                    }
                    break;
            }
            return result;
        }

        /// <summary>
        /// True when the current version root is not the one registered under the empty name, i.e.
        /// this is a non-root version; the answer is computed once and cached.
        /// </summary>
        public bool IsSilentMode
        {
            get
            {
                if (this.isSilentMode == null)
                    this.isSilentMode = EntryPoint.Root.VersionRoot != EntryPoint.Root.VersionManager.GetVersionRoot(string.Empty);
                return this.isSilentMode == null ? false : (bool)this.isSilentMode;
            }
        }

        public bool IsSlaveMode
        {
            get
            {
                return this.isSlaveMode;
            }
        }

        /// <summary>
        /// Version of the root registered under the empty name, read once and cached.
        /// </summary>
        public string RootVersion
        {
            get
            {
                if (this.rootVersion == null)
                    this.rootVersion = EntryPoint.Root.VersionManager.GetVersionRoot(string.Empty).VersionProvider.Version;
                return this.rootVersion;
            }
        }

        /// <summary>
        /// Version of the current version root, read once and cached.
        /// </summary>
        public string CurrentVersion
        {
            get
            {
                if (this.currnetVersion == null)
                    this.currnetVersion = EntryPoint.Root.VersionRoot.VersionProvider.Version;
                return this.currnetVersion;
            }
        }

        /// <summary>
        /// In a non-root version with a converter, asks it to rewrite the script from the root
        /// version to the current one; a string result replaces the script, a non-empty string
        /// array gives its first element, and anything else keeps the original.
        /// </summary>
        public string PrepareSqlScript(string sql, string connectionName)
        {
            string result = sql;
            if (this.IsSilentMode && EntryPoint.Root.VersionConverterRoot != null)
            {
                string[] transformParams = new string[] { sql, connectionName };
                object transformedValue = EntryPoint.Root.VersionConverterRoot.PrepareVersionSpecificData(this.RootVersion, this.CurrentVersion, "MSSQLScriptDataType", transformParams);
                if (transformedValue is string)
                    result = (string)transformedValue;
                else if (transformedValue is string[] && ((string[])transformedValue).Length > 0)
                    result = ((string[])transformedValue)[0];
            }
            return result;
        }

        /// <summary>
        /// Marks the instance disposed, then releases the timer, schedulers, publication (withdrawn
        /// before disposal) and exchange manager; bInit is not reset, so Initialize will not run
        /// again in this application domain.
        /// </summary>
        public void Dispose()
        {
            lock (syncObj)
            {
                disposed = true;
            }

            if (timerUpdateTransportInfo != null)
            {
                timerUpdateTransportInfo.Dispose();
                timerUpdateTransportInfo = null;
            }

            if (sheduler != null)
            {
                sheduler.Dispose();
                sheduler = null;
            }

            if (absoluteScheduler != null)
            {
                absoluteScheduler.Dispose();
                absoluteScheduler = null;
            }

            if (shedulerPackets != null)
            {
                shedulerPackets.Dispose();
                shedulerPackets = null;
            }

            if (publicator != null)
            {
                publicator.SetPublished(false);
                publicator.Dispose();
                publicator = null;
            }

            if (exchangeManager != null)
            {
                exchangeManager.Dispose();
                exchangeManager = null;
            }
        }
        #endregion [Public Properties]
    }
}
