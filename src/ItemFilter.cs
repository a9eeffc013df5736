using System;
using System.Collections.Generic;

namespace PeldeBex.ZoneStorage
{
    // A mapped piece stores items that match either its prefab name or its shared name.
    internal sealed class FilterRule
    {
        public string PrefabName { get; }
        public string SharedName { get; }

        public FilterRule(string prefabName, string sharedName)
        {
            PrefabName = prefabName;
            SharedName = sharedName;
        }

        /// <summary>
        /// An empty or null item name never matches, even when the rule's own name is empty too.
        /// The comparison is ordinal, so case matters.
        /// </summary>
        public bool AcceptsShared(string itemSharedName)
        {
            return !string.IsNullOrEmpty(itemSharedName)
                && string.Equals(itemSharedName, SharedName, StringComparison.Ordinal);
        }

        public bool AcceptsPrefab(string itemPrefabName)
        {
            return !string.IsNullOrEmpty(itemPrefabName)
                && string.Equals(itemPrefabName, PrefabName, StringComparison.Ordinal);
        }

        // True when either the shared name or the prefab name matches.
        public bool Accepts(string itemSharedName, string itemPrefabName)
        {
            return AcceptsShared(itemSharedName) || AcceptsPrefab(itemPrefabName);
        }
    }

    // The pure parts of the pile filter in WoodStackPatches: turning the config's Map string into
    // rules, and deciding whether a drop may land in a mapped pile.
    internal static class ItemFilter
    {
        // The piles mapped by default, as piece:item pairs.
        public const string DefaultMap =
            "wood_stack:Wood,wood_fine_stack:FineWood,wood_core_stack:RoundLog,"
            + "wood_yggdrasil_stack:YggdrasilWood,blackwood_stack:Blackwood,wood_frost_stack:Frostwood,"
            + "stone_pile:Stone,coal_pile:Coal,bone_stack:BoneFragments,"
            + "flint_pile:Flint,obsidian_pile:Obsidian,grausten_pile:Grausten,blackmarble_pile:BlackMarble,"
            + "bar_copper_stack:Copper,bar_tin_stack:Tin,"
            + "bar_bronze_stack:Bronze,bar_iron_stack:Iron,bar_silver_stack:Silver,"
            + "bar_blackmetal_stack:BlackMetal,bar_gold_stack:Gold,"
            + "treasure_pile:Coins,treasure_stack:Coins";

        // "piece:Item,piece:Item". Spaces around tokens are ignored. A token without exactly one
        // colon, or with an empty piece or item name on either side, is skipped and handed to
        // onBadEntry so the caller can log it once.
        public static Dictionary<string, string> ParseMap(string text, Action<string> onBadEntry = null)
        {
            // Keys compare ordinally, so piece names are case sensitive.
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(text)) return result;
            foreach (string raw in text.Split(','))
            {
                string token = raw.Trim();
                if (token.Length == 0) continue;
                // Splitting on every colon gives "a:b:c" three parts, so the whole token is
                // rejected.
                string[] pair = token.Split(':');
                if (pair.Length != 2 || pair[0].Trim().Length == 0 || pair[1].Trim().Length == 0)
                {
                    // The token passed on is already trimmed.
                    if (onBadEntry != null) onBadEntry(token);
                    continue;
                }
                // A piece listed twice keeps its last item: "stone_pile:Stone,stone_pile:Flint"
                // maps stone_pile to Flint.
                result[pair[0].Trim()] = pair[1].Trim();
            }
            return result;
        }

        // The target must accept the dragged item, and on a swap the source must accept the item
        // coming back. A null rule accepts anything.
        public static bool AllowsDrop(
            FilterRule targetRule, string draggedShared, string draggedPrefab,
            FilterRule sourceRule, bool isSwap, string swappedShared, string swappedPrefab)
        {
            if (targetRule != null && !targetRule.Accepts(draggedShared, draggedPrefab)) return false;
            // Without a swap the source rule is not consulted, because nothing moves back into the
            // source.
            if (isSwap && sourceRule != null && !sourceRule.Accepts(swappedShared, swappedPrefab)) return false;
            return true;
        }
    }
}
