/*
 * Base for REST client agents over a request-processor type I. The constructor validates and
 * normalizes a base URL. The first GetChannel call runs Configure, which derives the service
 * address and installs a certificate callback. Each GetChannel then wraps that address in a new
 * RestRequestProcessorProxy cast to I.
 */
using System;
using OpenSplash.Logging;
using OpenSplash.Network.Wcf;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Reflection;

namespace OpenSplash.Network.Rest
{
    abstract class BaseRestAgent<I> : IDisposable where I : IWcfRequestProcessor
    {
        protected readonly static ILogger logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private bool disposed;

        protected Uri endpointAddress;
        protected bool configured;

        internal abstract String ServiceEndpointName { get; }

        protected BaseRestAgent(String baseUrl)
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

        ~BaseRestAgent()
        {
            Dispose(false);
        }

        /// <summary>
        /// Configure overwrites endpointAddress with the derived address, so the configured flag
        /// stops a second call from appending ServiceEndpointName again.
        /// </summary>
        protected void Configure()
        {
            endpointAddress = CreateServiceAddress();

            // The callback accepts a certificate only when there are no SSL policy errors.
            // ServicePointManager is process-wide, so it replaces any earlier callback for the
            // whole application domain.
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(
                (object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors sslPolicyErrors) =>
                {
                    return sslPolicyErrors == SslPolicyErrors.None;
                }
            );

            configured = true;
        }

        protected virtual Uri CreateServiceAddress()
        {
            if (!string.IsNullOrEmpty(ServiceEndpointName))
            {
                return new Uri(string.Format(
                    "{0}/{1}",
                    endpointAddress.ToString(),
                    ServiceEndpointName
                ));
            }

            return endpointAddress;
        }

        protected virtual I GetChannel()
        {
            if (!configured)
            {
                Configure();
            }

            RestRequestProcessorProxy channel = new RestRequestProcessorProxy(endpointAddress);
            // The cast goes through object, so it throws InvalidCastException at run time if the
            // proxy does not implement I.
            return (I)(object)channel;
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

            this.disposed = true;
        }
    }
}
