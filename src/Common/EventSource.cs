/*
 * Names an event source; EventLog entries point to it through a SourceID Guid of the same name.
 */
namespace OpenSplash.Common
{
    using System;
    using System.Runtime.Serialization;

    [DataContract(Namespace = "http://schemas.signage.example/player/")]
    public sealed class EventSource : BaseDataTransferObject
    {
        [DataMember]
        public Guid SourceID { get; set; }

        [DataMember]
        public string Name { get; set; }
    }
}
