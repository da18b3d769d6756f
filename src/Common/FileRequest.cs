/*
 * Asks for one chunk of a file by its Guid, a chunk size and a chunk index; FileResponse carries
 * the bytes back.
 */
namespace OpenSplash.Common
{
    using System;
    using System.Runtime.Serialization;

    [DataContract]
    public sealed class FileRequest : BaseOpenSplashRequest
    {
        [DataMember]
        public Guid FileID { get; set; }

        [DataMember]
        public int ChunkSize { get; set; }

        [DataMember]
        public int ChunkIndex { get; set; }
    }
}
