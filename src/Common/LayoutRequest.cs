/*
 * Reports the player's attached displays as a sequence of Display records, each giving size,
 * position, device name and whether it is the primary one.
 */
namespace OpenSplash.Common
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract]
    public sealed class LayoutRequest : BasePlayerRequest
    {
        [DataMember]
        public IEnumerable<Display> Displays { get; set; }
    }

    /// <summary>
    /// Uses the player contract namespace but, unlike most records here, has no base class.
    /// </summary>
    [DataContract(Namespace = "http://schemas.signage.example/player/")]
    public sealed class Display
    {
        [DataMember]
        public int Height { get; set; }

        [DataMember]
        public int Width { get; set; }

        [DataMember]
        public int X { get; set; }

        [DataMember]
        public int Y { get; set; }

        [DataMember]
        public string DeviceName { get; set; }

        [DataMember]
        public bool Primary { get; set; }
    }
}
