using System;

namespace OpenSplash.Kernel
{
	/// <summary>
	/// The process's one scheduler, which runs submitted jobs at their times on its own threads.
	/// </summary>
	public static class Scheduling
	{
		private static readonly Hardcodet.Scheduling.Scheduler scheduler = new Hardcodet.Scheduling.Scheduler();

		public static class Scheduler
		{
			public static void SubmitJob(KernelJob job, Action<KernelJob> callback)
			{
				scheduler.SubmitJob(job, j => callback((KernelJob)j));
			}
		}
	}
}
