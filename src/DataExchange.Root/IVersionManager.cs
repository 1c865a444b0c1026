namespace DataExchange.Root
{
    /// <summary>
    /// Manager of the loaded versions
    /// </summary>
    public interface IVersionManager
    {
        /// <summary>
        /// Gets the registered sub-versions
        /// </summary>
        string[] RegisteredVersions { get; }

        /// <summary>
        /// Gets the root of the version
        /// </summary>
        /// <param name="version">Version, empty for the root version</param>
        /// <returns>Root of the version or null</returns>
        IVersionRoot GetVersionRoot(string version);
    }
}
