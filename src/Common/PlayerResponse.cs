/*
 * Check-in reply carrying a skip flag, the player's variables and the server clock, serialized in
 * the fixed Order given.
 */
namespace OpenSplash.Common
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract]
    public sealed class PlayerResponse : BasePlayerResponse
    {
        [DataMember(Order = 0)]
        public bool SkipProcessingOfCheckIn { get; set; }

        [DataMember(Order = 1)]
        public List<PlayerVariable> PlayerVariables { get; set; }

        /// <summary>
        /// The server's clock, as a time_t.
        /// </summary>
        [DataMember(Order = 2)]
        public long ServerUtc { get; set; }
    }
}
