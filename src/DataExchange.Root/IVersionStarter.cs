namespace DataExchange.Root
{
    /// <summary>
    /// Starts a version of the service
    /// </summary>
    public interface IVersionStarter
    {
        /// <summary>
        /// Initializes the root version with the host's service provider
        /// </summary>
        /// <param name="externalService">Service provider of the host</param>
        void Initialize(object externalService);

        /// <summary>
        /// Prepares a sub-version beside the root version
        /// </summary>
        /// <param name="baseRoot">Root of the root version</param>
        /// <returns>Root of the prepared version or null</returns>
        IRoot PrepareVersion(IRoot baseRoot);
    }
}
