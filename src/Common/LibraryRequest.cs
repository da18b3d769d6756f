/*
 * Uploads a batch of play logs; LibraryResponse answers with a single acknowledgement time.
 */
namespace OpenSplash.Common
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract]
    public sealed class LibraryRequest : BasePlayerRequest
    {
        [DataMember]
        public List<PlayLog> PlayLogs { get; set; }
    }
}
