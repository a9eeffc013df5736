/*
 * Wood stack piles are containers that WoodStackSetup matches to one allowed item. Setup runs on
 * ZNetScene.Awake and again on every synced settings change. Container.Awake sizes a matched pile
 * before its inventory is built and registers every container afterwards. Each patched AddItem
 * overload, CanAddItem and grid drops refuse items a pile's rule does not accept. Items restored
 * by Inventory.Load are exempt, tracked by the _loading depth. With the feature off, piles refuse
 * use and show no hover text. A pile holding items cannot be removed.
 */
using System;
using HarmonyLib;
using UnityEngine;
using PeldeBex.Core;

namespace PeldeBex.ZoneStorage.Patches;

// Everything the wood stack needs: an on/off switch, the pile's size, and
// which single thing goes in each pile.
internal static class WoodStackPatches
{
    /// <summary>
    /// Load nesting depth, per thread. It is above zero only while an Inventory.Load is running, so
    /// nested loads are counted correctly.
    /// </summary>
    [ThreadStatic] static int _loading;

    public static Type[] All => new[]
    {
        typeof(SetupPrefabs), typeof(SizeAndRegister), typeof(Interact),
        typeof(HoverText), typeof(KeepWhenFull), typeof(LoadingScope),
        typeof(AddAtSlot), typeof(AddAnywhere), typeof(AddAtPosition),
        typeof(AddByName), typeof(CanAdd), typeof(GridDrop)
    };

    // Never rejects while an inventory is being loaded.
    static bool Rejects(Inventory inventory, string sharedName, string prefabName) =>
        _loading <= 0
        && WoodStackSetup.RuleFor(inventory) is { } rule && !rule.Accepts(sharedName, prefabName);

    /// <summary>
    /// A null item is never rejected; otherwise the shared name and drop prefab name are checked
    /// against the pile's rule.
    /// </summary>
    static bool Rejects(Inventory inventory, ItemDrop.ItemData item) =>
        item != null && Rejects(inventory, item.m_shared?.m_name, item.m_dropPrefab != null ? item.m_dropPrefab.name : null);

    // Re-applied whenever the synced settings change.
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    static class SetupPrefabs
    {
        /// <summary>
        /// Makes sure the Changed handler is added only once, however often ZNetScene.Awake runs.
        /// The handler reads ZNetScene.instance at change time.
        /// </summary>
        static bool _subscribed;
        static void Postfix(ZNetScene __instance)
        {
            WoodStackSetup.Apply(__instance);
            if (_subscribed) return;
            _subscribed = true;
            Plugin.Synced.Changed += () => WoodStackSetup.Apply(ZNetScene.instance);
        }
    }

    // Sizes a pile before the game's own Awake builds its inventory.
    // Unmatched boxes are never resized.
    [HarmonyPatch(typeof(Container), nameof(Container.Awake))]
    static class SizeAndRegister
    {
        static void Prefix(Container __instance)
        {
            // Containers with no matching item keep their prefab's width and height.
            if (WoodStackSetup.ItemFor(__instance.GetComponent<ZNetView>()) == null) return;
            __instance.m_width = WoodStackSetup.PileWidth;
            __instance.m_height = WoodStackSetup.PileHeight;
        }

        /// <summary>
        /// Runs for every container; unmatched ones are also passed to RegisterInstance.
        /// </summary>
        static void Postfix(Container __instance) => WoodStackSetup.RegisterInstance(__instance);
    }

    // Turning the feature off makes the pile inert instead of silently legacy.
    [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
    static class Interact
    {
        static bool Prefix(Container __instance, ref bool __result)
        {
            // Non-piles, and piles while the feature is on, get vanilla. A pile with the feature
            // off reports the use as not handled.
            if (WoodStackSetup.InfoFor(__instance.GetInventory()) == null || WoodStackSetup.FeatureOn) return true;
            __result = false;
            return false;
        }
    }

    // Shows what the pile holds and how full it is.
    [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
    static class HoverText
    {
        static void Postfix(Container __instance, ref string __result)
        {
            Inventory inventory = __instance.GetInventory();
            WoodStackInfo info = WoodStackSetup.InfoFor(inventory);
            if (info == null) return;
            if (!WoodStackSetup.FeatureOn)
            {
                // An empty hover string shows nothing for a disabled pile.
                __result = "";
                return;
            }

            // Without guard-stone access, vanilla's text is kept unchanged.
            if (__instance.m_checkGuardStone && !PrivateArea.CheckAccess(__instance.transform.position, 0f, false, false)) return;

            // Slots times the rule's stack size, e.g. a 5 by 3 pile with MaxStack 50 holds 750.
            int capacity = inventory.GetWidth() * inventory.GetHeight() * info.MaxStack;
            // The shared name is shown when the rule has one, else the prefab name.
            string what = info.Rule.SharedName ?? info.Rule.PrefabName;
            string text = __instance.m_name + " (" + what + " " + inventory.CountItems(null, -1, false) + "/" + capacity + ")"
                + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open $msg_stackall_hover";
            __result = Localization.instance.Localize(text);
        }
    }

    // A pile that still holds items cannot be removed.
    [HarmonyPatch(typeof(Container), nameof(Container.CanBeRemoved))]
    static class KeepWhenFull
    {
        static void Postfix(Container __instance, ref bool __result)
        {
            // A result that is already false is left alone; this only ever forbids removal.
            if (!__result) return;
            Inventory inventory = __instance.GetInventory();
            if (WoodStackSetup.InfoFor(inventory) != null && inventory.NrOfItems() > 0) __result = false;
        }
    }

    // Items restored by Inventory.Load are never filtered; the finalizer keeps
    // the depth balanced even when Load throws.
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.Load), new System.Type[] { typeof(ZPackage) })]
    static class LoadingScope
    {
        static void Prefix() => _loading++;
        static void Finalizer() => _loading--;
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) })]
    static class AddAtSlot
    {
        static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // A rejected item is reported as not added, and vanilla does not run.
            if (!Rejects(__instance, item)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData) })]
    static class AddAnywhere
    {
        static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!Rejects(__instance, item)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData), typeof(Vector2i) })]
    static class AddAtPosition
    {
        static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!Rejects(__instance, item)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool) })]
    static class AddByName
    {
        static bool Prefix(Inventory __instance, string name, ref ItemDrop.ItemData __result)
        {
            // This overload has only a name, which is checked as the prefab name with no shared
            // name.
            if (!Rejects(__instance, null, name)) return true;
            __result = null;
            return false;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem), new[] { typeof(ItemDrop.ItemData), typeof(int) })]
    static class CanAdd
    {
        static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // CanAddItem gives the same answer as the AddItem patches, so callers that ask first
            // are refused too.
            if (!Rejects(__instance, item)) return true;
            __result = false;
            return false;
        }
    }

    // Drops into or out of a pile are refused when its rule does not allow
    // them; every other container keeps vanilla behavior.
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))]
    static class GridDrop
    {
        static bool Prefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos, ref bool __result)
        {
            Inventory to = __instance.GetInventory();
            FilterRule toRule = WoodStackSetup.RuleFor(to);
            FilterRule fromRule = WoodStackSetup.RuleFor(fromInventory);
            // When neither side is a pile, every container keeps vanilla drops.
            if (toRule == null && fromRule == null || item == null || to == null) return true;

            ItemDrop.ItemData there = to.GetItemAt(pos.x, pos.y);
            // True when the target slot already holds a different item. AllowsDrop gets that
            // item's names as well.
            bool destinationHasSource = there != null && !ReferenceEquals(there, item);
            if (ItemFilter.AllowsDrop(toRule, item.m_shared.m_name, item.m_dropPrefab != null ? item.m_dropPrefab.name : null,
                    fromRule, destinationHasSource,
                    there != null ? there.m_shared.m_name : null,
                    there?.m_dropPrefab != null ? there.m_dropPrefab.name : null)) return true;

            // The message names the destination's rule when the dragged item fails it; otherwise
            // it names the source pile's rule. Dragging stone onto a wood pile names wood.
            FilterRule whichPile = toRule != null && !toRule.Accepts(item.m_shared.m_name, item.m_dropPrefab != null ? item.m_dropPrefab.name : null) ? toRule : fromRule;
            if (Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, Localization.instance.Localize("Only " + (whichPile.SharedName ?? whichPile.PrefabName) + " fits here"));
            // The drop is refused and vanilla does not run.
            __result = false;
            return false;
        }
    }
}
