/*
 * Three IWcfRequestProcessor clients. A REST agent forwards batches through the base agent's
 * channel at the syncreply endpoint. An HTTP agent instead creates a file-download proxy, and that
 * proxy fetches one file chunk with a GET request. Chunk metadata travels in request and response
 * headers, and the body holds the chunk bytes.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Agatha.Common;
using OpenSplash.Network.Wcf;
using System.Security.Authentication;
using Bradevik.ServiceStack.ServiceClient.Web;

namespace OpenSplash.Network.Rest
{
    class RequestProcessorRestAgent : BaseRestAgent<IWcfRequestProcessor>, IRequestProcessor
    {
        internal override string ServiceEndpointName
        {
            get { return "splashplayerservice/xml/syncreply"; }
        }

        public RequestProcessorRestAgent(string baseUrl, bool useCompression)
            : base(baseUrl)
        {
        }

        #region IRequestProcessor Members

        public Agatha.Common.Response[] Process(params Agatha.Common.Request[] requests)
        {
            return GetChannel().Process(requests);
        }

        public void ProcessOneWayRequests(params OneWayRequest[] requests)
        {
            GetChannel().Process(requests);
        }

        #endregion
    }

    class RequestProcessorHttpAgent : BaseRestAgent<IWcfRequestProcessor>, IRequestProcessor
    {
        internal override string ServiceEndpointName
        {
            get { return string.Empty; }
        }

        public RequestProcessorHttpAgent(string baseUrl, bool useCompression)
            : base(baseUrl)
        {
        }

        protected override IWcfRequestProcessor GetChannel()
        {
            // Configure runs only until the base marks it configured. A new proxy is created on
            // every call.
            if (!configured)
                Configure();

            return new HttpRequestProcessorProxy(endpointAddress);
        }

        #region IRequestProcessor Members

        public Agatha.Common.Response[] Process(params Agatha.Common.Request[] requests)
        {
            return GetChannel().Process(requests);
        }

        public void ProcessOneWayRequests(params OneWayRequest[] requests)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
    
    class HttpRequestProcessorProxy : IWcfRequestProcessor
    {
        private Uri EndpointAddress { get; set; }

        public HttpRequestProcessorProxy(Uri endpointAddress)
        {
            EndpointAddress = endpointAddress;
                }
                
        public Response[] Process(params Request[] requests)
        {
            // Single throws InvalidOperationException unless exactly one FileRequest is present.
            // Requests of other types are ignored.
            var request = requests.OfType<OpenSplash.Common.FileRequest>().Single();

            var url = Path.Combine(EndpointAddress.ToString(), "SplashSimpleFileHandler.ashx");
            var webResponse = new Agatha.Common.Response[1];
            WebRequest webReq = WebRequest.Create(url);
            try
            {
                webReq.Method = "GET";
                // The chunk is selected by these two headers, not by the query string.
                webReq.Headers.Add("FileID", request.FileID.ToString());
                webReq.Headers.Add("ChunkIndex", request.ChunkIndex.ToString());

                WebResponse wResponse = webReq.GetResponse();

		var resp = new OpenSplash.Common.FileResponse();
		// Convert maps a missing header (null) to 0 and false, so a reply without Length yields an
		// empty byte array.
		resp.Length = Convert.ToInt32(wResponse.Headers["Length"]);
		resp.LastChunk = Convert.ToBoolean(wResponse.Headers["LastChunk"]);

                using (var reqStream = new BinaryReader(wResponse.GetResponseStream()))
                {
		    // ReadBytes returns fewer than Length bytes if the stream ends early, so Bytes can be
		    // shorter than Length.
		    resp.Bytes = reqStream.ReadBytes(resp.Length);
		}

		webResponse[0] = resp;
            }
            catch (AuthenticationException ex)
            {
                // Only certificate failures are rewrapped. Other errors, such as a WebException
                // from GetResponse, propagate unchanged.
                throw WebRequestUtils.CreateCustomException(url, ex) ?? ex;
            }
            return webResponse;
        }

        public void ProcessOneWayRequests(params OneWayRequest[] requests)
        {
            throw new NotImplementedException();
        }
    }
}
