/*
 * Callback signature for handing an incoming HTTP listener request to a handler.
 */
using System.Net;
using OpenSplash.Library;
using OpenSplash.RateLimiters;
using OpenSplash.ServiceStack;


namespace OpenSplash.Management
{
    public delegate void delReceiveWebRequest(HttpListenerContext Context);
}
