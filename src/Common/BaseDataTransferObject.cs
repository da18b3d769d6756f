namespace OpenSplash.Common
{
    using System;
    using System.Runtime.Serialization;
    using Agatha.Common;

    /// <summary>
    /// Base of the data objects nested in requests and responses.
    /// </summary>
    [DataContract]
    public abstract class BaseDataTransferObject
    {
    }

    /// <summary>
    /// Every request of the player carries its identity and its clock, stamped just before the
    /// batch is sent.
    /// </summary>
    [DataContract]
    public abstract class BaseOpenSplashRequest : Request
    {
        [DataMember]
        public Guid PlayerID { get; set; }

        /// <summary>
        /// Minutes east of UTC.
        /// </summary>
        [DataMember]
        public int UtcOffset { get; set; }

        /// <summary>
        /// The player's local time as a time_t.
        /// </summary>
        [DataMember]
        public long LocalTime { get; set; }
    }

    /// <summary>
    /// HasError is the server's own flag, apart from any exception details in the response.
    /// </summary>
    [DataContract]
    public abstract class BaseOpenSplashResponse : Response
    {
        [DataMember]
        public bool HasError { get; set; }
    }

    [DataContract]
    public abstract class BasePlayerRequest : BaseOpenSplashRequest
    {
        /// <summary>
        /// An empty request asks the server for nothing.
        /// </summary>
        [DataMember]
        public bool IsEmpty { get; set; }

        /// <summary>
        /// Whether the server must process this request whatever it would otherwise decide.
        /// </summary>
        public virtual bool IsRequestProcessingForced()
        {
            return false;
        }
    }

    [DataContract]
    public abstract class BasePlayerResponse : BaseOpenSplashResponse
    {
    }

    /// <summary>
    /// Names the provider key of an extension's requests and responses.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class RequestResponseProviderKeyAttribute : Attribute
    {
        public Guid RequestResponseProviderKey { get; private set; }

        public RequestResponseProviderKeyAttribute(string requestResponseProviderKey)
        {
            this.RequestResponseProviderKey = new Guid(requestResponseProviderKey);
        }
    }
}
