/*
 * A named string value with its own Guid, returned in PlayerResponse.PlayerVariables; it derives
 * from BasePlayerResponse, not BaseDataTransferObject.
 */
namespace OpenSplash.Common
{
    using System;
    using System.Runtime.Serialization;

    [DataContract]
    public sealed class PlayerVariable : BasePlayerResponse 
    {
        [DataMember]
        public Guid PlayerVariableID { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Value { get; set; }
    }
}
