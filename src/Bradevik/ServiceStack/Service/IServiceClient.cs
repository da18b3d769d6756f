namespace Bradevik.ServiceStack.Service
{
    /// <summary>
    /// Sends a request object to a service and reads back its response.
    /// </summary>
    public interface IServiceClient
    {
        TResponse Send<TResponse>(object request);
    }
}
