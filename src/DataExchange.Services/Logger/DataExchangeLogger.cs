namespace DataExchange.Logger
{
    using System;
    using System.Collections.Generic;
    using DataExchange.Interfaces;
    using DataExchange.Types;

    /// <summary>
    /// Listener of the log entries
    /// </summary>
    public interface ILogListener
    {
        /// <summary>
        /// Writes the log entry
        /// </summary>
        /// <param name="type">Type of the entry</param>
        /// <param name="sender">Sender of the entry</param>
        /// <param name="message">Message</param>
        /// <param name="code">Code of the entry or null</param>
        void WriteEntry(ExternalLogType type, object sender, string message, string code);
    }

    /// <summary>
    /// Logger of the service: hands each entry to every listener
    /// </summary>
    public class DataExchangeLogger : DataExchangeServiceProvider, IDataExchangeLogger
    {
        /// <summary>
        /// Listeners of the entries
        /// </summary>
        private List<ILogListener> listeners = new List<ILogListener>();
        /// <summary>
        /// Sync obj
        /// </summary>
        private readonly object syncObj = new object();

        /// <summary>
        /// Adds the listener of the entries
        /// </summary>
        /// <param name="listener">Listener to add</param>
        public void AddListener(ILogListener listener)
        {
            lock (syncObj)
            {
                listeners.Add(listener);
            }
        }

        /// <summary>
        /// Hands the entry to every listener; the failure of a listener goes to the host's log
        /// </summary>
        /// <param name="type">Type of the entry</param>
        /// <param name="sender">Sender of the entry</param>
        /// <param name="message">Message</param>
        /// <param name="code">Code of the entry or null</param>
        private void Write(ExternalLogType type, object sender, string message, string code)
        {
            ILogListener[] targets;
            lock (syncObj)
            {
                targets = listeners.ToArray();
            }
            foreach (ILogListener listener in targets)
            {
                try
                {
                    listener.WriteEntry(type, sender, message, code);
                }
                catch (Exception ex)
                {
                    this.DataExchangeService.ExternalService.WriteToLog(ExternalLogType.Exception, listener, ex);
                }
            }
        }

        #region IDataExchangeLogger Members
        /// <summary>
        /// Logs the error
        /// </summary>
        /// <param name="sender">Sender of the entry</param>
        /// <param name="message">Message</param>
        public void LogError(object sender, string message)
        {
            Write(ExternalLogType.Error, sender, message, null);
        }

        /// <summary>
        /// Logs the error with its code, the message formatted with the arguments
        /// </summary>
        /// <param name="sender">Sender of the entry</param>
        /// <param name="message">Message</param>
        /// <param name="code">Code of the entry</param>
        /// <param name="arguments">Arguments of the message</param>
        public void LogError(object sender, string message, string code, params object[] arguments)
        {
            if (arguments != null && arguments.Length > 0)
            {
                message = String.Format(message, arguments);
            }
            Write(ExternalLogType.Error, sender, message, code);
        }

        /// <summary>
        /// Logs the exception
        /// </summary>
        /// <param name="sender">Sender of the entry</param>
        /// <param name="exception">Exception</param>
        public void LogException(object sender, Exception exception)
        {
            Write(ExternalLogType.Exception, sender, exception.ToString(), null);
        }
        #endregion
    }
}
