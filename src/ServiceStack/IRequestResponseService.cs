/*
 * Supplies an Agatha request and is handed a response through OnResponse.
 */
using Agatha.Common;

namespace OpenSplash.ServiceStack
{
    public interface IRequestResponseService
    {
        Request GetRequest();
        void OnResponse(Response response);
    }
}
