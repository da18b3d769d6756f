using System;

namespace OpenSplash.Tasks
{
    /// <summary>
    /// The outcome of one run of a task instance.
    /// </summary>
    internal class TaskLog : ITaskLog
    {
        public Guid TaskInstanceID { get; set; }
        public DateTime Ran { get; set; }
        public Status Status { get; set; }
        public string Result { get; set; }
        public string Exception { get; set; }
    }
}
