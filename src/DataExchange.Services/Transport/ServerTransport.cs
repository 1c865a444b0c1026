namespace DataExchange.Transport
{
    using System;
    using System.Collections.Generic;
    using DataExchange.Interfaces;
    using DataExchange.Types;

    /// <summary>
    /// Server transport of a publication: a server channel of the host
    /// </summary>
    public class ServerTransport : DataExchangeServiceProvider, IServerTransport
    {
        /// <summary>
        /// Reader of the registration info
        /// </summary>
        private TransportRegistrator registrator;
        /// <summary>
        /// Registration code
        /// </summary>
        private string registrationCode;
        /// <summary>
        /// Registration info
        /// </summary>
        private IDictionary<string, string> registrationInfo;
        /// <summary>
        /// Identifier of the registered channel, empty while not listening
        /// </summary>
        private Guid channel = Guid.Empty;
        /// <summary>
        /// Sync obj
        /// </summary>
        private readonly object syncObj = new object();

        /// <summary>
        /// Creates the transport
        /// </summary>
        /// <param name="registrator">Reader of the registration info</param>
        /// <param name="registrationCode">Registration code</param>
        /// <param name="registrationInfo">Registration info</param>
        public ServerTransport(TransportRegistrator registrator, string registrationCode, IDictionary<string, string> registrationInfo)
        {
            this.registrator = registrator;
            this.registrationCode = registrationCode;
            this.registrationInfo = registrationInfo;
        }

        /// <summary>
        /// Gets the port of the registration info, 0 when missing
        /// </summary>
        private int Port
        {
            get
            {
                int result = 0;
                string port;
                if (this.registrationInfo != null && this.registrationInfo.TryGetValue("Port", out port))
                {
                    Int32.TryParse(port, out result);
                }
                return result;
            }
        }

        #region IServerTransport Members
        /// <summary>
        /// Gets the registration code
        /// </summary>
        public string RegistrationCode
        {
            get { return this.registrationCode; }
        }

        /// <summary>
        /// Gets a value indicating whether the info is found, with a protocol and a port
        /// </summary>
        public bool IsRegistrationValid
        {
            get
            {
                string protocol;
                return this.registrationInfo != null && this.registrationInfo.TryGetValue("Protocol", out protocol) &&
                    !String.IsNullOrEmpty(protocol) && this.Port > 0;
            }
        }

        /// <summary>
        /// Re-reads the registration info through the registrator
        /// </summary>
        public void RefreshRegistrationInfo()
        {
            IDictionary<string, string> info = this.registrator.GetRegistrationInfo(this.registrationCode);
            lock (syncObj)
            {
                this.registrationInfo = info;
            }
        }

        /// <summary>
        /// Asks the host for the server channel
        /// </summary>
        public void StartListening()
        {
            lock (syncObj)
            {
                if (this.channel == Guid.Empty && this.IsRegistrationValid)
                {
                    string name = String.Format("DataExchange{0}", this.registrationCode);
                    this.channel = this.DataExchangeService.ExternalService.RegisterServerChannel(name, this.registrationInfo["Protocol"], this.Port);
                }
            }
        }

        /// <summary>
        /// Gives the server channel back to the host
        /// </summary>
        public void StopListening()
        {
            lock (syncObj)
            {
                if (this.channel != Guid.Empty)
                {
                    this.DataExchangeService.ExternalService.UnRegisterServerChannel(this.channel);
                    this.channel = Guid.Empty;
                }
            }
        }
        #endregion

        #region IDisposable Members
        /// <summary>
        /// Stops listening
        /// </summary>
        public void Dispose()
        {
            StopListening();
        }
        #endregion
    }

    /// <summary>
    /// Creator of the server transports
    /// </summary>
    public class ServerTransportCreator : IServerTransportCreator
    {
        /// <summary>
        /// Creates the server transport
        /// </summary>
        /// <param name="registrator">Reader of the registration info</param>
        /// <param name="registrationCode">Registration code</param>
        /// <param name="registrationInfo">Registration info</param>
        /// <returns>New transport</returns>
        public IServerTransport CreateTransport(TransportRegistrator registrator, string registrationCode, IDictionary<string, string> registrationInfo)
        {
            return new ServerTransport(registrator, registrationCode, registrationInfo);
        }
    }
}
