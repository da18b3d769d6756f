/*
 * Carries event sources and event logs to the server as two separate lists in one request.
 */
namespace OpenSplash.Common
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract]
    public sealed class EventLogRequest : BaseOpenSplashRequest
    {
        [DataMember]
        public List<EventSource> EventSources { get; set; }

        [DataMember]
        public List<EventLog> EventLogs { get; set; }
    }
}
