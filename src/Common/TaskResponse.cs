/*
 * Hands the player a list of tasks along with a long Logged value. TaskLog records refer back to a
 * Task through TaskInstanceID.
 */
namespace OpenSplash.Common
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;

    [DataContract]
    public sealed class TaskResponse : BaseOpenSplashResponse
    {
        [DataMember]
        public List<Task> Tasks { get; set; }

        [DataMember]
        public long Logged { get; set; }

        /// <summary>
        /// False for a null or empty Tasks list.
        /// </summary>
        public bool HasTasks
        {
            get { return this.Tasks != null && this.Tasks.Any(); }
        }
    }

    /// <summary>
    /// TaskInstanceID is a Guid per instance and TaskID a string, so nothing here stops several
    /// instances from sharing one TaskID.
    /// </summary>
    [DataContract(Namespace = "http://schemas.signage.example/player/")]
    public sealed class Task : BaseDataTransferObject
    {
        [DataMember]
        public Guid TaskInstanceID { get; set; }

        [DataMember]
        public string TaskID { get; set; }

        [DataMember]
        public long Run { get; set; }

        [DataMember]
        public bool Immediately { get; set; }

        [DataMember]
        public string Parameters { get; set; }
    }

    /// <summary>
    /// Result and Exception are strings and Status is an int, with no status values defined here.
    /// </summary>
    [DataContract(Namespace = "http://schemas.signage.example/player/")]
    public sealed class TaskLog : BaseDataTransferObject
    {
        [DataMember]
        public Guid TaskInstanceID { get; set; }

        [DataMember]
        public long Ran { get; set; }

        [DataMember]
        public int Status { get; set; }

        [DataMember]
        public string Result { get; set; }

        [DataMember]
        public string Exception { get; set; }
    }
}
