/*
 * Checks two kernel facilities on the started host. Extension loading by path uses a type
 * registered for the path in place of the default, and passes it the extra argument. A scheduled
 * job's callback runs first at its start time, then at each interval, and not between Pause and
 * Resume.
 */
using System;
using System.Threading;
using OpenSplash.Addins;
using OpenSplash.Kernel;
using Xunit;

namespace OpenSplash.Tests
{
	public class InfrastructureTests
	{
		public interface IGreeter { string Greet(); }
		class DefaultGreeter : IGreeter { public string Greet() { return "default"; } }
		class RegisteredGreeter : IGreeter
		{
			readonly string name;
			RegisteredGreeter(string name) { this.name = name; }
			public string Greet() { return name; }
		}

		public InfrastructureTests()
		{
			Host.Start();
		}

		[Fact]
		public void RegisteredExtensionWinsOverTheDefault()
		{
			Assert.Equal("default", ExtensionLoader.LoadExtension<IGreeter>("/Tests/Greeter", typeof(DefaultGreeter)).Greet());
			ExtensionLoader.RegisterType("/Tests/Greeter", typeof(RegisteredGreeter));
			// RegisteredGreeter's only constructor is private and takes the name, so for Greet to
			// return "registered" the loader must build it with the extra argument.
			Assert.Equal("registered", ExtensionLoader.LoadExtension<IGreeter>("/Tests/Greeter", typeof(DefaultGreeter), "registered").Greet());
		}

		[Fact]
		public void ScheduledJobRunsAtItsTimeAndEachIntervalButNotWhilePaused()
		{
			int runs = 0;
			var job = new KernelJob<int>("Test") { Data = 1 };
			job.Run.From(DateTime.Now.AddMilliseconds(1000)).Every.TimeSpan(TimeSpan.FromMilliseconds(200));
			// The callback runs off the test thread, hence Interlocked; each run adds Data, which
			// is 1.
			Scheduling.Scheduler.SubmitJob(job, j => Interlocked.Add(ref runs, ((KernelJob<int>)j).Data));

			Thread.Sleep(300);
			Assert.Equal(0, runs);
			Wait.Until(() => runs >= 3, 5);

			job.Pause();
			Thread.Sleep(100);
			int paused = runs;
			Thread.Sleep(700);
			Assert.Equal(paused, runs);

			job.Resume();
			Wait.Until(() => runs > paused, 5);
			job.Cancel();
		}
	}
}
