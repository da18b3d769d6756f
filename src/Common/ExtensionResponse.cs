/*
 * Mirrors ExtensionRequest field for field: a provider key Guid, a version int and a string
 * payload, on the player response base.
 */
namespace OpenSplash.Common
{
    using System;
    using System.Runtime.Serialization;

    [DataContract]
    public sealed class ExtensionResponse : BasePlayerResponse
    {
        [DataMember]
        public Guid RequestResponseProviderKey { get; set; }

        [DataMember]
        public int Version { get; set; }

        [DataMember]
        public string Payload { get; set; }
    }
}
