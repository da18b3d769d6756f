/*
 * Declares no members, so it sends only what BasePlayerRequest carries.
 */
namespace OpenSplash.Common
{
    using System.Runtime.Serialization;

    [DataContract]
    public sealed class PlaylistRequest : BasePlayerRequest
    {
    }
}
