using System;

namespace OpenSplash.Tasks.Objects
{
    /// <summary>
    /// A task instance as the server sent it.
    /// </summary>
    internal class Task : ITask
    {
        public Guid TaskInstanceID { get; set; }
        public string TaskID { get; set; }
        public DateTime Run { get; set; }
        public bool Immediately { get; set; }
        public string Parameters { get; set; }
    }
}
