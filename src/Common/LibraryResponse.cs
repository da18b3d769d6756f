namespace OpenSplash.Common
{
    using System.Runtime.Serialization;

    /// <summary>
    /// The server's acknowledgement, a time_t: the play logs played before it are done.
    /// </summary>
    [DataContract]
    public sealed class LibraryResponse : BasePlayerResponse
    {
        [DataMember]
        public long Played { get; set; }
    }
}
