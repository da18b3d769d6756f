using System;

namespace OpenSplash.Kernel
{
	/// <summary>
	/// A named job for the kernel's scheduler: set its time with Run, then submit it.
	/// </summary>
	public class KernelJob : Hardcodet.Scheduling.Job
	{
		public KernelJob(string name)
			: base(name)
		{
		}
	}

	/// <summary>
	/// A job that carries a value to its callback.
	/// </summary>
	public class KernelJob<T> : KernelJob
	{
		public T Data { get; set; }

		public KernelJob(string name)
			: base(name)
		{
		}
	}
}
