using System;
using System.Collections.Generic;
using System.Linq;

namespace OpenSplash.Playlist
{
    /// <summary>
    /// Plays the designs of a bundle in turn, in bundle order, one per spot, leaving out those
    /// not to be played or not valid now. Each zone has its own selector.
    /// </summary>
    public class DesignSelector : IDesignSelector
    {
        private readonly Dictionary<Guid, int> next = new Dictionary<Guid, int>();

        public Guid ZoneID { get; private set; }

        public DesignSelector(Guid zoneID)
        {
            ZoneID = zoneID;
        }

        public IDesign Select(IEnumerable<IDesign> bundle)
        {
            return Choose(bundle, true);
        }

        public IDesign Peek(IEnumerable<IDesign> bundle)
        {
            return Choose(bundle, false);
        }

        private IDesign Choose(IEnumerable<IDesign> bundle, bool advance)
        {
            var now = DateTime.UtcNow;
            var playable = bundle.Where(d => !d.DoNotPlay
                                             && (!d.ValidFromUtc.HasValue || d.ValidFromUtc.Value <= now)
                                             && (!d.ValidUntilUtc.HasValue || d.ValidUntilUtc.Value > now))
                                 .OrderBy(d => d.BundleOrder)
                                 .ToList();
            if (!playable.Any())
                return null;

            lock (next)
            {
                var bundleID = playable[0].BundleID;
                int index;
                next.TryGetValue(bundleID, out index);
                var design = playable[index % playable.Count];
                if (advance)
                    next[bundleID] = (index + 1) % playable.Count;
                return design;
            }
        }
    }
}
