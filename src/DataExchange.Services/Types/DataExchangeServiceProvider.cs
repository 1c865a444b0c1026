namespace DataExchange.Types
{
    using DataExchange.Interfaces;
    using DataExchange.Versions;

    /// <summary>
    /// Base of the classes, that use the service of this copy of the assembly
    /// </summary>
    public class DataExchangeServiceProvider
    {
        /// <summary>
        /// Gets the service of this copy of the assembly
        /// </summary>
        public static IDataExchangeService GlobalDataExchangeService
        {
            get { return VersionRoot.Current.ServiceProvider as IDataExchangeService; }
        }

        /// <summary>
        /// Gets the service of this copy of the assembly
        /// </summary>
        public IDataExchangeService DataExchangeService
        {
            get { return GlobalDataExchangeService; }
        }
    }
}
