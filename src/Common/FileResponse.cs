/*
 * Returns one chunk as its bytes, a Length count and a LastChunk flag that a caller can loop on
 * until it is set.
 */
namespace OpenSplash.Common
{
    using System.Runtime.Serialization;

    [DataContract]
    public sealed class FileResponse : BaseOpenSplashResponse
    {
        [DataMember]
        public byte[] Bytes { get; set; }

        [DataMember]
        public int Length { get; set; }

        [DataMember]
        public bool LastChunk { get; set; }
    }
}
