/*
 * Data contract that groups one request of each kind (player, layout, playlist, library, event log
 * and task) so that they can be sent in a single serialized message. Any member can be left null.
 */
using OpenSplash.Logging;
using System.Runtime.Serialization;

namespace Elnero.Splash.Player.Common.Mobile
{
	[DataContract]
	public class BatchRequest 
	{
		[DataMember]
		public OpenSplash.Common.PlayerRequest PlayerRequest { get; set; }
		[DataMember]
		public OpenSplash.Common.LayoutRequest LayoutRequest { get; set; }
		[DataMember]
		public OpenSplash.Common.PlaylistRequest PlaylistRequest { get; set; }
		[DataMember]
		public OpenSplash.Common.LibraryRequest LibraryRequest { get; set; }
		[DataMember]
		public OpenSplash.Common.EventLogRequest EventLogRequest { get; set; }
		[DataMember]
		public OpenSplash.Common.TaskRequest TaskRequest { get; set; }
	}
}
