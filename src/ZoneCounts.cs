using System.Collections.Generic;

namespace PeldeBex.ZoneStorage
{
    // Zone contents for the hover tooltips, cached per zone for a short time,
    // so a burst of asks about the same zone walks the containers once.
    internal static class ZoneCounts
    {
        /// <summary>
        /// Measured in unscaled time, so entries still expire while the game is paused.
        /// </summary>
        private const float MaxAge = 0.3f;

        private sealed class Entry
        {
            public float Time;
            public Dictionary<string, int> Counts;
        }

        private static readonly Dictionary<int, Entry> Cache = new Dictionary<int, Entry>();

        // Called when a container registers.
        public static void Invalidate()
        {
            Cache.Clear();
        }

        // Pullable items of the given name in the zone's eligible sources.
        public static int Get(Player player, ZoneSet zones, string sharedName)
        {
            if (zones.IsEmpty) return 0;
            // The same stations in the same order give the same key, so repeated hovers over one
            // zone hit one entry.
            int key = zones.Key();
            float now = UnityEngine.Time.unscaledTime;
            if (!Cache.TryGetValue(key, out Entry entry) || now - entry.Time > MaxAge)
            {
                // More than 32 cached zones clears the whole cache rather than evicting one entry.
                if (Cache.Count > 32) Cache.Clear(); // every queued place under the cursor, bounded
                entry = new Entry { Time = now, Counts = new Dictionary<string, int>() };
                foreach (SourceInfo source in SourceFinder.Find(player, zones))
                    foreach (ItemDrop.ItemData item in source.Container.GetInventory().GetAllItems())
                    {
                        // Each stack is tested against its own name, so every pullable stack is
                        // counted under that name.
                        if (!SourceFinder.IsPullable(item, item.m_shared.m_name)) continue;
                        entry.Counts.TryGetValue(item.m_shared.m_name, out int held);
                        entry.Counts[item.m_shared.m_name] = held + item.m_stack;
                    }
                Cache[key] = entry;
            }
            entry.Counts.TryGetValue(sharedName, out int count);
            return count;
        }
    }
}
