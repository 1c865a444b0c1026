namespace DataExchange.Services
{
    using System;
    using System.Data.SqlClient;
    using System.Data;
    using DataExchange.Root;
    using RootServiceProvider = DataExchange.Root.IServiceProvider;

    using DataExchange.Interfaces;

    /// <summary>
    /// Class, that wraps real service functions
    /// </summary>
    public class ExternalServiceWrapper : IExternalService
    {
        /// <summary>
        /// Link to service provider
        /// </summary>
        private RootServiceProvider serviceProvider;
        /// <summary>
        /// dx service
        /// </summary>
        private IDataExchangeService dataExchangeService;

        /// <summary>
        /// Creates the wrapper
        /// </summary>
        /// <param name="serviceProvider">Provider of the real service functions</param>
        /// <param name="dataExchangeService">Data exchange service</param>
        public ExternalServiceWrapper(RootServiceProvider serviceProvider, IDataExchangeService dataExchangeService)
        {
            // Both fields are set first because the settings below are read through GetAppSetting,
            // which goes to serviceProvider. Without a provider those reads return null and the
            // defaults stay.
            this.serviceProvider = serviceProvider;
            this.dataExchangeService = dataExchangeService;

            #region configurate parameters
            // A missing or non-numeric value fails TryParse and leaves the field at its
            // initializer value: 5 fails, 600 seconds.
            string val = GetAppSetting("DEClearPoolsFailsLimit");
            int tmpInt;
            if (int.TryParse(val, out tmpInt))
            {
                // A negative limit turns pool clearing off; zero clears the pools after every
                // failed open.
                clearPoolsFailsLimit = tmpInt;
            }

            val = GetAppSetting("DESQLCommandTimeout");
            if (int.TryParse(val, out tmpInt))
            {
                // Seconds, as SqlCommand.CommandTimeout expects; zero waits without limit. It is
                // used only for the session setup command in GetSqlConnectionByName.
                sqlCommandTimeout = tmpInt;
            }
            #endregion configurate parameters
        }

        /// <summary>
        /// Create script, that should be executed at site
        /// </summary>
        /// <param name="sql">Really script</param>
        /// <param name="connectionName">Conenction name</param>
        /// <returns>Object to publish</returns>
        private string PrepareSqlScript(string sql, string connectionName)
        {
            // Without a data exchange service the script passes through unchanged.
            string result = sql;
            if (dataExchangeService != null)
            {
                result = dataExchangeService.PrepareSqlScript(sql, connectionName);
            }
            return result;
        }

        #region IExternalService members
        /// <summary>
        /// Should return true, if Dataexpert contains loaded cos server
        /// </summary>
        public bool CosInstalled
        {
            get
            {
                // False both when there is no provider and when it returns anything but a bool.
                bool result = false;
                if (serviceProvider != null)
                {
                    object tmpResult = serviceProvider.GetService("IExternalService.get_CosInstalled", null);
                    if (tmpResult is bool)
                    {
                        result = (bool)tmpResult;
                    }
                }
                return result;
            }
        }
        public object ExecuteSqlProcedure(string procedureName, string connectionName, bool useTransaction, params System.Data.SqlClient.SqlParameter[] param)
        {
            // Returns whatever the provider returns, or null when there is no provider.
            object result = null;
            if (serviceProvider != null)
            {
                result = serviceProvider.GetService("IExternalService.ExecuteSqlProcedure", null, procedureName, connectionName, useTransaction, param);
            }
            return result;
        }
        public string GetAppSetting(string name)
        {
            // Null when there is no provider or the result is not a string; the constructor relies
            // on null failing int.TryParse.
            string result = null;
            if (serviceProvider != null)
            {
                object tmpResult = serviceProvider.GetService("IExternalService.GetAppSetting", null, name);
                if (tmpResult is string)
                {
                    result = (string)tmpResult;
                }
            }
            return result;
        }

        /// <summary>
        /// Fails count for connection to SQL server
        /// </summary>
        private int connectionFailsCount = 0;
        /// <summary>
        /// Syncronize connection
        /// </summary>
        private object syncConnection = new object();

        /// <summary>
        /// Connection fails count, after which the connection pools are cleared
        /// </summary>
        private readonly Int32 clearPoolsFailsLimit = 5;
        /// <summary>
        /// SQL command execution timeout
        /// </summary>
        private readonly Int32 sqlCommandTimeout = 600;

        /// <summary>
        /// Transaction isolation levels, that may be set at the connection
        /// </summary>
        private static readonly string[] allowedIsolationLevels = { "READ UNCOMMITTED", "READ COMMITTED", "REPEATABLE READ", "SNAPSHOT", "SERIALIZABLE" };

        /// <summary>
        /// Gets the SQL connection by the name at DataExpert.
        /// </summary>
        /// <param name="connectionName">Name of the connection.</param>
        /// <returns>Opened connection or null</returns>
        public SqlConnection GetSqlConnectionByName(string connectionName)
        {
            // Stays null, with no log entry, when there is no provider or it does not return a
            // string connection string.
            SqlConnection result = null;
            string connectionString = string.Empty;
            try
            {
                // try to get connection string
                if (this.serviceProvider != null)
                {
                    object connecionStringResult = serviceProvider.GetService("IExternalService.GetSqlConnectionStringByName", null, connectionName);
                    if (connecionStringResult is string)
                    {
                        connectionString = (string)connecionStringResult;

                        // create   connection
                        try
                        {
                            result = new SqlConnection(connectionString);
                            // A failed open goes to the catch below, which counts it and rethrows
                            // into the outer catch.
                            result.Open();
                        }
                        catch
                        {
                            // The fail counter is shared by all callers of this instance, so it is
                            // incremented and reset under one lock.
                            lock (syncConnection)
                            {
                                if (clearPoolsFailsLimit >= 0)
                                {
                                    // increment fails
                                    if (++connectionFailsCount > clearPoolsFailsLimit)
                                    {
                                        // With a limit of 5, the sixth failed open since the last
                                        // clear lands here; successful opens never reset the
                                        // count. It is reset before clearing so the next window
                                        // starts at zero even if ClearAllPools throws.
                                        connectionFailsCount = 0;
                                        
                                        try
                                        {
                                            // try to drain fails
                                            SqlConnection.ClearAllPools();
                                        }
                                        catch (Exception ex)
                                        {
                                            // A failure to clear is only logged, so the open
                                            // exception is still what gets rethrown.
                                            Types.DataExchangeServiceProvider.GlobalDataExchangeService.DataExchangeLogger.LogException(this, ex);
                                        }
                                    }
                                }
                            }
                            // Rethrown to the outer catch, which logs it, disposes the unopened
                            // connection and returns null; callers see null, not the exception.
                            throw;
                        }
                        //end: create connection
                    }
                }

                // Fallback used when the setting is empty, whitespace or not in
                // allowedIsolationLevels.
                string transactionIsolationLevel = "READ COMMITTED";
                
                if (result != null)
                {
                    string level = Types.SettingsParser.GetAppSetting<string>("DETransactionIsolationLevel", transactionIsolationLevel);
                    // The level is formatted into SQL text, so only values from the allow-list
                    // pass. The match ignores case and surrounding spaces, and the setting text is
                    // then inserted as written.
                    if (string.IsNullOrEmpty(level.Trim()) || Array.IndexOf(allowedIsolationLevels, level.Trim().ToUpperInvariant()) < 0)
                    {
                        level = transactionIsolationLevel;
                    }
                    // These SET options apply to the session of this connection, so commands run
                    // on the returned connection inherit them.
                    SqlCommand cmd = new SqlCommand(String.Format("SET ANSI_WARNINGS OFF  SET NOCOUNT ON  SET TRANSACTION ISOLATION LEVEL {0}", level), result);
                    cmd.CommandTimeout = this.sqlCommandTimeout;
                    // If this batch fails, the outer catch closes and disposes the already open
                    // connection and null is returned.
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Types.DataExchangeServiceProvider.GlobalDataExchangeService.DataExchangeLogger.LogError(this, String.Format("Could not obtain database connection. Connection name=[{0}];", connectionName));
                Types.DataExchangeServiceProvider.GlobalDataExchangeService.DataExchangeLogger.LogException(this, ex);
                // result is still null here when the failure happened before a connection object
                // was created.
                if (result != null)
                {
                    if (result.State == ConnectionState.Open)
                    {
                        result.Close();
                    }
                    result.Dispose();
                    result = null;
                }
            }
            return result;
        }
        /// <summary>
        /// Gets the SQL data table.
        /// </summary>
        /// <param name="tableName">Name of the SQL table.</param>
        /// <param name="sql">The SQL.</param>
        /// <param name="connectionName">Name of the connection.</param>
        public object GetSqlDataTable(string tableName, string sql, string connectionName)
        {
            object result = null;
            if (serviceProvider != null)
            {
                if (string.IsNullOrEmpty(sql))
                {
                    // Default query when no SQL is given; tableName is inserted as text, and the
                    // query still goes through PrepareSqlScript below.
                    sql = string.Format("SELECT {0}.* FROM {0} (nolock)", tableName);
                }
                result = serviceProvider.GetService("IExternalService.GetSqlDataTable", null, tableName, PrepareSqlScript(sql, connectionName), connectionName);
            }
            return result;
        }
        /// <summary>
        /// Gets the value of SQL scalar.
        /// </summary>
        /// <param name="sql">The SQL.</param>
        /// <param name="connectionName">Name of the connection.</param>
        public object GetSqlScalarValue(string sql, string connectionName)
        {
            object result = null;
            if (serviceProvider != null)
            {
                // The script is prepared for connectionName before it is handed to the provider.
                result = serviceProvider.GetService("IExternalService.GetSqlScalarValue", null, PrepareSqlScript(sql, connectionName), connectionName);
            }
            return result;
        }
        public string ParseString(string text)
        {
            string result = null;
            if (serviceProvider != null)
            {
                object tmpResult = serviceProvider.GetService("IExternalService.ParseString", null, text);
                if (tmpResult is string)
                {
                    result = (string)tmpResult;
                }
            }
            return result;
        }
        /// <summary>
        /// Gets or sets a value indicating whether mode [safe mode].
        /// </summary>
        /// <value><c>true</c> if [safe mode]; otherwise, <c>false</c>.</value>
        public bool SafeMode
        {
            set
            {
                if (serviceProvider != null)
                {
                    // Without a provider the value is dropped, and the getter then returns false.
                    serviceProvider.GetService("IExternalService.set_SafeMode", null, value);
                }
            }
            get
            {
                bool result = false;
                if (serviceProvider != null)
                {
                    object tmpResult = serviceProvider.GetService("IExternalService.get_SafeMode", null);
                    if (tmpResult is bool)
                    {
                        result = (bool)tmpResult;
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Writers to log.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="sender">The sender.</param>
        /// <param name="data">The data.</param>
        public void WriteToLog(ExternalLogType type, object sender, object data)
        {
            if (serviceProvider != null)
            {
                // The enum goes to the provider as its int value.
                serviceProvider.GetService("IExternalService.WriteToLog", null, (int)type, sender, data);
            }
        }

        /// <summary>
        /// Determines whether enabled all configrations in parameter from appconfig.
        /// </summary>
        /// <param name="configListStr">The configuration list.</param>
        /// <param name="configurations">The comparing configurations.</param>
        /// <returns>
        /// 	<c>true</c> if lists intersect <see cref="IExternalService.IsConfigurationListEnabled"/>; otherwise, <c>false</c>.
        /// </returns>
        public bool IsConfigurationListEnabled(string configListStr, string[] configurations)
        {
            // Defaults to true: without a provider, or with a non-bool answer, every configuration
            // list counts as enabled, so FilterPublications keeps all rows.
            bool result = true;
            if (serviceProvider != null)
            {
                object tmpResult = serviceProvider.GetService("IExternalService.IsConfigurationListEnabled", null, configListStr, configurations);
                if (tmpResult is bool)
                {
                    result = (bool)tmpResult;
                }
            }
            return result;
        }

        /// <summary>
        /// Registers the client channel.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="protocol">The protocol.</param>
        public Guid RegisterClientChannel(string name, string protocol)
        {
            // Guid.Empty is returned when no provider is set or it does not return a Guid.
            Guid result = Guid.Empty;
            if (serviceProvider != null)
            {
                object tmpResult = this.serviceProvider.GetService("IExternalService.RegisterClientChannel", null, name, protocol);
                if (tmpResult is Guid)
                {
                    result = (Guid)tmpResult;
                }
            }
            return result;
        }
        /// <summary>
        /// Unregisters the client channel.
        /// </summary>
        /// <param name="identifier">The identifier.</param>
        public bool UnRegisterClientChannel(Guid identifier)
        {
            // Reports success when there is no provider or it returns no bool.
            bool result = true;
            if (serviceProvider != null)
            {
                object tmpResult = serviceProvider.GetService("IExternalService.UnRegisterClientChannel", null, identifier);
                if (tmpResult is bool)
                {
                    result = (bool)tmpResult;
                }
            }
            return result;
        }
        /// <summary>
        /// Registers the server channel.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="protocol">The protocol.</param>
        /// <param name="port">The port.</param>
        public Guid RegisterServerChannel(string name, string protocol, int port)
        {
            Guid result = Guid.Empty;
            if (serviceProvider != null)
            {
                object tmpResult = serviceProvider.GetService("IExternalService.RegisterServerChannel", null, name, protocol, port);
                if (tmpResult is Guid)
                {
                    result = (Guid)tmpResult;
                }
            }
            return result;
        }
        /// <summary>
        /// Unregisters the server channel.
        /// </summary>
        /// <param name="identifier">The identifier.</param>
        public bool UnRegisterServerChannel(Guid identifier)
        {
            // Reports success when there is no provider or it returns no bool.
            bool result = true;
            if (serviceProvider != null)
            {
                object tmpResult = serviceProvider.GetService("IExternalService.UnRegisterServerChannel", null, identifier);
                if (tmpResult is bool)
                {
                    result = (bool)tmpResult;
                }
            }
            return result;
        }

        /// <summary>
        /// Exports data
        /// </summary>
        /// <param name="data">ITransferObject to publish</param>
        /// <returns>Object to publish</returns>
        public object ExportData(object data)
        {
            object result = null;
            if (serviceProvider != null)
            {
                result = serviceProvider.GetService("IExternalService.ExportData", null, data);
            }
            return result;
        }
        #endregion IExternalService members
    }
}
