/*
 * Check-in request identifying the player by API version, hardware key and MAC address, with
 * members serialized in the fixed Order given.
 */
namespace OpenSplash.Common
{
    using System.Runtime.Serialization;

    [DataContract(Name = "PlayerRequest")]
    public sealed class PlayerRequest : BasePlayerRequest
    {
        [DataMember(Order = 0)]
        public string APIVersion { get; set; }

        [DataMember(Order = 1)]
        public string HardwareKey { get; set; }

        [DataMember(Order = 2)]
        public string MACAddress { get; set; }

        [DataMember(Order = 3)]
        public bool MustCreateConfigurationTasks { get; set; }

        /// <summary>
        /// Returns MustCreateConfigurationTasks, so the base's forced-processing check follows that
        /// flag.
        /// </summary>
        public override bool IsRequestProcessingForced()
        {
            return this.MustCreateConfigurationTasks;
        }
    }
}
