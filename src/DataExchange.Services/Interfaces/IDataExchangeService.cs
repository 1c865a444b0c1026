namespace DataExchange.Interfaces
{
    using System;

    /// <summary>
    /// Data exchange service
    /// </summary>
    public interface IDataExchangeService
    {
        /// <summary>
        /// Gets the functions of the host
        /// </summary>
        IExternalService ExternalService { get; }

        /// <summary>
        /// Gets the logger
        /// </summary>
        IDataExchangeLogger DataExchangeLogger { get; }

        /// <summary>
        /// Gets the exchange manager
        /// </summary>
        IExchangeManager ExchangeManager { get; }

        /// <summary>
        /// Gets the creator of the server transports
        /// </summary>
        IServerTransportCreator ServerTransportCreator { get; }

        /// <summary>
        /// Gets the identifier of the local site
        /// </summary>
        Guid SiteID { get; }

        /// <summary>
        /// Gets the code of the site
        /// </summary>
        string GetSiteCode(Guid guid);

        /// <summary>
        /// Prepares the SQL script for the version of the service
        /// </summary>
        string PrepareSqlScript(string sql, string connectionName);
    }
}
