namespace OpenSplash.Common
{
    using System.Runtime.Serialization;

    /// <summary>
    /// The server's acknowledgement, a time_t: the event logs logged up to it are done.
    /// </summary>
    [DataContract]
    public sealed class EventLogResponse : BaseOpenSplashResponse
    {
        [DataMember]
        public long Logged { get; set; }
    }
}
