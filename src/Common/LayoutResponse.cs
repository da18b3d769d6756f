/*
 * Returns the screen layout as a tree: the response holds Faces, each Face holds Zones, and both
 * carry a Guid plus integer position and size. HasFaces reports whether any faces came back at
 * all.
 */
namespace OpenSplash.Common
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;

    [DataContract]
    public sealed class LayoutResponse : BasePlayerResponse
    {
        [DataMember]
        public List<Face> Faces { get; set; }

        /// <summary>
        /// False both when Faces is null and when it is an empty list, so callers need one check
        /// instead of two.
        /// </summary>
        public bool HasFaces { get { return Faces != null && Faces.Any(); } }
    }

    [DataContract(Namespace = "http://schemas.signage.example/player/")]
    public sealed class Face : BaseDataTransferObject
    {
        [DataMember]
        public Guid FaceID { get; set; }

        [DataMember]
        public int Height { get; set; }

        [DataMember]
        public int Width { get; set; }

        [DataMember]
        public int X { get; set; }

        [DataMember]
        public int Y { get; set; }

        [DataMember]
        public List<Zone> Zones { get; set; }
    }

    /// <summary>
    /// Zone's contract has no explicit namespace, so its XML namespace comes from the CLR namespace
    /// rather than the player one Face uses.
    /// </summary>
    [DataContract]
    public sealed class Zone : BaseDataTransferObject
    {
        [DataMember]
        public Guid ZoneID { get; set; }

        [DataMember]
        public int Height { get; set; }

        [DataMember]
        public int Width { get; set; }

        [DataMember]
        public int X { get; set; }

        [DataMember]
        public int Y { get; set; }

        [DataMember]
        public bool EnableSynchronization { get; set; }

        [DataMember]
        public Guid? SynchronizationMasterID { get; set; }

        [DataMember]
        public bool EnableTransitions { get; set; }

        [DataMember]
        public int TransitionDurationMs { get; set; }
    }
}
