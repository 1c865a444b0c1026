namespace DataExchange.Logger
{
    using System.Data;
    using System.Data.SqlClient;
    using DataExchange.Interfaces;
    using DataExchange.Types;

    /// <summary>
    /// Writes the log entries into table DELog through the host
    /// </summary>
    public class DBLogListener : DataExchangeServiceProvider, ILogListener
    {
        /// <summary>
        /// Procedure, that writes the entry
        /// </summary>
        private const string strWriteLogProcedureName = "sp_DEWriteLog";

        /// <summary>
        /// Writes the log entry into table DELog
        /// </summary>
        /// <param name="type">Type of the entry</param>
        /// <param name="sender">Sender of the entry</param>
        /// <param name="message">Message</param>
        /// <param name="code">Code of the entry or null</param>
        public void WriteEntry(ExternalLogType type, object sender, string message, string code)
        {
            SqlParameter paramCode = new SqlParameter("Code", SqlDbType.NVarChar);
            paramCode.Value = code == null ? (object)System.DBNull.Value : code;
            this.DataExchangeService.ExternalService.ExecuteSqlProcedure(strWriteLogProcedureName, null, false,
                new SqlParameter("LogType", (int)type),
                new SqlParameter("Sender", sender == null ? string.Empty : sender.GetType().FullName),
                new SqlParameter("Message", message),
                paramCode);
        }
    }
}
