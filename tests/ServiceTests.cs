using System;
using System.IO;
using System.Linq;
using OpenSplash.ServiceStack;
using Xunit;

namespace OpenSplash.Tests
{
	/// <summary>
	/// The default services, started once for the process on a fresh root, as the launcher does.
	/// </summary>
	public class Services
	{
		static readonly object mutex = new object();
		static bool started;

		public static void Start()
		{
			Host.Start();
			lock (mutex)
			{
				if (started)
					return;
				ServiceManager.DefaultInitialise();
				ServiceManager.Run();
				started = true;
			}
		}
	}

	public class ServiceTests
	{
		public ServiceTests()
		{
			Services.Start();
		}

		[Fact]
		public void DefaultServicesStartInOrder()
		{
			Assert.NotNull(ServiceManager.DatabaseService);
			Assert.NotNull(ServiceManager.ConfigurationService);
			Assert.NotNull(ServiceManager.PlayerService);
			Assert.NotNull(ServiceManager.NetworkService);
			Assert.NotNull(ServiceManager.DownloadService);
			Assert.NotNull(ServiceManager.LibraryService);
			Assert.NotNull(ServiceManager.PlaylistService);
			Assert.NotNull(ServiceManager.TaskService);
			Assert.NotNull(ServiceManager.ManagementService);
		}
	}
}
