namespace OpenSplash.ServiceStack
{
	/// <summary>
	/// A service without which the player cannot run: a failure to start it stops the start.
	/// </summary>
	public interface IRequiredService : IService
	{
	}

	/// <summary>
	/// A service that ServiceManager.Get creates on its first request when it isn't running.
	/// </summary>
	public interface IRegisterOnDemandService
	{
	}

	/// <summary>
	/// A service added by an extension.
	/// </summary>
	public interface IExtensionService : IService
	{
	}

	public class ServiceStartedArgs : System.EventArgs
	{
		public IService Service { get; private set; }

		public ServiceStartedArgs(IService service)
		{
			Service = service;
		}
	}
}
