namespace DataExchange.Root
{
    /// <summary>
    /// Entry point of a loaded version
    /// </summary>
    public interface IRoot
    {
        /// <summary>
        /// Gets the root of the version
        /// </summary>
        IVersionRoot VersionRoot { get; }

        /// <summary>
        /// Gets the manager of the loaded versions
        /// </summary>
        IVersionManager VersionManager { get; }

        /// <summary>
        /// Gets the converter of the version specific data
        /// </summary>
        IVersionConverterRoot VersionConverterRoot { get; }

        /// <summary>
        /// Sets the root of the version
        /// </summary>
        /// <param name="versionRoot">Root of the version</param>
        void InitVersionRoot(IVersionRoot versionRoot);

        /// <summary>
        /// Sets the manager of the loaded versions
        /// </summary>
        /// <param name="versionManager">Manager of the versions</param>
        void InitVersionManager(IVersionManager versionManager);

        /// <summary>
        /// Sets the converter of the version specific data
        /// </summary>
        /// <param name="versionConverterRoot">Converter of the data</param>
        void InitVersionConverterRoot(IVersionConverterRoot versionConverterRoot);
    }
}
