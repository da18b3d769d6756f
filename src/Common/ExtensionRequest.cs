/*
 * Carries a string payload addressed by a provider key Guid and a version int; ExtensionResponse
 * returns the same three fields.
 */
namespace OpenSplash.Common
{
    using System;
    using System.Runtime.Serialization;

    [DataContract]
    public sealed class ExtensionRequest : BasePlayerRequest
    {
        [DataMember]
        public Guid RequestResponseProviderKey { get; set; }

        [DataMember]
        public int Version { get; set; }

        [DataMember]
        public string Payload { get; set; }
    }
}
