/*
 * The kinds of media a design can hold.
 */
namespace OpenSplash.Library
{
    public enum MediaType
    {
        Image,
        Video,
        Shockwave,
        Url
    }
}
