/*
 * Records plays of one design: DesignID names it, BookingID may be null, and Played holds a list
 * of long values.
 */
namespace OpenSplash.Common
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract(Namespace = "http://schemas.signage.example/player/")]
    public sealed class PlayLog : BaseDataTransferObject
    {
        [DataMember]
        public Guid DesignID { get; set; }

        [DataMember]
        public Guid? BookingID { get; set; }

        [DataMember]
        public IList<long> Played { get; set; }
    }
}
