// Stand-in for the host program DataExpert: starts the data exchange service with the settings
// of DataExchange.Host.json (or of the file given as the argument), waits for Enter, then stops it.
namespace DataExchange.Host
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text.Json;
    using DataExchange.Root;
    using DataExchange.Services;

    /// <summary>
    /// Starts the service as DataExpert does
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Entry point
        /// </summary>
        /// <param name="args">Path of the config file</param>
        public static void Main(string[] args)
        {
            string path = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "DataExchange.Host.json");
            Dictionary<string, Dictionary<string, string>> config =
                JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(path));
            DataExpertHost host = new DataExpertHost(config["AppSettings"], config["ConnectionStrings"]);

            DataExchangeService service = new DataExchangeService();
            ((IVersionStarter)service).Initialize(host);
            Console.WriteLine("DataExchangeService started, local site {0}. Press Enter to stop.", service.SiteID);
            Console.ReadLine();
            service.Dispose();
            Console.WriteLine("DataExchangeService stopped.");
        }
    }
}
