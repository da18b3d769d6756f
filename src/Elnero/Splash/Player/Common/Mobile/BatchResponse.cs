/*
 * Data contract that groups one response of each kind (player, layout, playlist, library, event
 * log and task) and matches BatchRequest, so that replies come back in a single serialized
 * message. Any member can be left null.
 */
using OpenSplash.Logging;
using System.Runtime.Serialization;

namespace Elnero.Splash.Player.Common.Mobile
{
	[DataContract]
	public class BatchResponse 
	{
		[DataMember]
		public OpenSplash.Common.PlayerResponse PlayerResponse { get; set; }
		[DataMember]
		public OpenSplash.Common.LayoutResponse LayoutResponse { get; set; }
		[DataMember]
		public OpenSplash.Common.PlaylistResponse PlaylistResponse { get; set; }
		[DataMember]
		public OpenSplash.Common.LibraryResponse LibraryResponse { get; set; }
		[DataMember]
		public OpenSplash.Common.EventLogResponse EventLogResponse { get; set; }
		[DataMember]
		public OpenSplash.Common.TaskResponse TaskResponse { get; set; }
	}
}
