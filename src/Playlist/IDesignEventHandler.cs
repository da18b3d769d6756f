/*
 * Handles a design event, receiving the event itself as its argument.
 */
namespace OpenSplash.Playlist
{
    public interface IDesignEventHandler
    {
        void HandleDesignEvent(IDesignEvent designEvent);
    }
}
