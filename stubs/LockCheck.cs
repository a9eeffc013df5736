// Stand-in for another mod's item lock, not that mod: a static IsLocked over the stacks a player
// locked, for binding the plug-in's lock check in the example and the tests.
using System.Collections.Generic;

namespace StandIn
{
    public static class LockCheck
    {
        public static readonly HashSet<ItemDrop.ItemData> Locked = new HashSet<ItemDrop.ItemData>();

        public static bool IsLocked(ItemDrop.ItemData item) { return Locked.Contains(item); }
    }
}
