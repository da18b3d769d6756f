/*
 * Proxies a WCF contract so callers can send arrays of Agatha requests to a remote request
 * processor through the channel that ClientBase builds, either from configuration or from a
 * binding and address given in code; warning 1591 (missing XML comments) is silenced for the
 * public members.
 */
#pragma warning disable 1591

namespace OpenSplash.Network.Wcf {
    public class WcfRequestProcessorClient : System.ServiceModel.ClientBase<OpenSplash.Network.Wcf.IWcfRequestProcessor>, OpenSplash.Network.Wcf.IWcfRequestProcessor {
        
        public WcfRequestProcessorClient() {
        }
        
        public WcfRequestProcessorClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public WcfRequestProcessorClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public WcfRequestProcessorClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        /// <summary>
        /// Takes the binding and address directly instead of reading them from configuration.
        /// </summary>
        public WcfRequestProcessorClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress endpoint) : 
                base(binding, endpoint) {
        }
        
        /// <summary>
        /// Sends the whole batch in one channel call and returns the responses the service sends
        /// back.
        /// </summary>
        public Agatha.Common.Response[] Process(Agatha.Common.Request[] requests) {
            return base.Channel.Process(requests);
        }
        
        /// <summary>
        /// Returns nothing to the caller.
        /// </summary>
        public void ProcessOneWayRequests(Agatha.Common.OneWayRequest[] requests) {
            base.Channel.ProcessOneWayRequests(requests);
        }
    }
}
#pragma warning restore 1591
