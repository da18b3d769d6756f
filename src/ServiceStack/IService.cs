/*
 * Named services, optionally with an Initialise or DelayedInitialise step, plus a callback type
 * for a started service.
 */
namespace OpenSplash.ServiceStack
{
	public interface IService
	{
		string ServiceName { get; }
	}

	public interface IInitialiseService : IService
	{
		void Initialise();
	}

	public interface IDelayedInitialiseService : IService
	{
		void DelayedInitialise();
	}

	public delegate void ServiceStartedHandler(ServiceStartedArgs args);
}
