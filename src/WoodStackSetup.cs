/*
 * Turns configured pile prefabs into public, guard-stone checked storage containers and tracks
 * which single item each pile stores. Apply parses the map, adds a Container to each named
 * networked prefab that lacks one, and swaps in a table from the prefab hash to the item. ItemFor
 * finds a live object's item through the prefab hash in its ZDO. RegisterInstance resolves that
 * item into a FilterRule and a max stack and attaches them to the inventory, where InfoFor and
 * RuleFor read them. Until Apply has filled the table, ItemFor finds nothing and RegisterInstance
 * records nothing.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using PeldeBex.Core;

namespace PeldeBex.ZoneStorage
{
    // Every mapped wood-pile piece becomes a container that stores its one item.
    internal static class WoodStackSetup
    {
        /// <summary>
        /// Keyed by the stable hash of the piece prefab name, which ItemFor compares with the
        /// prefab value of a ZDO.
        /// </summary>
        private static Dictionary<int, string> _itemByPiece = new Dictionary<int, string>();
        /// <summary>
        /// A weak table, so an entry goes away together with its inventory.
        /// </summary>
        private static readonly ConditionalWeakTable<Inventory, WoodStackInfo> ByInventory =
            new ConditionalWeakTable<Inventory, WoodStackInfo>();
        /// <summary>
        /// Width is clamped to 1..8 and height to 1..20, so a configured width of 12 gives 8.
        /// </summary>
        internal static int PileWidth => UnityEngine.Mathf.Clamp(Plugin.Cfg.WoodStackWidth.Value, 1, 8);
        internal static int PileHeight => UnityEngine.Mathf.Clamp(Plugin.Cfg.WoodStackHeight.Value, 1, 20);

        public static bool FeatureOn { get { return Plugin.On(Plugin.WoodStacks, Plugin.Cfg.WoodStacks); } }

        // Decorates the mapped prefabs of the given scene with a container.
        public static void Apply(ZNetScene scene)
        {
            if (scene == null) return;
            Dictionary<string, string> map = ItemFilter.ParseMap(
                Plugin.Cfg.WoodStackMap.Value,
                (string bad) => Log.Warning($"Ignored wood stack map entry '{bad}'."));
            // Built apart and assigned at the end, so entries from an earlier map do not survive a
            // new Apply.
            var itemByPiece = new Dictionary<int, string>();
            foreach (KeyValuePair<string, string> entry in map)
            {
                GameObject prefab = scene.GetPrefab(entry.Key);
                if (prefab == null)
                {
                    Log.Warning($"Wood stack piece '{entry.Key}' is not in this game version; skipped.");
                    continue;
                }
                // Recorded before the container check, so a prefab that already has a container
                // still maps to its item.
                itemByPiece[entry.Key.GetStableHashCode()] = entry.Value;
                if (prefab.GetComponent<Container>() != null) continue; // a container set owns the pile
                if (prefab.GetComponent<ZNetView>() == null)
                {
                    Log.Warning($"'{entry.Key}' is not a networked piece and cannot be storage; skipped.");
                    // Dropped again because this prefab cannot become storage.
                    itemByPiece.Remove(entry.Key.GetStableHashCode());
                    continue;
                }
                Piece piece = prefab.GetComponent<Piece>();
                // The component is added to the prefab itself, so objects spawned from it
                // afterwards carry the container.
                Container container = prefab.AddComponent<Container>();
                container.m_name = piece != null ? piece.m_name : entry.Key;
                container.m_width = PileWidth; // only a NEW pile starts this size; grown ones keep theirs
                container.m_height = PileHeight;
                container.m_privacy = Container.PrivacySetting.Public;
                container.m_checkGuardStone = true;
                Log.Debug($"'{entry.Key}' now stores {entry.Value}.");
            }
            _itemByPiece = itemByPiece;
        }

        public static string ItemFor(ZNetView view)
        {
            ZDO zdo = view != null ? view.GetZDO() : null;
            // Null when the view or its ZDO is missing or the prefab is not mapped.
            return zdo != null && _itemByPiece.TryGetValue(zdo.GetPrefab(), out string item) ? item : null;
        }

        // Records the stack rule of a wood-pile container; an earlier record
        // for the same inventory is replaced.
        public static void RegisterInstance(Container container)
        {
            Inventory inventory = container.GetInventory();
            string item = ItemFor(container.m_nview);
            // Containers that are not piles, or that have no inventory, get no record.
            if (inventory == null || item == null) return;
            var info = new WoodStackInfo();
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
            ItemDrop itemDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (itemDrop == null)
            {
                // A missing item leaves a rule without a shared name.
                Log.Warning($"Wood stack item '{item}' does not exist; this stack accepts nothing.");
                info.Rule = new FilterRule(item, null);
            }
            else
            {
                info.Rule = new FilterRule(item, itemDrop.m_itemData.m_shared.m_name);
                info.MaxStack = itemDrop.m_itemData.m_shared.m_maxStackSize;
            }
            // The table's Add throws on an existing key, so any earlier record is removed first.
            ByInventory.Remove(inventory);
            ByInventory.Add(inventory, info);
        }

        public static WoodStackInfo InfoFor(Inventory inventory)
        {
            // Null for a null inventory or one that never registered, which is how callers tell a
            // chest from a pile.
            return inventory != null && ByInventory.TryGetValue(inventory, out WoodStackInfo info) ? info : null;
        }

        public static FilterRule RuleFor(Inventory inventory)
        {
            return InfoFor(inventory)?.Rule;
        }
    }

    internal sealed class WoodStackInfo
    {
        public FilterRule Rule;
        /// <summary>
        /// Stays 1 when the stored item could not be found.
        /// </summary>
        public int MaxStack = 1;
    }
}
