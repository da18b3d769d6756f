/*
 * Schedules persisted task instances through the kernel scheduler, runs them with registered
 * handlers, and records each outcome in a task log. Initialise reads the last log-upload mark,
 * registers handlers loaded as extensions, schedules once, and then reschedules after each
 * error-free network check-in. Each scheduling pass compares the CoreTasks rows with the pending
 * jobs. It cancels jobs whose row has gone, expires rows more than 72 hours late, and submits the
 * rest as one-shot jobs. The kernel then calls ExecuteTask, which decodes the row's JSON
 * parameters, runs the handler and writes one log row. Database access and the pending-job map are
 * guarded by one shared lock.
 */
namespace OpenSplash.Tasks
{
    #region Namespaces

    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Reflection;
    using OpenSplash.Addins;
    using OpenSplash.DataAccess;
    using OpenSplash.Kernel;
    using OpenSplash.Logging;
    using OpenSplash.Network;
    using OpenSplash.ServiceStack;
    using OpenSplash.Tasks.Objects;
    using OpenSplash.Utils;

    #endregion Namespaces

    /// <summary>
    /// Works through one data-access object, created in the constructor and released by Dispose.
    /// Two in-memory maps hold its state: registered handlers keyed by task ID string, and pending
    /// kernel jobs keyed by task instance GUID.
    /// </summary>
    internal class TaskManager : ITaskManager, IDisposable
    {
        #region Fields

        // Last time task logs were uploaded.
        private DateTime? lastTaskLogUpload;
        /// <summary>
        /// Named after the declaring type, found by reflection when the type is initialised.
        /// </summary>
        private static readonly ILogger logger = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        // Loaded tasks.
        private Dictionary<string, ITask> tasks = new Dictionary<string, ITask>();

        // Currently-scheduled jobs.
        private Dictionary<Guid, KernelJob> scheduledJobs = new Dictionary<Guid, KernelJob>();

        // Another object to lock onto.
        private readonly object mutex = new Object();

        // The task database connection.
        private BaseDalc dalc;

        /// <summary>
        /// Set by Dispose(bool). The check-in handler reads it, so a disposed manager stops
        /// rescheduling.
        /// </summary>
        private bool disposed;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Intiailizes a new instance of the <see cref="TaskManager" /> class.
        /// </summary>
        public TaskManager()
        {
            // Initialise database connection.
            this.dalc = ServiceManager.DatabaseService.CreateDalc() as BaseDalc;
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Initialises this instance.
        /// </summary>
        public void Initialise()
        {
            // Get the last time the task logs were uploaded.
            this.lastTaskLogUpload = Hyena.DateTimeUtil.ToDateTime(
                this.dalc.Query<long>(
                "select value from CoreMetadata where Property = @Property",
                new List<IDbDataParameter>()
                {
                    this.dalc.CreateInParameter("@Property", DbType.String, "TaskManager.LastTaskLogUpload")
                }));

            // Create an instance of every command in the addin loader.
            foreach (ITask task in ExtensionLoader.LoadExtensions<ITask>("/OpenSplash/Services/Tasks"))
            {
                // Instance the command.
                try
                {
                    // RegisterTask throws when an ID is already registered. Catching here lets one
                    // faulty extension be logged and skipped while the rest still register.
                    this.RegisterTask(task);
                }
                catch (Exception ex)
                {
                    logger.Warn(string.Format("Error initialising command [{0}]", task.ID), ex);
                }
            }

            // Start main thread.
            this.Refresh();

            // Refresh every time we check in with the checkin thread.
            ServiceManager.NetworkService.OnCheckedIn += delegate(object s, CheckedInEventArgs a)
            {
                // Rescheduling is skipped when the check-in reported an error, and once disposed.
                if (!a.HasError && !this.disposed)
                {
                    // Each pass re-reads CoreTasks, so rows written by SaveTasks since the last
                    // pass are picked up here.
                    this.Refresh();
                }
            };

            // This is an assignment rather than an event subscription, so it replaces any handler
            // already set on the task service. The callback receives the upload time as a time_t.
            ServiceManager.TaskService.OnTaskLogUploaded = delegate(long upload)
            {
                // Taken because LoadTaskLogs reads the mark under the same lock.
                lock (this.mutex)
                {
                    DateTime uploadDate = Hyena.DateTimeUtil.FromTimeT(upload);

                    // The mark only moves forward. An upload equal to or older than the stored
                    // mark changes nothing, and a null mark compares as DateTime.MinValue, so the
                    // first report is taken.
                    if (uploadDate > this.lastTaskLogUpload.GetValueOrDefault())
                    {
                        // The mark is the lower bound LoadTaskLogs uses, so from now on only logs
                        // run after this upload are returned.
                        this.lastTaskLogUpload = uploadDate;
                        // Stored under the same property key that Initialise reads, so the mark
                        // survives a restart.
                        this.dalc.Execute(
                            "insert or replace into CoreMetadata ( Property, Value ) values ( @Property, @Value )",
                            new List<IDbDataParameter>()
                        {
                            this.dalc.CreateInParameter("@Property", DbType.String, "TaskManager.LastTaskLogUpload"),
                            this.dalc.CreateInParameter("@Value", DbType.String, upload),
                        });
                    }
                }
            };
        }

        /// <summary>
        /// A pass-through to ScheduleTasks. It is called once from Initialise and again after each
        /// error-free check-in.
        /// </summary>
        private void Refresh()
        {
            this.ScheduleTasks();
        }

        /// <summary>
        /// Returns the logs not yet uploaded, oldest first, keeping only rows whose Ran is strictly
        /// after the upload mark in time_t seconds. Example: with a mark of 1000, rows at 1000 and
        /// 1001 give only the 1001 row.
        /// </summary>
        public IEnumerable<ITaskLog> LoadTaskLogs()
        {
            lock (this.mutex)
            {
                return this.dalc.Query<TaskLogDataObject>(
                    "select TaskInstanceID, Ran, Status, Result, Exception from CoreTaskLog where Ran > @Ran",
                    new List<IDbDataParameter>()
                    {
                        this.dalc.CreateInParameter("@Ran", DbType.Int64, Hyena.DateTimeUtil.ToTimeT(this.lastTaskLogUpload.GetValueOrDefault()))
                    },
                    TaskLogDataObject.Read)
                    .Select(tldo => new TaskLog()
                    {
                        TaskInstanceID = tldo.TaskInstanceID,
                        Ran = Hyena.DateTimeUtil.ToDateTime(tldo.Ran),
                        Status = (Status)tldo.Status,
                        Result = tldo.Result,
                        Exception = tldo.Exception,
                    })
                    .OrderBy(tldo => tldo.Ran);
            }
        }

        /// <summary>
        /// Reads every CoreTasks row and converts Run from time_t to DateTime. ToList builds the
        /// list inside the lock, so callers can enumerate it many times; ScheduleTasks does so once
        /// per pending job and again while scheduling.
        /// </summary>
        private IEnumerable<Objects.ITask> LoadTasks()
        {
            lock (this.mutex)
            {
                return this.dalc.Query<TaskDataObject>(TaskDataObject.SelectSql, TaskDataObject.Read)
                    .Select(t => new Objects.Task()
                    {
                        TaskInstanceID = t.TaskInstanceID,
                        TaskID = t.TaskID,
                        Run = Hyena.DateTimeUtil.FromTimeT(t.Run),
                        Immediately = t.Immediately,
                        Parameters = t.Parameters,
                    })
                    .ToList<Objects.ITask>();
            }
        }

        /// <summary>
        /// Fetches one instance by GUID, or null when its row is gone. ExecuteTask treats null as
        /// cancelled.
        /// </summary>
        private Objects.ITask LoadTask(Guid taskInstanceID)
        {
            lock (this.mutex)
            {
                return this.dalc.Query<TaskDataObject>(
                    "select TaskInstanceID, TaskID, Run, Immediately, Parameters from CoreTasks where TaskInstanceID = @TaskInstanceID",
                    new List<IDbDataParameter>()
                    {
                        this.dalc.CreateInParameter("@TaskInstanceID", DbType.Guid, taskInstanceID)
                    },
                    TaskDataObject.Read)
                    .Select(tdo => new Objects.Task()
                    {
                        TaskInstanceID = tdo.TaskInstanceID,
                        TaskID = tdo.TaskID,
                        Run = Hyena.DateTimeUtil.FromTimeT(tdo.Run),
                        Immediately = tdo.Immediately,
                        Parameters = tdo.Parameters,
                    })
                    .FirstOrDefault();
            }
        }

        /// <summary>
        /// Returns the first log row for the instance, or null. ScheduleTasks treats null as never
        /// handled, and only such instances can be scheduled.
        /// </summary>
        private ITaskLog LoadTaskLog(Guid taskInstanceID)
        {
            lock (this.mutex)
            {
                return this.dalc.Query<TaskLogDataObject>(
                    "select TaskInstanceID, Ran, Status, Result, Exception from CoreTaskLog where TaskInstanceID = @TaskInstanceID",
                    new List<IDbDataParameter>()
                    {
                        this.dalc.CreateInParameter("@TaskInstanceID", DbType.Guid, taskInstanceID)
                    },
                    TaskLogDataObject.Read)
                    .Select(tldo => new TaskLog()
                    {
                        TaskInstanceID = tldo.TaskInstanceID,
                        Ran = Hyena.DateTimeUtil.ToDateTime(tldo.Ran),
                        Status = (Status)tldo.Status,
                        Result = tldo.Result,
                        Exception = tldo.Exception,
                    })
                    .FirstOrDefault();
            }
        }

        /// <summary>
        /// Writes one log row, converting Ran to time_t seconds and Status to its integer value.
        /// Its callers are ScheduleTasks, for cancelled and expired instances, and ExecuteTask.
        /// </summary>
        private void WriteTaskLog(ITaskLog log)
        {
            lock (this.mutex)
            {
                this.dalc.Update(
                    TaskLogDataObject.UpdateSql,
                    new List<TaskLogDataObject>
                {
                    new TaskLogDataObject()
                    {
                        TaskInstanceID = log.TaskInstanceID,
                        Ran = Hyena.DateTimeUtil.ToTimeT(log.Ran),
                        Status = (int)log.Status,
                        Result = log.Result,
                        Exception = log.Exception,
                    }
                },
                    TaskLogDataObject.GenerateParameters,
                    TaskLogDataObject.FillParameters);
            }
        }

        /// <summary>
        /// Saves the tasks to the task database.
        /// </summary>
        /// <param name="tasks">The collection of tasks to save.</param>
        public void SaveTasks(IEnumerable<Objects.ITask> tasks)
        {
            // Replaces the whole CoreTasks table with the given set. Nothing is scheduled here;
            // the next Refresh submits new rows and cancels jobs whose rows were dropped.
            lock (this.mutex)
            {
                IDbTransaction transaction = null;
                try
                {
                    transaction = this.dalc.StartTransaction();
                    this.dalc.Execute("delete from CoreTasks");
                    // For an empty sequence the insert is skipped, so committing leaves CoreTasks
                    // empty. The sequence is enumerated here and again by the Select passed to
                    // Update.
                    if (tasks.Any())
                    {
                        this.dalc.Update(
                            transaction,
                            TaskDataObject.UpdateSql,
                            tasks.Select(
                                 t => new TaskDataObject
                                 {
                                     TaskInstanceID = t.TaskInstanceID,
                                     TaskID = t.TaskID,
                                     Run = Hyena.DateTimeUtil.ToTimeT(t.Run),
                                     Immediately = t.Immediately,
                                     Parameters = t.Parameters,
                                 }),
                            TaskDataObject.GenerateParameters,
                            TaskDataObject.FillParameters);
                    }

                    this.dalc.CommitTransaction(transaction);
                }
                catch
                {
                    // Any failure in delete, insert or commit rolls back and rethrows, so the
                    // caller still sees the error.
                    this.dalc.RollbackTransaction(transaction);
                    throw;
                }
            }
        }

        // Schedule any relevant tasks.
        private void ScheduleTasks()
        {
            // LoadTasks, LoadTaskLog and WriteTaskLog take the same lock again on this thread. C#
            // locks are re-entrant, so these nested calls do not block.
            lock (this.mutex)
            {
                // The master task list.
                IEnumerable<Objects.ITask> loadedTasks = this.LoadTasks();

                // Canceled jobs.
                List<Guid> canceled = new List<Guid>();

                // Cancellations are collected first and applied afterwards, because removing
                // entries from a Dictionary while enumerating its Keys throws.
                foreach (Guid taskInstanceId in this.scheduledJobs.Keys)
                {
                    // A pending job is cancelled when its instance no longer appears in CoreTasks,
                    // for example after SaveTasks left it out.
                    if (!loadedTasks.Where(t => t.TaskInstanceID == taskInstanceId).Any())
                    {
                        canceled.Add(taskInstanceId);
                    }
                }

                canceled.ForEach(delegate(Guid c)
                {
                    logger.DebugFormat("Cancelling task [{0}]", c);
                    // Cancel is asked of the kernel job first, then the entry is dropped so the
                    // instance is no longer counted as pending.
                    this.scheduledJobs[c].Cancel();
                    this.scheduledJobs.Remove(c);
                    // Ran is left at its default here. This row also stops the instance from being
                    // scheduled again if it later reappears in CoreTasks.
                    this.WriteTaskLog(new TaskLog() { TaskInstanceID = c, Status = Status.Cancelled });
                });

                // Newly-scheduled jobs.
                foreach (Objects.ITask task in loadedTasks)
                {
                    // A task is scheduled only when no job for it is pending and it has no log row
                    // yet. Any logged outcome, including Expired, Cancelled or Failed, therefore stops
                    // it from being scheduled again.
                    if (!this.scheduledJobs.ContainsKey(task.TaskInstanceID) && this.LoadTaskLog(task.TaskInstanceID) == null)
                    {
                        // Temporary measures due to how zeolite handles missed tasks.
                        DateTime now = DateTime.Now;
                        // A task due 80 hours ago gives 80 > 72 and is logged Expired without
                        // running. One due 10 hours ago, exactly 72 hours ago, or in the future
                        // (negative hours) is scheduled.
                        if (now.Subtract(task.Run).TotalHours > 72)
                        {
                            // Too old, uh-oh
                            this.WriteTaskLog(new TaskLog() { TaskInstanceID = task.TaskInstanceID, Status = Status.Expired });
                        }
                        else
                        {
                            // Just fine. Schedule away.
                            KernelJob job = new KernelJob("TaskManagerExecuteTask") { JobId = task.TaskInstanceID.ToString() };

                            // Immediately ignores Run and fires 15 seconds from now; otherwise the
                            // job is due at Run. Either way it runs only once.
                            if (task.Immediately)
                            {
                                job.Run.From(DateTime.Now.AddSeconds(15)).Once();
                            }
                            else
                            {
                                job.Run.From(task.Run).Once();
                            }

                            logger.DebugFormat("Scheduling task [{0}]", task.TaskInstanceID);
                            // ExecuteTask is the kernel callback and parses JobId back into the
                            // instance GUID, so JobId must stay the GUID's string form.
                            OpenSplash.Kernel.Scheduling.Scheduler.SubmitJob(job, ExecuteTask);
                            // Recording the job makes the next pass see it as pending and skip it.
                            // ExecuteTask removes it when the run ends.
                            this.scheduledJobs.Add(task.TaskInstanceID, job);
                        }
                    }
                }
            }
        }

        // Include this task in the register.
        private void RegisterTask(ITask task)
        {
            // Duplicates are rejected before anything is changed, so a throw leaves the registry
            // as it was.
            if (tasks.ContainsKey(task.ID.ToString()))
            {
                throw new InvalidOperationException("Task ID must be unique");
            }

            // Handle common tasks.
            if (Enum.IsDefined(typeof(CommonTasks), task.ID.ToString()))
            {
                // Only IDs whose string form names a CommonTasks member get a built-in Execute
                // delegate here. Other tasks keep whatever Execute delegate they already carry.
                CommonTasks ct = (CommonTasks)Enum.Parse(typeof(CommonTasks), task.ID.ToString());
                switch (ct)
                {
                    case CommonTasks.ConfigurationGetValue:
                        {
                            task.Execute = this.ConfigurationGetValue;
                            break;
                        }

                    case CommonTasks.ConfigurationSetValue:
                        {
                            task.Execute = this.ConfigurationSetValue;
                            break;
                        }
                }
            }

            // Stored under TaskIDToString, which prefixes enum IDs with their type name.
            // ExecuteTask looks handlers up by the TaskID string saved in CoreTasks, so saved IDs
            // must use this same form.
            this.tasks.Add(this.TaskIDToString(task.ID), task);
        }

        private string TaskIDToString(object taskID)
        {
            if (taskID == null)
            {
                return null;
            }
            else
            {
                // An ID that is member Alpha of an enum N.E becomes "N.E.Alpha". A non-enum ID
                // such as the string "abc" stays "abc", and null gives null.
                if (taskID.GetType().IsEnum)
                {
                    return taskID.GetType().FullName + "." + taskID.ToString();
                }
                else
                {
                    return taskID.ToString();
                }
            }
        }

        // Called by the kernel.
        private void ExecuteTask(KernelJob job)
        {
            // JobId holds the instance GUID string set in ScheduleTasks.
            Guid taskInstanceId = new Guid(job.JobId);

            // Write task status.
            TaskLog log = new TaskLog() { TaskInstanceID = taskInstanceId, Ran = System.DateTime.Now };

            // Ran was taken before the handler runs, so the log records the start time, not the
            // finish time.
            try
            {
                // Get the task.
                Objects.ITask task = null;
                // Re-entrant with the lock LoadTask takes itself. The handler runs outside the
                // lock, so a long task does not block scheduling.
                lock (this.mutex)
                {
                    task = this.LoadTask(taskInstanceId);
                }

                if (task != null)
                {
                    // The handler is looked up by the TaskID saved from the server. An
                    // unregistered ID is recorded as Failed through the catch below.
                    if (this.tasks.ContainsKey(task.TaskID))
                    {
                        // Parameters must be a JSON object with string values, for example
                        // {"Name":"a","Key":"b"}. Malformed JSON throws here and is logged as
                        // Failed.
                        Dictionary<string, string> parameters = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(task.Parameters);
                        logger.InfoFormat("Executing task [{0}]", task.TaskID);
                        // The handler receives its own registered task object and the decoded
                        // parameters. Its returned string becomes the log's Result.
                        log.Result = this.tasks[task.TaskID].Execute(this.tasks[task.TaskID], parameters);
                        log.Status = Status.Success;
                    }
                    else
                    {
                        throw new TaskException("Unfamiliar task ID");
                    }
                }
                else
                {
                    // The instance was deleted from CoreTasks after it was scheduled, so it is
                    // logged as Cancelled rather than run.
                    log.Status = Status.Cancelled;
                }
            }
            catch (Exception ex)
            {
                // Every exception, whether from lookup, parsing or the handler, is logged as Failed
                // with its full text. It is never rethrown into the scheduler.
                log.Status = Status.Failed;
                // ex.ToString keeps the exception type, message, inner exceptions and stack trace
                // in the log.
                log.Exception = ex.ToString();
            }

            // We're done here.
            lock (this.mutex)
            {
                // Removing the job and writing its log happen under one lock. A concurrent
                // ScheduleTasks therefore never sees this instance with neither a pending job nor
                // a log row, and cannot submit it a second time.
                this.scheduledJobs.Remove(taskInstanceId);
                this.WriteTaskLog(log);
            }
        }

        /// <summary>
        /// Handler bound to CommonTasks.ConfigurationGetValue. The configuration value it returns
        /// becomes the task's logged Result.
        /// </summary>
        private string ConfigurationGetValue(ITask task, Dictionary<string, string> parameters)
        {
            Task.ValidateTaskParameters(task, parameters);
            // Name and Key are read with the dictionary indexer, which throws KeyNotFoundException
            // if either is absent. ExecuteTask then records that as Failed.
            return ServiceManager.ConfigurationService.GetValue(parameters["Name"], parameters["Key"]);
        }

        /// <summary>
        /// Handler bound to CommonTasks.ConfigurationSetValue. It needs Name, Key and Value; a
        /// missing one throws KeyNotFoundException, which is logged as Failed. It returns an empty
        /// string, so a successful set logs an empty Result.
        /// </summary>
        private string ConfigurationSetValue(ITask task, Dictionary<string, string> parameters)
        {
            Task.ValidateTaskParameters(task, parameters);
            ServiceManager.ConfigurationService.SetValue(parameters["Name"], parameters["Key"], parameters["Value"]);
            return string.Empty;
        }

        #region IDisposable members

        /// <summary>
        /// The finalizer is suppressed because the data-access object has already been released
        /// here.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void Dispose(bool disposing)
        {
            // Later calls return early, so the data-access object is disposed at most once.
            if (this.disposed)
            {
                return;
            }

            // Only an explicit Dispose touches the data-access object. When called from the
            // finalizer, that managed object may already have been finalised.
            if (disposing)
            {
                if (this.dalc != null)
                {
                    this.dalc.Dispose();
                }
            }

            // Setting the flag also makes the check-in handler stop calling Refresh.
            this.disposed = true;
        }

        #endregion IDisposable members

        #endregion Methods

        #region Finalizers

        /// <summary>
        /// Finalizes an instance of the <see cref="TaskManager" /> class.
        /// </summary>
        ~TaskManager()
        {
            // Passes false, so only the disposed flag is set.
            this.Dispose(false);
        }

        #endregion Finalizers

        #region Nested types

        /// <summary>
        /// Maps a CoreTasks row, with Run held as time_t seconds. Read builds one from a data
        /// record. GenerateParameters creates the empty parameters and ignores its instance
        /// argument; FillParameters then copies one object's values into them by name.
        /// </summary>
        private class TaskDataObject
        {
            internal static string SelectSql = @"select TaskInstanceID, TaskID, Run, Immediately, Parameters from CoreTasks";

            /// <summary>
            /// Insert or replace, matching the @ placeholders created by GenerateParameters.
            /// </summary>
            internal static string UpdateSql = @"insert or replace into CoreTasks (
                                                    TaskInstanceID, TaskID, Run, Immediately, Parameters ) values ( 
                                                    @TaskInstanceID, @TaskID, @Run, @Immediately, @Parameters )";

            #region Void members

            // Create a TaskDataObject.
            internal static Func<IDataRecord, TaskDataObject> Read = record => new TaskDataObject
            {
                TaskInstanceID = record.GetValue<Guid>("TaskInstanceID"),
                TaskID = record.GetValue<string>("TaskID"),
                Run = record.GetValue<int>("Run"),
                Immediately = record.GetValue<bool>("Immediately"),
                Parameters = record.GetValue<string>("Parameters"),
            };

            /// <summary>
            /// These names must match the lookups in FillParameters and the placeholders in
            /// UpdateSql.
            /// </summary>
            public static Func<TaskDataObject, IDalc, IEnumerable<IDbDataParameter>> GenerateParameters = (instance, dalc) => new List<IDbDataParameter>()
            {
                dalc.CreateInParameter("@TaskInstanceID", DbType.Guid),
                dalc.CreateInParameter("@TaskID", DbType.String),
                dalc.CreateInParameter("@Run", DbType.Int64),
                dalc.CreateInParameter("@Immediately", DbType.Boolean),
                dalc.CreateInParameter("@Parameters", DbType.String),
            };

            public static Action<TaskDataObject, IEnumerable<IDbDataParameter>> FillParameters = (instance, parameters) =>
            {
                // First throws InvalidOperationException if a name is missing from the list, so
                // both delegates must list the same names.
                parameters.Where(p => p.ParameterName == "@TaskInstanceID").First().Value = instance.TaskInstanceID;
                parameters.Where(p => p.ParameterName == "@TaskID").First().Value = instance.TaskID;
                parameters.Where(p => p.ParameterName == "@Run").First().Value = instance.Run;
                parameters.Where(p => p.ParameterName == "@Immediately").First().Value = instance.Immediately;
                parameters.Where(p => p.ParameterName == "@Parameters").First().Value = instance.Parameters;
            };

            #endregion Void members

            #region Properties declarations

            internal Guid TaskInstanceID { get; set; }

            internal string TaskID { get; set; }

            /// <summary>
            /// Seconds as time_t, converted by FromTimeT and ToTimeT in the manager.
            /// </summary>
            internal long Run { get; set; }

            internal bool Immediately { get; set; }

            internal string Parameters { get; set; }

            #endregion Properties declarations
        }

        /// <summary>
        /// Maps a CoreTaskLog row. Ran is time_t seconds and Status is the integer value of the
        /// Status enum, cast back to Status when read.
        /// </summary>
        private class TaskLogDataObject
        {
            internal static string SelectSql = @"select TaskInstanceID, Ran, Status, Result, Exception from CoreTaskLog";

            internal static string UpdateSql = @"insert or replace into CoreTaskLog (
                                                    TaskInstanceID, Ran, Status, Result, Exception ) values ( 
                                                    @TaskInstanceID, @Ran, @Status, @Result, @Exception )";

            #region Void members

            // Create a TaskLogDataObject.
            internal static Func<IDataRecord, TaskLogDataObject> Read = record => new TaskLogDataObject
            {
                TaskInstanceID = record.GetValue<Guid>("TaskInstanceID"),
                Ran = record.GetValue<long>("Ran"),
                Status = record.GetValue<int>("Status"),
                Result = record.GetValue<string>("Result"),
                Exception = record.GetValue<string>("Exception"),
            };

            /// <summary>
            /// Same pattern as TaskDataObject.GenerateParameters. These names must match
            /// FillParameters and UpdateSql.
            /// </summary>
            public static Func<TaskLogDataObject, IDalc, IEnumerable<IDbDataParameter>> GenerateParameters = (instance, dalc) => new List<IDbDataParameter>()
            {
                dalc.CreateInParameter("@TaskInstanceID", DbType.Guid),
                dalc.CreateInParameter("@Ran", DbType.Int64),
                dalc.CreateInParameter("@Status", DbType.Int32),
                dalc.CreateInParameter("@Result", DbType.String),
                dalc.CreateInParameter("@Exception", DbType.String),
            };

            public static Action<TaskLogDataObject, IEnumerable<IDbDataParameter>> FillParameters = (instance, parameters) =>
            {
                parameters.Where(p => p.ParameterName == "@TaskInstanceID").First().Value = instance.TaskInstanceID;
                parameters.Where(p => p.ParameterName == "@Ran").First().Value = instance.Ran;
                // Status is written as the int stored by WriteTaskLog, matching the Int32
                // parameter type.
                parameters.Where(p => p.ParameterName == "@Status").First().Value = instance.Status;
                parameters.Where(p => p.ParameterName == "@Result").First().Value = instance.Result;
                parameters.Where(p => p.ParameterName == "@Exception").First().Value = instance.Exception;
            };

            #endregion Void members

            #region Properties declarations

            internal Guid TaskInstanceID { get; set; }

            /// <summary>
            /// Seconds as time_t. LoadTaskLogs compares this value with the upload mark.
            /// </summary>
            internal long Ran { get; set; }

            internal int Status { get; set; }

            internal string Result { get; set; }

            internal string Exception { get; set; }

            #endregion Properties declarations
        }

        #endregion Nested types
    }
}
