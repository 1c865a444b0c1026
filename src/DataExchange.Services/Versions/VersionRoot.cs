namespace DataExchange.Versions
{
    using DataExchange.Root;

    /// <summary>
    /// Root of this loaded version: its service and its version
    /// </summary>
    public class VersionRoot : IVersionRoot, IServiceProvider, IVersionProvider
    {
        /// <summary>
        /// Root of this copy of the assembly
        /// </summary>
        private static readonly VersionRoot current = new VersionRoot();

        /// <summary>
        /// Service of the version
        /// </summary>
        private IServiceProvider serviceProvider = null;

        /// <summary>
        /// Gets the root of this copy of the assembly
        /// </summary>
        public static VersionRoot Current
        {
            get { return current; }
        }

        /// <summary>
        /// Keeps the service of the version
        /// </summary>
        /// <param name="service">Service of the version</param>
        public void Initialize(IServiceProvider service)
        {
            this.serviceProvider = service;
        }

        #region IVersionRoot Members
        /// <summary>
        /// Gets the service of the version
        /// </summary>
        public IServiceProvider ServiceProvider
        {
            get { return this.serviceProvider; }
        }

        /// <summary>
        /// Gets the version information
        /// </summary>
        public IVersionProvider VersionProvider
        {
            get { return this; }
        }
        #endregion

        #region IServiceProvider Members
        /// <summary>
        /// Hands the call to the service of the version
        /// </summary>
        /// <param name="name">Name of the service</param>
        /// <param name="type">Type of the service</param>
        /// <param name="arguments">Arguments of the call</param>
        /// <returns>Result of the call or null</returns>
        public object GetService(string name, string type, params object[] arguments)
        {
            object result = null;
            IServiceProvider service = this.serviceProvider;
            if (service != null)
            {
                result = service.GetService(name, type, arguments);
            }
            return result;
        }
        #endregion

        #region IVersionProvider Members
        /// <summary>
        /// Gets the version of this assembly
        /// </summary>
        public string Version
        {
            get { return typeof(VersionRoot).Assembly.GetName().Version.ToString(); }
        }
        #endregion
    }
}
