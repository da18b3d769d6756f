/*
 * Serializable record of one logged event, sent under the player contract namespace; SourceID ties
 * it to an EventSource, and Data and Exception travel as plain strings.
 */
namespace OpenSplash.Common
{
    using System;
    using System.Runtime.Serialization;

    [DataContract(Namespace = "http://schemas.signage.example/player/")]
    public sealed class EventLog : BaseDataTransferObject
    {
        [DataMember]
        public Guid EventID { get; set; }

        [DataMember]
        public Guid SourceID { get; set; }

        [DataMember]
        public int Log { get; set; }

        [DataMember]
        public int Level { get; set; }

        [DataMember]
        public int Code { get; set; }

        [DataMember]
        public string Data { get; set; }

        [DataMember]
        public string Exception { get; set; }

        /// <summary>
        /// A long rather than a DateTime, so both ends must agree on its epoch and unit.
        /// </summary>
        [DataMember]
        public long LoggedUtc { get; set; }
    }
}
