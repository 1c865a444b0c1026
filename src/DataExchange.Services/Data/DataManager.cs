namespace DataExchange.Data
{
    using System.Data;
    using DataExchange.Interfaces;
    using DataExchange.Types;

    /// <summary>
    /// Manager of the data providers
    /// </summary>
    public class DataManager : DataExchangeServiceProvider, IDataManager
    {
        /// <summary>
        /// Manager of this copy of the assembly
        /// </summary>
        private static readonly DataManager current = new DataManager();

        /// <summary>
        /// Loaded table DEDataProvider
        /// </summary>
        private DataTable dataProviders = null;

        /// <summary>
        /// Gets the manager of this copy of the assembly
        /// </summary>
        public static DataManager Current
        {
            get { return current; }
        }

        /// <summary>
        /// Loads table DEDataProvider
        /// </summary>
        public void LoadDataProviders()
        {
            DataTable table = this.DataExchangeService.ExternalService.GetSqlDataTable("DEDataProvider", null, null) as DataTable;
            if (table != null)
            {
                this.dataProviders = table;
            }
        }
    }
}
