namespace DataExchange.Root
{
    /// <summary>
    /// Root of one loaded version
    /// </summary>
    public interface IVersionRoot
    {
        /// <summary>
        /// Gets the service provider of the version
        /// </summary>
        IServiceProvider ServiceProvider { get; }

        /// <summary>
        /// Gets the version information
        /// </summary>
        IVersionProvider VersionProvider { get; }
    }
}
