using System;
using System.Linq;
using System.Reflection;

namespace OpenSplash.ServiceStack
{
	/// <summary>
	/// The client that started the player.
	/// </summary>
	public abstract class Client
	{
	}

	/// <summary>
	/// The running player. The client-started events are raised once, when the client has started
	/// the services; a handler added later is called at once.
	/// </summary>
	public static class Application
	{
		private static readonly object mutex = new object();
		private static Client client;
		private static Action<Client> clientStarted, clientStartedInternal;

		public static event Action<Client> ClientStarted
		{
			add { Subscribe(ref clientStarted, value); }
			remove { lock (mutex) clientStarted -= value; }
		}

		public static event Action<Client> ClientStartedInternal
		{
			add { Subscribe(ref clientStartedInternal, value); }
			remove { lock (mutex) clientStartedInternal -= value; }
		}

		/// <summary>
		/// The version of the player's API, the assembly's version.
		/// </summary>
		public static Version APIVersion
		{
			get { return typeof(Application).Assembly.GetName().Version; }
		}

		/// <summary>
		/// Stops the services; the client ends itself when it is told.
		/// </summary>
		public static event Action OnShutdown;

		private static void Subscribe(ref Action<Client> handlers, Action<Client> handler)
		{
			Client started;
			lock (mutex)
			{
				handlers += handler;
				started = client;
			}
			if (started != null)
				handler(started);
		}

		/// <summary>
		/// Called by the client once the services run.
		/// </summary>
		internal static void RaiseClientStarted(Client startedClient)
		{
			Action<Client> started, startedInternal;
			lock (mutex)
			{
				if (client != null)
					return;
				client = startedClient;
				started = clientStarted;
				startedInternal = clientStartedInternal;
			}
			if (started != null)
				started(startedClient);
			if (startedInternal != null)
				startedInternal(startedClient);
		}

		public static void Shutdown()
		{
			ServiceManager.Shutdown();
			if (OnShutdown != null)
				OnShutdown();
		}
	}

	/// <summary>
	/// What the player was started with.
	/// </summary>
	public static class ApplicationContext
	{
		/// <summary>
		/// When the player's process started.
		/// </summary>
		public static DateTime Started
		{
			get { return System.Diagnostics.Process.GetCurrentProcess().StartTime; }
		}

		/// <summary>
		/// Reads a start argument given as --name or --name=true|false; absent, it is false.
		/// </summary>
		public static void GetArgumentBool(string name, out bool value)
		{
			value = false;
			var prefix = "--" + name;
			foreach (var arg in System.Environment.GetCommandLineArgs().Skip(1))
			{
				if (arg.Equals(prefix, StringComparison.OrdinalIgnoreCase))
					value = true;
				else if (arg.StartsWith(prefix + "=", StringComparison.OrdinalIgnoreCase))
					value = Convert.ToBoolean(arg.Substring(prefix.Length + 1));
			}
		}
	}
}
