/*
 * Converts task data between the task manager's objects and the wire types of the request and
 * response cycle. Initialise must run first: it loads the ITaskManager extension into the one
 * field that GetRequest, OnResponse and Dispose use, and GetRequest and OnResponse use it without
 * a null check. Times cross the wire as time_t values through DateTimeUtil in both directions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Agatha.Common;
using Hyena;
using OpenSplash.Addins;
using OpenSplash.Common;
using OpenSplash.ServiceStack;

namespace OpenSplash.Tasks
{
    /// <summary>
    /// Sends the logs of the tasks that have run and not yet been acknowledged, and takes the
    /// server's task list, which replaces the stored one.
    /// </summary>
    public class TaskService : IInitialiseService, IRequestResponseService, IDisposable
    {
        #region Private Members

        private ITaskManager taskManager;
        private bool disposed;

        #endregion

        #region Internal Events

        /// <summary>
        /// Receives the server's acknowledgement as a time_t. TaskManager.Initialise assigns it.
        /// </summary>
        internal Action<long> OnTaskLogUploaded;

        #endregion

        #region IService Implementation

        string IService.ServiceName
        {
            get { return typeof(TaskService).FullName; }
        }

        #endregion

        #region IInitialiseService Implementation

        void IInitialiseService.Initialise()
        {
            taskManager = ExtensionLoader.LoadExtension<ITaskManager>("/OpenSplash/Tasks/TaskManager", typeof(TaskManager));
            taskManager.Initialise();
        }

        #endregion

        #region IRequestResponseService Implementation

        Request IRequestResponseService.GetRequest()
        {
            return new TaskRequest
            {
                TaskLogs = (from x in taskManager.LoadTaskLogs()
                            select new Common.TaskLog
                            {
                                // Each stored log is sent with Status as the enum's number, so
                                // Success goes as 0 and Expired as 3.
                                TaskInstanceID = x.TaskInstanceID,
                                Ran = DateTimeUtil.ToTimeT(x.Ran),
                                Status = (int)x.Status,
                                Result = x.Result,
                                Exception = x.Exception
                            }).ToList()
            };
        }

        void IRequestResponseService.OnResponse(Response response)
        {
            var r = (TaskResponse)response;

            // On an error the stored tasks stay and the logs are sent again next time.
            if (r.HasError)
                return;

            // A response with no task list saves an empty one, so the stored tasks are replaced by
            // none rather than kept.
            taskManager.SaveTasks((r.Tasks ?? new List<Common.Task>()).Select(t => new Objects.Task
            {
                TaskInstanceID = t.TaskInstanceID,
                TaskID = t.TaskID,
                Run = DateTimeUtil.FromTimeT(t.Run),
                Immediately = t.Immediately,
                Parameters = t.Parameters
            }).ToList());

            // Raised only after the tasks are saved; with no handler assigned, the acknowledged
            // value is dropped.
            if (OnTaskLogUploaded != null)
                OnTaskLogUploaded(r.Logged);
        }

        #endregion

        #region Dispose

        public void Dispose()
        {
            // A second call returns here, so the manager is disposed at most once.
            if (this.disposed)
                return;

            // Disposing before Initialise finds no manager and only sets the flag.
            if (this.taskManager != null)
                this.taskManager.Dispose();

            this.disposed = true;
        }

        #endregion
    }
}
