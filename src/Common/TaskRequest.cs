/*
 * Uploads a batch of task logs, each reporting on one task instance.
 */
namespace OpenSplash.Common
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract]
    public sealed class TaskRequest : BaseOpenSplashRequest
    {
        [DataMember]
        public List<TaskLog> TaskLogs { get; set; }
    }
}
