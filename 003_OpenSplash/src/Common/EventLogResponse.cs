namespace OpenSplash.Common
{
    using System.Runtime.Serialization;

    /// <summary>
    /// Count the server reports for the event logs it accepted.
    /// </summary>
    [DataContract]
    public sealed class EventLogResponse : BaseOpenSplashResponse
    {
        [DataMember]
        public long Logged { get; set; }
    }
}
