// Stand-in for the Hardcodet.Scheduling library's Job: a named job with a fluent schedule,
// job.Run.From(time).Once() or job.Run.From(time).Every.TimeSpan(span), that may be paused,
// resumed or cancelled. Setting a new schedule replaces the old one.
using System;
using System.Threading;

namespace Hardcodet.Scheduling
{
	public class Job
	{
		internal readonly object Sync = new object();
		internal readonly AutoResetEvent Changed = new AutoResetEvent(false);
		internal DateTime? NextRun;
		internal TimeSpan? Interval;

		public string Name { get; private set; }
		public string JobId { get; set; }
		public bool Paused { get; private set; }
		public bool Cancelled { get; private set; }

		public Job(string name)
		{
			Name = name;
			JobId = Guid.NewGuid().ToString();
		}

		public JobSchedule Run { get { return new JobSchedule(this); } }

		public void Pause() { Set(() => Paused = true); }
		public void Resume() { Set(() => Paused = false); }
		public void Cancel() { Set(() => Cancelled = true); }

		internal void Set(Action change)
		{
			lock (Sync)
				change();
			Changed.Set();
		}
	}

	public class JobSchedule
	{
		readonly Job job;

		internal JobSchedule(Job job)
		{
			this.job = job;
		}

		public JobStart From(DateTime start)
		{
			return new JobStart(job, start);
		}
	}

	public class JobStart
	{
		readonly Job job;
		readonly DateTime start;

		internal JobStart(Job job, DateTime start)
		{
			this.job = job;
			this.start = start;
		}

		public void Once()
		{
			job.Set(() => { job.NextRun = start; job.Interval = null; });
		}

		public JobInterval Every { get { return new JobInterval(job, start); } }
	}

	public class JobInterval
	{
		readonly Job job;
		readonly DateTime start;

		internal JobInterval(Job job, DateTime start)
		{
			this.job = job;
			this.start = start;
		}

		public void TimeSpan(TimeSpan interval)
		{
			if (interval <= System.TimeSpan.Zero)
				throw new ArgumentOutOfRangeException("interval");
			job.Set(() => { job.NextRun = start; job.Interval = interval; });
		}
	}
}
