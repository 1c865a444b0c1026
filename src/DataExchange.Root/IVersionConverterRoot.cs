namespace DataExchange.Root
{
    /// <summary>
    /// Converter of the version specific data
    /// </summary>
    public interface IVersionConverterRoot
    {
        /// <summary>
        /// Prepares the data of one version for another
        /// </summary>
        /// <param name="rootVersion">Root version</param>
        /// <param name="currentVersion">Current version</param>
        /// <param name="dataType">Type of the data</param>
        /// <param name="data">Data to prepare</param>
        /// <returns>Prepared data</returns>
        object PrepareVersionSpecificData(string rootVersion, string currentVersion, string dataType, object data);
    }
}
