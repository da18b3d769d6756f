/*
 * Replaces an AuthenticationException from an https request with one whose message explains how to
 * override certificate validation.
 */
using System;
using System.Security.Authentication;

namespace Bradevik.ServiceStack.ServiceClient.Web
{
    internal static class WebRequestUtils
    {
        internal static AuthenticationException CreateCustomException(string uri, AuthenticationException ex)
        {
            if (uri.StartsWith("https"))
                return new AuthenticationException(string.Format(
                    "Invalid remote SSL certificate, override with: \nServicePointManager.ServerCertificateValidationCallback += ((sender, certificate, chain, sslPolicyErrors) => isValidPolicy);"), ex);

            // Returning null for other schemes lets callers write CreateCustomException(url, ex)
            // ?? ex and rethrow the original.
            return null;
        }
    }
}
