/*
 * Agatha request processor that sends each batch over a WCF channel to the SplashPlayerService
 * endpoint. Every call opens a channel from the base agent, forwards the requests and closes the
 * channel in finally, even when the call throws. If GetChannel itself throws, CloseChannel
 * receives null.
 */
using Agatha.Common;

namespace OpenSplash.Network.Wcf
{
    public class RequestProcessorWcfAgent : CompressableWcfAgent<IWcfRequestProcessor>, IRequestProcessor
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the RequestProcessorWcfAgent class using the specified base URL.
        /// </summary>
        public RequestProcessorWcfAgent(string baseUrl, bool useCompression)
            : base(baseUrl, useCompression)
        {
        }

        #endregion Constructors

        #region Protected Properties

        internal override string ServiceEndpointName
        {
            get
            {
                return "SplashPlayerService";
            }
        }

        #endregion Protected Properties

        #region Implementation of IRequestProcessor

        public Response[] Process(params Request[] requests)
        {
            IWcfRequestProcessor channel = null;
            try
            {
                channel = this.GetChannel();

                return channel.Process(requests);
            }
            finally
            {
                this.CloseChannel(channel);
            }
        }

        public void ProcessOneWayRequests(params OneWayRequest[] requests)
        {
            IWcfRequestProcessor channel = null;
            try
            {
                channel = this.GetChannel();

                channel.ProcessOneWayRequests(requests);
            }
            finally
            {
                this.CloseChannel(channel);
            }
        }

        #endregion Implementation of IRequestProcessor
    }
}
