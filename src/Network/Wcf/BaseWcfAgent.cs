/*
 * Base for WCF client agents over a service contract I. The constructor validates and normalizes a
 * base URL. The first GetChannel call runs Configure, which builds one SimplexChannelFactory from
 * the contract, the derived class's binding and a ".svc" address. Every channel comes from that
 * shared factory and gets a Faulted handler that aborts it. Channels go back through CloseChannel,
 * and Dispose closes the factory.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using OpenSplash.Logging;
using System.Reflection;
using System.Xml;
using OpenSplash.ServiceStack;

namespace OpenSplash.Network.Wcf
{
    public abstract class BaseWcfAgent<I> : IDisposable
    {
        protected readonly static ILogger logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        protected Uri endpointAddress;

        /// <summary>
        /// Configure creates this lazily, every channel reuses it, and Dispose closes it.
        /// </summary>
        private SimplexChannelFactory<I> channelFactory;
        private bool configured;
        private bool disposed;

        internal abstract String ServiceEndpointName { get; }

        protected abstract Binding CreateBinding(Uri endpointAddress);

        protected BaseWcfAgent(String baseUrl)
        {
            if (baseUrl == null)
            {
                throw new ArgumentNullException("baseUrl cannot be null");
            }

            if (baseUrl == String.Empty)
            {
                throw new ArgumentException("baseUrl cannot be empty");
            }

            if (baseUrl.EndsWith("/"))
            {
                baseUrl = baseUrl.Trim().TrimEnd('/');
            }

            if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out endpointAddress))
            {
                throw new ArgumentException("baseUrl must be a valid absolute URI");
            }
        }

        ~BaseWcfAgent()
        {
            Dispose(false);
        }

        private void Configure()
        {
            Uri serviceAddress = CreateServiceAddress();
            // The address is built first because CreateBinding takes it as its argument.
            Binding binding = CreateBinding(serviceAddress);

            ServiceEndpoint serviceEndpoint = new ServiceEndpoint(
                ContractDescription.GetContract(typeof(I)),
                binding,
                new EndpointAddress(serviceAddress)
            );

            channelFactory = new SimplexChannelFactory<I>(serviceEndpoint);
            configured = true;
        }

        protected virtual void SetReaderQuotas(XmlDictionaryReaderQuotas quotas)
        {
            // Each quota is read from the configuration service, falling back to 16384, 4096 and
            // 8192. Convert.ToInt32 throws FormatException if a configured value is not an
            // integer.
            quotas.MaxArrayLength = Convert.ToInt32(ServiceManager.ConfigurationService.GetValue("OpenSplash.Network.Wcf", "BaseWcfAgent.BinaryMessageEncoding.ReaderQuotas.MaxArrayLength", "16384"));
            quotas.MaxBytesPerRead = Convert.ToInt32(ServiceManager.ConfigurationService.GetValue("OpenSplash.Network.Wcf", "BaseWcfAgent.BinaryMessageEncoding.ReaderQuotas.MaxBytesPerRead", "4096"));
            quotas.MaxStringContentLength = Convert.ToInt32(ServiceManager.ConfigurationService.GetValue("OpenSplash.Network.Wcf", "BaseWcfAgent.BinaryMessageEncoding.ReaderQuotas.MaxStringContentLength", "8192"));
        }

        protected virtual Uri CreateServiceAddress()
        {
            return new Uri(string.Format(
                "{0}/{1}", endpointAddress.ToString().TrimEnd('/'),
                ServiceEndpointName.EndsWith(".svc") ?
                    ServiceEndpointName :
                    ServiceEndpointName + ".svc"));
        }

        protected I GetChannel()
        {
            if (!configured)
            {
                Configure();
            }

            // Each call creates a new channel from the shared factory. The Faulted subscription
            // means a channel that faults is detached and aborted automatically.
            I channel = channelFactory.GetChannel();
            ((System.ServiceModel.ICommunicationObject)channel).Faulted += new EventHandler(ICommunicationObject_Faulted);

            return channel;
        }

        protected void CloseChannel(I clientProxy)
        {
            ICommunicationObject communicationObject = clientProxy as ICommunicationObject;
            if (communicationObject != null)
            {
                try
                {
                    // Close shuts the channel down gracefully but can throw, for example on a
                    // faulted channel or a timeout. Abort then releases it at once.
                    communicationObject.Close();
                }
                catch (Exception ex)
                {
                    logger.Warn("Unexpected error closing WCF channel. The channel will be aborted.", ex);
                    communicationObject.Abort();
                }
            }
        }

        private void ICommunicationObject_Faulted(object sender, EventArgs e)
        {
            ICommunicationObject communicationObject = sender as ICommunicationObject;
            if (communicationObject != null)
            {
                logger.Warn("WCF channel has faulted. The channel will be aborted.");
                // A new delegate over the same instance and method compares equal to the
                // subscribed one, so this removes the handler.
                communicationObject.Faulted -= new EventHandler(ICommunicationObject_Faulted);
                communicationObject.Abort();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void Dispose(bool disposing)
        {
            if (this.disposed == true)
            {
                return;
            }

            // The factory is closed only on explicit disposal, because from the finalizer it may
            // already have been finalized.
            if (disposing && channelFactory != null)
            {
                channelFactory.Close();
            }

            this.disposed = true;
        }
    }
}
