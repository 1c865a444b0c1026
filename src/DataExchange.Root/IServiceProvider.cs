namespace DataExchange.Root
{
    /// <summary>
    /// Provider of named services, shared by the host and by every loaded version of the service
    /// </summary>
    public interface IServiceProvider
    {
        /// <summary>
        /// Gets the service or calls the function by its name
        /// </summary>
        /// <param name="name">Name of the service, as "Interface.Member"</param>
        /// <param name="type">Type of the service</param>
        /// <param name="arguments">Arguments of the call</param>
        /// <returns>Result of the call or null</returns>
        object GetService(string name, string type, params object[] arguments);
    }
}
