namespace DataExchange.Interfaces
{
    using System;

    /// <summary>
    /// Logger of the service
    /// </summary>
    public interface IDataExchangeLogger
    {
        /// <summary>
        /// Logs the error
        /// </summary>
        void LogError(object sender, string message);

        /// <summary>
        /// Logs the error with its code, the message formatted with the arguments
        /// </summary>
        void LogError(object sender, string message, string code, params object[] arguments);

        /// <summary>
        /// Logs the exception
        /// </summary>
        void LogException(object sender, Exception exception);
    }
}
