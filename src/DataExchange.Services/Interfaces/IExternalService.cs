namespace DataExchange.Interfaces
{
    using System;
    using System.Data.SqlClient;

    /// <summary>
    /// Type of the entry at the host's log
    /// </summary>
    public enum ExternalLogType
    {
        /// <summary>
        /// Information
        /// </summary>
        Info,
        /// <summary>
        /// Error
        /// </summary>
        Error,
        /// <summary>
        /// Exception
        /// </summary>
        Exception
    }

    /// <summary>
    /// Functions of the host (DataExpert)
    /// </summary>
    public interface IExternalService
    {
        /// <summary>
        /// Gets true, if the host contains loaded cos server
        /// </summary>
        bool CosInstalled { get; }

        /// <summary>
        /// Executes the stored procedure
        /// </summary>
        object ExecuteSqlProcedure(string procedureName, string connectionName, bool useTransaction, params SqlParameter[] param);

        /// <summary>
        /// Gets the application setting
        /// </summary>
        string GetAppSetting(string name);

        /// <summary>
        /// Gets the opened SQL connection by the name at the host
        /// </summary>
        SqlConnection GetSqlConnectionByName(string connectionName);

        /// <summary>
        /// Gets the SQL data table
        /// </summary>
        object GetSqlDataTable(string tableName, string sql, string connectionName);

        /// <summary>
        /// Gets the value of SQL scalar
        /// </summary>
        object GetSqlScalarValue(string sql, string connectionName);

        /// <summary>
        /// Parses the text by the host
        /// </summary>
        string ParseString(string text);

        /// <summary>
        /// Gets or sets a value indicating whether mode [safe mode]
        /// </summary>
        bool SafeMode { get; set; }

        /// <summary>
        /// Writes to the host's log
        /// </summary>
        void WriteToLog(ExternalLogType type, object sender, object data);

        /// <summary>
        /// Determines whether the configuration list is enabled at the host
        /// </summary>
        bool IsConfigurationListEnabled(string configListStr, string[] configurations);

        /// <summary>
        /// Registers the client channel
        /// </summary>
        Guid RegisterClientChannel(string name, string protocol);

        /// <summary>
        /// Unregisters the client channel
        /// </summary>
        bool UnRegisterClientChannel(Guid identifier);

        /// <summary>
        /// Registers the server channel
        /// </summary>
        Guid RegisterServerChannel(string name, string protocol, int port);

        /// <summary>
        /// Unregisters the server channel
        /// </summary>
        bool UnRegisterServerChannel(Guid identifier);

        /// <summary>
        /// Exports data
        /// </summary>
        object ExportData(object data);
    }
}
