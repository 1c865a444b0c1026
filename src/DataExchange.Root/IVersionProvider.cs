namespace DataExchange.Root
{
    /// <summary>
    /// Version information
    /// </summary>
    public interface IVersionProvider
    {
        /// <summary>
        /// Gets the version
        /// </summary>
        string Version { get; }
    }
}
