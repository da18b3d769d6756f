// Stand-in for the Hardcodet.Scheduling library's Scheduler: each submitted job gets a thread
// of its own that waits for the job's next time and then calls the callback. A paused job's
// times pass without a call; a cancelled job's thread ends.
using System;
using System.Threading;

namespace Hardcodet.Scheduling
{
	public class Scheduler
	{
		public void SubmitJob(Job job, Action<Job> callback)
		{
			new Thread(() => RunJob(job, callback)) { IsBackground = true, Name = job.Name }.Start();
		}

		static void RunJob(Job job, Action<Job> callback)
		{
			while (true) {
				bool fire;
				TimeSpan wait;
				lock (job.Sync) {
					if (job.Cancelled)
						return;
					if (!job.NextRun.HasValue) {
						wait = Timeout.InfiniteTimeSpan;
						fire = false;
					} else {
						var due = job.NextRun.Value;
						var now = DateTime.Now;
						fire = due <= now;
						wait = fire ? TimeSpan.Zero : Min(due - now, TimeSpan.FromMinutes(1));
						if (fire) {
							// The next time is set before the call, so that a callback that sets a
							// new schedule keeps it.
							job.NextRun = null;
							if (job.Interval.HasValue) {
								while (due <= now)
									due += job.Interval.Value;
								job.NextRun = due;
							}
							fire = !job.Paused;
						}
					}
				}
				if (fire) {
					try {
						callback(job);
					} catch (Exception ex) {
						Console.Error.WriteLine("Job [{0}] failed: {1}", job.Name, ex);
					}
				} else if (wait != TimeSpan.Zero) {
					job.Changed.WaitOne(wait);
				}
			}
		}

		static TimeSpan Min(TimeSpan a, TimeSpan b)
		{
			return a < b ? a : b;
		}
	}
}
