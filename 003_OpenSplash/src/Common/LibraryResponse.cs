namespace OpenSplash.Common
{
    using System.Runtime.Serialization;

    /// <summary>
    /// Count the server reports for the play logs it accepted.
    /// </summary>
    [DataContract]
    public sealed class LibraryResponse : BasePlayerResponse
    {
        [DataMember]
        public long Played { get; set; }
    }
}
