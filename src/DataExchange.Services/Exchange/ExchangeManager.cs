namespace DataExchange.Exchange
{
    using System;
    using System.Collections.Generic;
    using DataExchange.Interfaces;

    /// <summary>
    /// Manager of the exchange: keeps the attached server transports
    /// </summary>
    public class ExchangeManager : IExchangeManager, IDisposable
    {
        /// <summary>
        /// Manager of this copy of the assembly
        /// </summary>
        private static readonly ExchangeManager current = new ExchangeManager();

        /// <summary>
        /// Attached server transports
        /// </summary>
        private List<IServerTransport> serverTransports = new List<IServerTransport>();
        /// <summary>
        /// Flag, if the client data exchange is enabled
        /// </summary>
        private volatile bool isClientDataExchangeEnabled = false;
        /// <summary>
        /// Sync obj
        /// </summary>
        private readonly object syncObj = new object();

        /// <summary>
        /// Gets the manager of this copy of the assembly
        /// </summary>
        public static ExchangeManager Current
        {
            get { return current; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the client data exchange is enabled
        /// </summary>
        public bool IsClientDataExchangeEnabled
        {
            get { return this.isClientDataExchangeEnabled; }
            set { this.isClientDataExchangeEnabled = value; }
        }

        /// <summary>
        /// Refreshes the registration info of the attached transports
        /// </summary>
        /// <param name="forceUpdate">true to refresh every transport, false only the invalid ones</param>
        public void UpdateTransportInformation(bool forceUpdate)
        {
            IServerTransport[] transports;
            lock (syncObj)
            {
                transports = serverTransports.ToArray();
            }
            foreach (IServerTransport transport in transports)
            {
                if (forceUpdate || !transport.IsRegistrationValid)
                {
                    transport.RefreshRegistrationInfo();
                }
            }
        }

        #region IExchangeManager Members
        /// <summary>
        /// Attaches the server transport
        /// </summary>
        /// <param name="transport">Transport to attach</param>
        public void AttachServerTransport(IServerTransport transport)
        {
            lock (syncObj)
            {
                if (!serverTransports.Contains(transport))
                {
                    serverTransports.Add(transport);
                }
            }
        }

        /// <summary>
        /// Detaches the server transport
        /// </summary>
        /// <param name="transport">Transport to detach</param>
        public void DetachServerTransport(IServerTransport transport)
        {
            lock (syncObj)
            {
                serverTransports.Remove(transport);
            }
        }
        #endregion

        #region IDisposable Members
        /// <summary>
        /// Detaches the transports
        /// </summary>
        public void Dispose()
        {
            lock (syncObj)
            {
                serverTransports.Clear();
            }
        }
        #endregion
    }
}
