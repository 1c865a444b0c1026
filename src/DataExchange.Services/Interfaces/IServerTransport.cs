namespace DataExchange.Interfaces
{
    using System;
    using System.Collections.Generic;
    using DataExchange.Transport;

    /// <summary>
    /// Server transport of a publication
    /// </summary>
    public interface IServerTransport : IDisposable
    {
        /// <summary>
        /// Gets the registration code
        /// </summary>
        string RegistrationCode { get; }

        /// <summary>
        /// Gets a value indicating whether the registration info is valid
        /// </summary>
        bool IsRegistrationValid { get; }

        /// <summary>
        /// Reloads the registration info
        /// </summary>
        void RefreshRegistrationInfo();

        /// <summary>
        /// Starts listening
        /// </summary>
        void StartListening();

        /// <summary>
        /// Stops listening
        /// </summary>
        void StopListening();
    }

    /// <summary>
    /// Creator of the server transports
    /// </summary>
    public interface IServerTransportCreator
    {
        /// <summary>
        /// Creates the server transport
        /// </summary>
        IServerTransport CreateTransport(TransportRegistrator registrator, string registrationCode, IDictionary<string, string> registrationInfo);
    }

    /// <summary>
    /// Manager of the exchange
    /// </summary>
    public interface IExchangeManager
    {
        /// <summary>
        /// Attaches the server transport
        /// </summary>
        void AttachServerTransport(IServerTransport transport);

        /// <summary>
        /// Detaches the server transport
        /// </summary>
        void DetachServerTransport(IServerTransport transport);
    }
}
