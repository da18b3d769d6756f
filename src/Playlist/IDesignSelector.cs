/*
 * Chooses a design from a bundle, through either Select or Peek.
 */
using System.Collections.Generic;

namespace OpenSplash.Playlist
{
    public interface IDesignSelector
    {
        IDesign Select(IEnumerable<IDesign> bundle);
        IDesign Peek(IEnumerable<IDesign> bundle);
    }
}
