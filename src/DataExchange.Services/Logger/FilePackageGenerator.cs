namespace DataExchange.Logger
{
    using System;
    using System.IO;
    using DataExchange.Interfaces;
    using DataExchange.Types;

    /// <summary>
    /// Writes the log entries as lines of DataExchange.log in folder setting DELogPath
    /// </summary>
    public class FilePackageGenerator : DataExchangeServiceProvider, ILogListener
    {
        /// <summary>
        /// Name of the log file
        /// </summary>
        private const string strLogFileName = "DataExchange.log";
        /// <summary>
        /// Sync obj, for all the generators of the process
        /// </summary>
        private static readonly object syncObj = new object();

        /// <summary>
        /// Writes the log entry as a line of the log file
        /// </summary>
        /// <param name="type">Type of the entry</param>
        /// <param name="sender">Sender of the entry</param>
        /// <param name="message">Message</param>
        /// <param name="code">Code of the entry or null</param>
        public void WriteEntry(ExternalLogType type, object sender, string message, string code)
        {
            string folder = SettingsParser.GetAppSetting<string>("DELogPath", string.Empty);
            string line = String.Format("{0:yyyy-MM-dd HH:mm:ss}\t{1}\t{2}\t{3}\t{4}{5}", DateTime.Now, type,
                sender == null ? string.Empty : sender.GetType().FullName, code, message, Environment.NewLine);
            lock (syncObj)
            {
                File.AppendAllText(Path.Combine(folder, strLogFileName), line);
            }
        }
    }
}
