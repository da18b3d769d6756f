/*
 * Initialises task handling, loads run logs and saves scheduled tasks.
 */
using System;
using System.Collections.Generic;
using OpenSplash.Tasks.Objects;

namespace OpenSplash.Tasks
{
	interface ITaskManager : IDisposable
	{
		void Initialise();
		IEnumerable<ITaskLog> LoadTaskLogs();
		void SaveTasks(IEnumerable<Objects.ITask> tasks);
	}
}
