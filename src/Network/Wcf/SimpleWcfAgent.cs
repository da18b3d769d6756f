/*
 * Chooses a BasicHttpBinding for a WCF agent from the endpoint's URI scheme and sizes its
 * received-message limit from configuration.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using OpenSplash.ServiceStack;

namespace OpenSplash.Network.Wcf
{
    abstract class SimpleWcfAgent<I> : BaseWcfAgent<I>
    {
        protected SimpleWcfAgent(string baseUrl)
            : base(baseUrl)
        {
        }

        protected override Binding CreateBinding(Uri endpointAddress)
        {
            BasicHttpBinding binding;
                        
            // http gets no security and https gets transport security. Any other scheme, such as
            // net.tcp, throws NotSupportedException.
            switch (endpointAddress.Scheme)
                {
                case "http":
                    binding = new BasicHttpBinding(BasicHttpSecurityMode.None);
                    break;

                case "https":
                    binding = new BasicHttpBinding(BasicHttpSecurityMode.Transport);
                    break;

                default:
                    throw new NotSupportedException(string.Format("The URI scheme [{0}] is not supported", endpointAddress.Scheme));
            }
            

            SetReaderQuotas(binding.ReaderQuotas);
			// The limit comes from the configuration service, with the text 65536 passed as the
			// default. A non-numeric value makes Convert.ToInt32 throw FormatException.
			binding.MaxReceivedMessageSize =  Convert.ToInt32(ServiceManager.ConfigurationService.GetValue("OpenSplash.Network.Wcf", "BaseWcfAgent.Transport.MaxReceivedMessageSize","65536"));
            return binding;
        }
    }
}
