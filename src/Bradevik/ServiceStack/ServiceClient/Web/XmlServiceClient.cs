/*
 * Posts a request object as XML to a URL built from BaseUri and the request's type name, asking
 * for gzip or deflate compression. It then reads the whole reply and deserializes it through the
 * shared DataContractDeserializer.
 */
using System;
using System.IO;
using System.Net;
using Bradevik.ServiceStack.Service;
using System.Security.Authentication;

namespace Bradevik.ServiceStack.ServiceClient.Web
{
    public class XmlServiceClient : IServiceClient
    {
        public XmlServiceClient(string baseUri)
        {
            BaseUri = baseUri;
        }

        public string BaseUri { get; set; }

        public TimeSpan? Timeout { get; set; }

        public T Send<T>(object request)
        {
            var requestBody = DataContractSerializer.Instance.Parse(request);

            // For a BatchRequest and a BaseUri of base, the URL is base/BatchRequest. A trailing
            // slash on BaseUri yields two slashes.
            var url = BaseUri + "/" + request.GetType().Name;
            var webReq = WebRequest.Create(url);

            webReq.Headers.Add("Accept-Encoding", "gzip,deflate");
            ((HttpWebRequest)webReq).AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

            try
            {
                webReq.Method = "POST";
                if (Timeout != null)
                    webReq.Timeout = (int)Timeout.Value.TotalMilliseconds;

                webReq.ContentType = "application/xml";

                // Disposing the writer closes the request stream, which has to happen before
                // GetResponse sends the body.
                using (var reqStream = new StreamWriter(webReq.GetRequestStream()))
                {
                    reqStream.Write(requestBody);
                }
            }
            catch (AuthenticationException ex)
            {
                throw WebRequestUtils.CreateCustomException(url, ex) ?? ex;
            }

            string response = null;
            using (var responseStream = new StreamReader(webReq.GetResponse().GetResponseStream()))
            {
                response = responseStream.ReadToEnd();
            }

            return (T)DataContractDeserializer.Instance.Parse(response, typeof(T));
        }
    }
}
