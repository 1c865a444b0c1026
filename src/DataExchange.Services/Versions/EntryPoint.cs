namespace DataExchange.Versions
{
    using DataExchange.Root;

    /// <summary>
    /// Entry point of this loaded version
    /// </summary>
    public class EntryPoint : IRoot
    {
        /// <summary>
        /// Entry point of this copy of the assembly
        /// </summary>
        private static readonly EntryPoint root = new EntryPoint();

        /// <summary>
        /// Root of the version
        /// </summary>
        private IVersionRoot versionRoot = null;
        /// <summary>
        /// Manager of the versions
        /// </summary>
        private IVersionManager versionManager = null;
        /// <summary>
        /// Converter of the version specific data
        /// </summary>
        private IVersionConverterRoot versionConverterRoot = null;

        /// <summary>
        /// Gets the entry point of this copy of the assembly
        /// </summary>
        public static IRoot Root
        {
            get { return root; }
        }

        #region IRoot Members
        /// <summary>
        /// Gets the root of the version
        /// </summary>
        public IVersionRoot VersionRoot
        {
            get { return this.versionRoot; }
        }

        /// <summary>
        /// Gets the manager of the versions
        /// </summary>
        public IVersionManager VersionManager
        {
            get { return this.versionManager; }
        }

        /// <summary>
        /// Gets the converter of the version specific data
        /// </summary>
        public IVersionConverterRoot VersionConverterRoot
        {
            get { return this.versionConverterRoot; }
        }

        /// <summary>
        /// Sets the root of the version
        /// </summary>
        /// <param name="versionRoot">Root of the version</param>
        public void InitVersionRoot(IVersionRoot versionRoot)
        {
            this.versionRoot = versionRoot;
        }

        /// <summary>
        /// Sets the manager of the versions
        /// </summary>
        /// <param name="versionManager">Manager of the versions</param>
        public void InitVersionManager(IVersionManager versionManager)
        {
            this.versionManager = versionManager;
        }

        /// <summary>
        /// Sets the converter of the version specific data
        /// </summary>
        /// <param name="versionConverterRoot">Converter of the data</param>
        public void InitVersionConverterRoot(IVersionConverterRoot versionConverterRoot)
        {
            this.versionConverterRoot = versionConverterRoot;
        }
        #endregion
    }
}
