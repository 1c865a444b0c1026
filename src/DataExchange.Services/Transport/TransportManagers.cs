namespace DataExchange.Transport
{
    using DataExchange.Interfaces;

    /// <summary>
    /// Creator of the client transports
    /// </summary>
    public class ClientTransportCreator : IClientTransportCreator
    {
    }

    /// <summary>
    /// Manager of the packets
    /// </summary>
    public class PacketsManager : IPacketsManager
    {
        /// <summary>
        /// Manager of this copy of the assembly
        /// </summary>
        private static readonly PacketsManager current = new PacketsManager();

        /// <summary>
        /// Gets the manager of this copy of the assembly
        /// </summary>
        public static PacketsManager Current
        {
            get { return current; }
        }
    }
}
