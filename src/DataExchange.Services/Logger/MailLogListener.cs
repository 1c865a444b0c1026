namespace DataExchange.Logger
{
    using System;
    using System.Net.Mail;
    using DataExchange.Interfaces;
    using DataExchange.Types;

    /// <summary>
    /// Mails the log entries to setting DEMailTo through SMTP server DEMailServer (host:port)
    /// </summary>
    public class MailLogListener : DataExchangeServiceProvider, ILogListener
    {
        /// <summary>
        /// Mails the log entry, nothing while DEMailTo is unset
        /// </summary>
        /// <param name="type">Type of the entry</param>
        /// <param name="sender">Sender of the entry</param>
        /// <param name="message">Message</param>
        /// <param name="code">Code of the entry or null</param>
        public void WriteEntry(ExternalLogType type, object sender, string message, string code)
        {
            string mailTo = SettingsParser.GetAppSetting<string>("DEMailTo", string.Empty);
            if (mailTo.Trim().Length > 0)
            {
                string[] server = SettingsParser.GetAppSetting<string>("DEMailServer", "localhost").Split(':');
                using (SmtpClient client = new SmtpClient(server[0], server.Length > 1 ? Int32.Parse(server[1]) : 25))
                {
                    string subject = String.Format("DataExchange {0} {1}", type, code);
                    client.Send(mailTo, mailTo, subject, message);
                }
            }
        }
    }
}
