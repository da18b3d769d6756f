/*
 * A static registry that creates, starts, looks up and shuts down the application's services.
 * DefaultInitialise hooks the client-started event, registers the built-in extension types and
 * queues the default service types. Run then creates each queued type in order, registers it,
 * stacks it for disposal if it is disposable and initialises it; it then sets initialised, so
 * later RegisterService<T> calls create the service at once. When a client starts, each service
 * that supports delayed initialisation gets that second stage once. All of this state is static
 * and guarded by mutex.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using OpenSplash.Logging;
using OpenSplash.EventLog;
using OpenSplash.Player;
using OpenSplash.Addins;
using OpenSplash.Tasks;
using OpenSplash.Display;
using OpenSplash.NetworkInfo;

namespace OpenSplash.ServiceStack
{
	/// <summary>
	/// Contains methods for interacting with all services.
	/// </summary>
	public static class ServiceManager
	{
		private static readonly ILogger logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Each service is stored under its ServiceName and, if different, also under its type
		/// name, so Values can hold the same instance twice.
		/// </summary>
		private static Dictionary<string, IService> services = new Dictionary<string, IService>();
		private static Dictionary<string, IExtensionService> extensionServices = new Dictionary<string, IExtensionService>();

		/// <summary>
		/// A stack, so Shutdown disposes the last-created service first, for example
		/// ManagementService before DatabaseService.
		/// </summary>
		private static Stack<IService> disposeServices = new Stack<IService>();
		private static List<Type> serviceTypes = new List<Type>();

		private static bool initialised = false;
		private static bool delayedInitialised = false;
		private static bool haveClient = false;

		/// <summary>
		/// C# lock is re-entrant on one thread, so Run can call RegisterService, which locks again,
		/// without deadlocking.
		/// </summary>
		private static readonly object mutex = new object();

		#region Events
		public static event EventHandler OnStarting;
		public static event EventHandler OnStarted;
		public static event ServiceStartedHandler OnServiceStarted;
		#endregion

		/// <summary>
		/// Registers the built-in addin types.
		/// </summary>
		private static void InitialiseAddins()
		{
			ExtensionLoader.RegisterType ("/OpenSplash/Player/PlayerManager", typeof (PlayerManager));
			ExtensionLoader.RegisterType ("/OpenSplash/Download/RequestProcessor", typeof (Network.Wcf.RequestProcessorWcfAgent));
			ExtensionLoader.RegisterType ("/OpenSplash/Services/Tasks", typeof (ConfigurationGetValueTask));
			// Both task types are registered under the same extension path.
			ExtensionLoader.RegisterType ("/OpenSplash/Services/Tasks", typeof (ConfigurationSetValueTask));
			ExtensionLoader.RegisterType ("/OpenSplash/Display/DisplayManager", typeof (Display.WindowManager.DisplayManager));
			ExtensionLoader.RegisterType ("/OpenSplash/NetworkInfo/NetworkInfoManager", typeof (NetworkInfo.WiFiManagerNetworkInfoManager));
		}

		private static void RegisterAddinServices()
		{
		}

		private static void StartExtensions()
		{
		}

		private static void Initialise()
		{
			Application.ClientStarted += OnClientStarted;
		}

		/// <summary>
		/// Registers the default services.
		/// </summary>
		private static void RegisterDefaultServices()
		{
			// Run creates services in this order. DatabaseService must come before
			// ConfigurationService because the configuration manager asks for the database service
			// during Initialise.
			ServiceManager.RegisterService<Database.DatabaseService>();
			ServiceManager.RegisterService<EventLogService>();
			ServiceManager.RegisterService<Configuration.ConfigurationService>();
			ServiceManager.RegisterService<PlayerService>();
			ServiceManager.RegisterService<Network.NetworkService>();
			ServiceManager.RegisterService<Download.DownloadService>();
			ServiceManager.RegisterService<Library.LibraryService>();
			ServiceManager.RegisterService<Layout.LayoutService>();
			ServiceManager.RegisterService<Playlist.PlaylistService>();
			ServiceManager.RegisterService<TaskService>();
			ServiceManager.RegisterService<Management.ManagementService>();
		}

		public static void DefaultInitialise()
		{
			Initialise();

			InitialiseAddins();

			RegisterDefaultServices();

			RegisterAddinServices();
		}

		/// <summary>
		/// Handles the client started event.
		/// </summary>
		/// <param name="client">Client.</param>
		private static void OnClientStarted(Client client)
		{
			DelayedInitialise();
		}

		/// <summary>
		/// Starts all registered services.
		/// </summary>
		public static void Run()
		{
			lock (mutex) {
				RaiseOnStarting();

				foreach (Type serviceType in serviceTypes) {
					// A failing optional service returns null and the loop goes on; a failing
					// required one rethrows out of Run, so initialised stays false and OnStarted
					// is not raised.
					RegisterService(serviceType);
				}

				StartExtensions();

				initialised = true;

				logger.Info("All services are started");

				RaiseOnStarted();
			}
		}

		/// <summary>
		/// Shutdown all services
		/// </summary>
		public static void Shutdown()
		{
			lock (mutex) {
				IService service;

				while (disposeServices.Count > 0) {
					// Popping empties the stack, so a second Shutdown disposes nothing.
					service = disposeServices.Pop();

					try {
						((IDisposable)service).Dispose();

						logger.DebugFormat("Service disposed [{0}]", service.ServiceName);
					} 
					catch (Exception ex) {
						logger.Warn(string.Format("Error disposing service [{0}]", service.ServiceName), ex);
					}
				}

				services.Clear();

				logger.Info("All services disposed. Goodbye.");
			}
		}

		/// <summary>
		/// Creates and initialises a service of the specified type.
		/// </summary>
		/// <param name="type">Service type.</param>
		private static IService RegisterService(Type type)
		{
			IService service = null;

			try {
				service = (IService)Activator.CreateInstance(type);

				// The service is added and stacked for disposal before Initialise runs, so an
				// optional service whose Initialise throws stays registered and is still disposed
				// at Shutdown.
				RegisterService(service);

				logger.DebugFormat("Service initialised [{0}]", service.ServiceName);

				// OnServiceStarted fires before the service's own Initialise has run.
				RaiseOnServiceStarted(service);

				if (service is IDisposable) {
					disposeServices.Push(service);
				}

				if (service is IInitialiseService) {
					((IInitialiseService)service).Initialise();
				}

				return service;
			} 
			catch (Exception ex) {
				// If the constructor itself throws, service is still null and the IRequiredService
				// check is false, so that failure is logged as a warning and null is returned.
				string serviceName = service == null ? type.ToString() : service.ServiceName;

				if (service is IRequiredService) 
				{
					logger.Error(string.Format("Error initialising required service [{0}]", serviceName), ex);

					throw;
				}
				else 
				{
					logger.Warn(string.Format("Error initialising service [{0}]", serviceName), ex);

					return null;
				}
			}
		}

		private static void DelayedInitialise()
		{
			lock (mutex) {
				if (!delayedInitialised) {
					haveClient = true;
					Dictionary<string, object> linkCheck = new Dictionary<string, object>();
					List<IService> currentServices = services.Values.ToList();

					foreach (IService service in currentServices) {
						// linkCheck stops a service stored under two keys from being initialised
						// twice.
						if (!linkCheck.ContainsKey(service.ServiceName)) {
							DelayedInitialise(service);
							linkCheck.Add(service.ServiceName, null);
						}
					}

					delayedInitialised = true;
				}
			}
		}

		private static void DelayedInitialise(IService service)
		{
			string serviceName = service == null ? service.GetType().ToString() : service.ServiceName;

			try {
				// haveClient is set just before the loop that calls this, so the check passes
				// whenever a client has started.
				if (haveClient && service is IDelayedInitialiseService) {
					logger.DebugFormat("Delayed initialising service [{0}]", serviceName);

					((IDelayedInitialiseService)service).DelayedInitialise();
				}				
			} 
			catch (Exception ex) {
				if (service is IRequiredService) {
					logger.Error(string.Format("Error initialising required service [{0}]", serviceName), ex);

					// The rethrow leaves delayedInitialised false, so a later client-started event
					// tries all services again.
					throw;
				}
				else {
					logger.Warn(string.Format("Error initialising service [{0}]", serviceName), ex);
				}
			}
		}

		private static void RegisterService(IService service)
		{
			lock (mutex) {
				Add(service);
			}
		}

		public static void RegisterService<T>() where T : IService
		{
			lock (mutex) {
				if (initialised) {
					// After Run, the instance is only added to the lookup; it is not stacked for
					// disposal, initialised or announced with OnServiceStarted.
					RegisterService(Activator.CreateInstance<T>());
				}
				else {
					serviceTypes.Add(typeof(T));
				}
			}
		}

		public static IService Get(string serviceName)
		{
			// This lookup does not take the lock.
			if (services.ContainsKey(serviceName)) {
				return services[serviceName];
			}

			return null;
		}

		public static T Get<T>() where T : class, IService
		{
			Type type = typeof(T);

			// The lookup uses the short type name, for example "DatabaseService". That key exists
			// because Add also stores each service under its type name.
			T service = Get(type.Name) as T;

			if ((service == null) && (typeof(IRegisterOnDemandService).IsAssignableFrom(type))) {
				// Looked up again under the lock, so two callers create one instance.
				lock (mutex) {
					// RegisterService returns null for a failing optional service, so the caller
					// gets null.
					return (Get(type.Name) as T) ?? (RegisterService(type) as T);
				}
			}
			else {
				return service;
			}
		}

		internal static IEnumerable<T> GetMany<T>() where T : class
		{
			lock (mutex) {
				// The lock is held across each yield until the enumeration ends or the enumerator
				// is disposed; Distinct removes the second entry of a service stored under two
				// keys.
				foreach (IService service in services.Values.Distinct()) {
					if (typeof(T).IsAssignableFrom(service.GetType())) {
						yield return service as T;
					}
				}
			}

			yield break;
		}

		private static void Add(IService service)
		{
			// Dictionary.Add throws ArgumentException on a duplicate name, so registering the same
			// type twice fails.
			services.Add(service.ServiceName, service);

			string serviceFriendlyName = service.GetType().Name;

			// Example: ConfigurationService's ServiceName
			// "OpenSplash.Configuration.ConfigurationService" differs from "ConfigurationService",
			// so it is stored under both keys.
			if (serviceFriendlyName != service.ServiceName) {
				services.Add(serviceFriendlyName, service);
			}
		}

		/// <summary>
		/// Raises the on starting event.
		/// </summary>
		private static void RaiseOnStarting()
		{
			if (OnStarting != null) {
				OnStarting(null, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Raises the on started event.
		/// </summary>
		private static void RaiseOnStarted()
		{
			if (OnStarted != null) {
				OnStarted(null, EventArgs.Empty);
			}
		}

		private static void RaiseOnServiceStarted(IService service)
		{
			if (OnServiceStarted != null) {
				OnServiceStarted(new ServiceStartedArgs(service));
			}
		}

		public static Database.DatabaseService DatabaseService
		{
			// Each property resolves by short type name through Get<T>, so it returns null before
			// Run or if that service failed.
			get { return Get<Database.DatabaseService>(); }
		}
		public static Configuration.ConfigurationService ConfigurationService
		{
			get { return Get<Configuration.ConfigurationService>(); }
		}
		public static EventLogService EventLogService
		{
			get { return Get<EventLogService>(); }
		}
		public static Library.LibraryService LibraryService
		{
			get { return Get<Library.LibraryService>(); }
		}
		public static Network.NetworkService NetworkService
		{
			get { return Get<Network.NetworkService>(); }
		}
		internal static PlayerService PlayerService
		{
			get { return Get<PlayerService>(); }
		}
		public static Playlist.PlaylistService PlaylistService
		{
			get { return Get<Playlist.PlaylistService>(); }
		}
		public static Download.DownloadService DownloadService
		{
			get { return Get<Download.DownloadService>(); }
		}
		internal static TaskService TaskService
		{
			get { return Get<TaskService>(); }
		}
		public static Management.ManagementService ManagementService
		{
			get { return Get<Management.ManagementService>(); }
		}
	}
}
