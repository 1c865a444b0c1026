// Stand-in for the host program DataExpert: answers the "IExternalService.<member>" calls of the service
// from its settings and connection strings, runs SQL through System.Data.SqlClient, prints its log,
// and gives out channels as new Guids with a printed line.
namespace DataExchange.Host
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using DataExchange.Interfaces;
    using IServiceProvider = DataExchange.Root.IServiceProvider;

    /// <summary>
    /// Host of the data exchange service
    /// </summary>
    public class DataExpertHost : IServiceProvider
    {
        /// <summary>
        /// Name of the connection, when the service gives none
        /// </summary>
        private const string strDefaultConnectionName = "DataExchange";

        /// <summary>
        /// Application settings
        /// </summary>
        private IDictionary<string, string> appSettings;
        /// <summary>
        /// Connection strings by name
        /// </summary>
        private IDictionary<string, string> connectionStrings;
        /// <summary>
        /// Registered channels: description by identifier
        /// </summary>
        private Dictionary<Guid, string> channels = new Dictionary<Guid, string>();
        /// <summary>
        /// Safe mode
        /// </summary>
        private bool safeMode = false;
        /// <summary>
        /// Sync obj
        /// </summary>
        private readonly object syncObj = new object();

        /// <summary>
        /// Creates the host
        /// </summary>
        /// <param name="appSettings">Application settings</param>
        /// <param name="connectionStrings">Connection strings by name</param>
        public DataExpertHost(IDictionary<string, string> appSettings, IDictionary<string, string> connectionStrings)
        {
            // The dictionaries are kept, not copied, so later changes the caller makes to them are
            // seen by every call.
            this.appSettings = appSettings;
            this.connectionStrings = connectionStrings;
        }

        /// <summary>
        /// Gets the registered channels: description ("server name protocol:port", "client name protocol") by identifier
        /// </summary>
        public Dictionary<Guid, string> Channels
        {
            get
            {
                lock (syncObj)
                {
                    // Returns a copy taken under the lock, so callers can enumerate it while
                    // channels are registered or removed on other threads.
                    return new Dictionary<Guid, string>(this.channels);
                }
            }
        }

        /// <summary>
        /// Answers the call of the service
        /// </summary>
        /// <param name="name">"IExternalService.member"</param>
        /// <param name="type">Type of the service</param>
        /// <param name="arguments">Arguments of the member</param>
        /// <returns>Result of the member</returns>
        public object GetService(string name, string type, params object[] arguments)
        {
            object result = null;
            // Every call is printed with its arguments; a null argument prints as empty text.
            Console.WriteLine("host: {0}({1})", name, String.Join(", ", Array.ConvertAll(arguments, delegate(object argument) { return Convert.ToString(argument); })));
            switch (name)
            {
                case "IExternalService.get_CosInstalled":
                    // A missing setting, or any value other than "true" in any letter case, gives
                    // false.
                    result = String.Equals(GetAppSetting("CosInstalled"), "true", StringComparison.OrdinalIgnoreCase);
                    break;
                case "IExternalService.ExecuteSqlProcedure":
                    // Arguments follow IExternalService.ExecuteSqlProcedure, so the SqlParameter
                    // array is the fourth one, at index 3.
                    result = ExecuteSqlProcedure((string)arguments[0], (string)arguments[1], (SqlParameter[])arguments[3]);
                    break;
                case "IExternalService.GetAppSetting":
                    result = GetAppSetting((string)arguments[0]);
                    break;
                case "IExternalService.GetSqlConnectionStringByName":
                    result = GetConnectionString((string)arguments[0]);
                    break;
                case "IExternalService.GetSqlDataTable":
                    result = GetSqlDataTable((string)arguments[0], (string)arguments[1], (string)arguments[2]);
                    break;
                case "IExternalService.GetSqlScalarValue":
                    result = GetSqlScalarValue((string)arguments[0], (string)arguments[1]);
                    break;
                case "IExternalService.ParseString":
                    // Expands %NAME% environment variables; unknown names stay as written.
                    result = Environment.ExpandEnvironmentVariables((string)arguments[0]);
                    break;
                case "IExternalService.set_SafeMode":
                    this.safeMode = (bool)arguments[0];
                    break;
                case "IExternalService.get_SafeMode":
                    result = this.safeMode;
                    break;
                case "IExternalService.WriteToLog":
                    // The boxed ExternalLogType is unboxed to its underlying int and cast back;
                    // the sender at index 1 is not printed.
                    Console.WriteLine("log {0}: {1}", (ExternalLogType)(int)arguments[0], arguments[2]);
                    break;
                case "IExternalService.IsConfigurationListEnabled":
                    result = IsConfigurationListEnabled((string)arguments[0], (string[])arguments[1]);
                    break;
                case "IExternalService.RegisterClientChannel":
                    // Description example: "client Name tcp".
                    result = RegisterChannel(String.Format("client {0} {1}", arguments[0], arguments[1]));
                    break;
                case "IExternalService.RegisterServerChannel":
                    // Description example: "server Name tcp:8080".
                    result = RegisterChannel(String.Format("server {0} {1}:{2}", arguments[0], arguments[1], arguments[2]));
                    break;
                case "IExternalService.UnRegisterClientChannel":
                // Client and server channels share one dictionary, so either member removes any
                // registered identifier.
                case "IExternalService.UnRegisterServerChannel":
                    result = UnRegisterChannel((Guid)arguments[0]);
                    break;
                case "IExternalService.ExportData":
                    // Echoes the data back unchanged.
                    result = arguments[0];
                    break;
            }
            // An unknown member name gives null.
            return result;
        }

        /// <summary>
        /// Gets the application setting or null
        /// </summary>
        private string GetAppSetting(string name)
        {
            string result = null;
            this.appSettings.TryGetValue(name, out result);
            return result;
        }

        /// <summary>
        /// Gets the connection string by its name, the default one for an empty name
        /// </summary>
        private string GetConnectionString(string connectionName)
        {
            string result = null;
            // A null or empty name falls back to "DataExchange"; an unknown name gives null.
            this.connectionStrings.TryGetValue(String.IsNullOrEmpty(connectionName) ? strDefaultConnectionName : connectionName, out result);
            return result;
        }

        /// <summary>
        /// Executes the stored procedure
        /// </summary>
        /// <returns>Its result sets</returns>
        private DataSet ExecuteSqlProcedure(string procedureName, string connectionName, SqlParameter[] parameters)
        {
            DataSet result = new DataSet();
            using (SqlConnection connection = new SqlConnection(GetConnectionString(connectionName)))
            using (SqlCommand command = new SqlCommand(procedureName, connection))
            {
                command.CommandType = CommandType.StoredProcedure;
                if (parameters != null)
                {
                    command.Parameters.AddRange(parameters);
                }
                // Fill opens and closes the connection itself.
                new SqlDataAdapter(command).Fill(result);
                // A SqlParameter can belong to only one parameter collection; clearing releases
                // them so the caller's array can be passed to another command.
                command.Parameters.Clear();
            }
            return result;
        }

        /// <summary>
        /// Fills the table by the SQL
        /// </summary>
        private DataTable GetSqlDataTable(string tableName, string sql, string connectionName)
        {
            DataTable result = new DataTable(tableName);
            using (SqlConnection connection = new SqlConnection(GetConnectionString(connectionName)))
            {
                // The result table keeps the given table name.
                new SqlDataAdapter(new SqlCommand(sql, connection)).Fill(result);
            }
            return result;
        }

        /// <summary>
        /// Gets the first value of the SQL
        /// </summary>
        private object GetSqlScalarValue(string sql, string connectionName)
        {
            using (SqlConnection connection = new SqlConnection(GetConnectionString(connectionName)))
            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                // Unlike Fill, ExecuteScalar needs an opened connection; it gives the first column
                // of the first row, or null when there is no row.
                connection.Open();
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Determines whether the list (';' or ',' separated) is empty or has a configuration of the given ones,
        /// or of setting Configurations when none are given
        /// </summary>
        private bool IsConfigurationListEnabled(string configListStr, string[] configurations)
        {
            char[] separators = { ';', ',' };
            // Given configurations are compared as they are; only entries read from the setting
            // are trimmed.
            string[] enabled = configurations != null ? configurations : (GetAppSetting("Configurations") ?? string.Empty).Split(separators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            string[] wanted = (configListStr ?? string.Empty).Split(separators, StringSplitOptions.RemoveEmptyEntries);
            // A null or empty list is enabled. Otherwise one match is enough: list "A; B" with
            // setting "B,C" gives true through "B". Matching is exact and case sensitive.
            bool result = wanted.Length == 0;
            foreach (string configuration in wanted)
            {
                result |= Array.IndexOf(enabled, configuration.Trim()) >= 0;
            }
            return result;
        }

        /// <summary>
        /// Registers the channel
        /// </summary>
        /// <param name="description">What the channel is</param>
        /// <returns>Its new identifier</returns>
        private Guid RegisterChannel(string description)
        {
            // A new Guid, so Add does not meet a duplicate key in practice.
            Guid result = Guid.NewGuid();
            lock (syncObj)
            {
                this.channels.Add(result, description);
            }
            // Printed after the lock is released.
            Console.WriteLine("host: registered {0} as {1}", description, result);
            return result;
        }

        /// <summary>
        /// Unregisters the channel
        /// </summary>
        /// <returns>false, when no such channel is registered</returns>
        private bool UnRegisterChannel(Guid identifier)
        {
            string description;
            bool result;
            lock (syncObj)
            {
                result = this.channels.Remove(identifier, out description);
            }
            // Only a channel that was actually removed is printed.
            if (result)
            {
                Console.WriteLine("host: unregistered {0} ({1})", description, identifier);
            }
            return result;
        }
    }
}
