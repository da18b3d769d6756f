/*
 * Base for WCF client agents: builds a custom binding of binary message encoding over HTTP or
 * HTTPS and can send calls to a "Compress" sub-address of the service. Compression is honoured
 * only on Windows; on other platforms the setter forces it off and logs that. Subclasses supply
 * the contract type I, and the endpoint details come from BaseWcfAgent.
 */
#region Using Directives

using System;
using OpenSplash.ServiceStack;
using Hyena;
using Agatha.Common;
using OpenSplash.Logging;
using System.ServiceModel.Channels;

#endregion

namespace OpenSplash.Network.Wcf
{
    /// <summary>
    ///   Wcf communication agent.
    /// </summary>
    public abstract class CompressableWcfAgent<I> : BaseWcfAgent<I>
    {
        private bool useCompression;

        protected bool UseCompression
        {
            get
            {
                return this.useCompression;
            }
            private set
            {
                // This check applies to every assignment, including the constructor's, so on other
                // platforms UseCompression is always false.
                if (PlatformDetection.IsWindows)
                {
                    this.useCompression = value;
                }
                else
                {
                    logger.Info("Ignoring request to use compression due to platform restrictions");
                    this.useCompression = false;
                }
            }
        }

        #region Constructors

        protected CompressableWcfAgent(string baseUrl, bool useCompression)
            : base(baseUrl)
        {
            // Set through the property so the platform check applies.
            this.UseCompression = useCompression;
        }

        #endregion

        protected override Uri CreateServiceAddress()
        {
            Uri serviceAddress = base.CreateServiceAddress();

            if (this.UseCompression)
            {
                // Path.Combine adds a separator only when the address doesn't already end with
                // one.
                serviceAddress = new Uri(System.IO.Path.Combine(serviceAddress.ToString(), "Compress"),UriKind.Absolute);
            }

            return serviceAddress;
        }

        protected override Binding CreateBinding(Uri endpointAddress)
        {
            BinaryMessageEncodingBindingElement binary = new BinaryMessageEncodingBindingElement();

            // The encoder's reader quotas come from the base agent's SetReaderQuotas.
            SetReaderQuotas(binary.ReaderQuotas);

            TransportBindingElement transport;

            switch (endpointAddress.Scheme)
            {
                case "http":
                    transport = new HttpTransportBindingElement();
                    break;

                case "https":
                    transport = new HttpsTransportBindingElement();
                    break;

                default:
                    // Any scheme other than http or https is refused when the binding is built.
                    throw new NotSupportedException(string.Format("The URI scheme [{0}] is not supported", endpointAddress.Scheme));
            }

            HttpTransportBindingElement httpTransport = transport as HttpTransportBindingElement;
            if (httpTransport != null)
            {
                // HttpsTransportBindingElement derives from HttpTransportBindingElement, so
                // keep-alive is turned off for https as well, and each call opens a new
                // connection.
                httpTransport.KeepAliveEnabled = false;
            }

            // The configured size defaults to 65536 bytes. Non-numeric text throws in
            // Convert.ToInt32.
            transport.MaxReceivedMessageSize = Convert.ToInt32(ServiceManager.ConfigurationService.GetValue("OpenSplash.Network.Wcf", "BaseWcfAgent.Transport.MaxReceivedMessageSize", "65536")); //Default 64KB

            BindingElementCollection elements ;

            // WCF needs the transport element last, so the encoder is listed before it.
            elements = new BindingElementCollection{

             binary,
            transport};

            return new CustomBinding(elements);
        }
    }
}
