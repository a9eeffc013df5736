/*
 * Harmony prefixes on the use methods of smelters, fireplaces, cooking stations and fermenters.
 * Each prefix first passes through to vanilla unless the player is empty-handed (null item, or a
 * plain fermenter click) and the piece has room. It then hands PullOne the names of the items the
 * piece accepts. PullOne asks PullTransaction.TryStartAny to fetch one of them from the zones
 * around the piece. When that pull is Pending, vanilla is skipped, and the rerun lambda later
 * calls the same game method again with a null item. Every rerun lambda checks that the piece
 * still exists, since it may have been destroyed before the pull lands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using PeldeBex.Core;

namespace PeldeBex.ZoneStorage.Patches;

// Smelters, fireplaces, cooking stations and fermenters pull their input from
// nearby storage when the player uses them empty-handed. Each guards on the
// caller being the local player.
internal static class InputPiecePatches
{
    /// <summary>
    /// Patch classes grouped by feature. The fermenter sits in the cooking group and uses the
    /// Cooking toggle, as FermenterInteract shows.
    /// </summary>
    public static Type[] SmelterPatches => new[] { typeof(SmelterAddOre), typeof(SmelterAddFuel) };
    public static Type[] FireplacePatches => new[] { typeof(FireplaceInteract) };
    public static Type[] CookingPatches => new[]
    {
        typeof(CookingInteract), typeof(CookingAddFuel), typeof(FermenterInteract)
    };

    // Returns true when vanilla should run unchanged: nothing to pull, or
    // something usable is already carried. Otherwise a pull was requested and
    // 'rerun' will re-attempt with the material in hand.
    static bool PullOne(PatchGroup group, SyncedEntry<bool> toggle, Humanoid user,
        Vector3 piecePosition, IEnumerable<string> candidates, Action rerun)
    {
        Player player = Player.m_localPlayer;
        // Other humanoids, disabled groups and calls made while PullTransaction.Rerunning is set
        // all get unchanged vanilla, so the rerun's own call goes straight through.
        if (player == null || user != player || PullTransaction.Rerunning || !Plugin.On(group, toggle)) return true;

        // Null or empty names are dropped, for example from a conversion whose input prefab is
        // missing and so gives null via SharedName.
        var names = candidates.Where(n => !string.IsNullOrEmpty(n)).ToList();
        Inventory inv = player.GetInventory();
        // With no candidate left there is nothing to ask for. If any one candidate is already
        // carried, vanilla can use it without a pull.
        if (names.Count == 0 || names.Any(n => inv.HaveItem(n, true))) return true;

        // Vanilla is skipped only for a Pending pull; for any other outcome it runs at once with
        // what the player carries.
        return PullTransaction.TryStartAny(player, ZoneResolver.ForInputPiece(piecePosition),
            names, rerun) != PullOutcome.Pending;
    }

    /// <summary>
    /// Null for a missing prefab, which PullOne then filters out.
    /// </summary>
    static string SharedName(ItemDrop item) =>
        item == null ? null : item.m_itemData.m_shared.m_name;

    [HarmonyPatch(typeof(Smelter), nameof(Smelter.OnAddOre))]
    static class SmelterAddOre
    {
        static bool Prefix(Smelter __instance, Switch sw, Humanoid user, ItemDrop.ItemData item)
        {
            // Only a use with no item in hand and a queue below m_maxOre may pull; any held item
            // or a full queue goes to vanilla.
            if (item != null || __instance.GetQueueSize() >= __instance.m_maxOre) return true;
            return PullOne(Plugin.Smelters, Plugin.Cfg.Smelters, user,
                __instance.transform.position,
                __instance.m_conversion.Select(c => SharedName(c.m_from)),
                () => { if (__instance != null) __instance.OnAddOre(sw, user, null); });
        }
    }

    [HarmonyPatch(typeof(Smelter), nameof(Smelter.OnAddFuel))]
    static class SmelterAddFuel
    {
        static bool Prefix(Smelter __instance, Switch sw, Humanoid user, ItemDrop.ItemData item)
        {
            // Room means at least one whole unit. With m_maxFuel 10, fuel 9.5 gives 9.5 > 9 and
            // goes to vanilla, while fuel 9 is not above 9 and may pull.
            if (item != null || __instance.m_fuelItem == null || __instance.GetFuel() > __instance.m_maxFuel - 1) return true;

            return PullOne(Plugin.Smelters, Plugin.Cfg.Smelters, user,
                __instance.transform.position,
                new[] { SharedName(__instance.m_fuelItem) },
                () => { if (__instance != null) __instance.OnAddFuel(sw, user, null); });
        }
    }

    [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.Interact))]
    static class FireplaceInteract
    {
        static bool Prefix(Fireplace __instance, Humanoid user, bool hold, bool alt)
        {
            if (!__instance.m_canRefill || __instance.m_infiniteFuel || __instance.m_fuelItem == null) return true;
            // A held use pulls only on a repeat tick, once m_holdRepeatInterval has passed since
            // m_lastUseTime; a zero or negative interval never pulls while held.
            if (hold && (__instance.m_holdRepeatInterval <= 0f ||
                Time.time - __instance.m_lastUseTime < __instance.m_holdRepeatInterval)) return true;
            // The fuel is read from the ZDO below, so an invalid network view goes to vanilla
            // first.
            if (__instance.m_nview == null || !__instance.m_nview.IsValid()) return true;

            float secondsLeft = __instance.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
            // A click that would turn the fire off is never the same thing as a refuel.
            if (__instance.m_canTurnOff && !hold && !alt && secondsLeft > 0f) return true;
            // Rounded up, so a nearly full fire counts as full. With m_maxFuel 10, a fuel value of
            // 9.2 becomes 10 and vanilla runs.
            if (Mathf.CeilToInt(secondsLeft) >= __instance.m_maxFuel) return true;

            return PullOne(Plugin.Fireplaces, Plugin.Cfg.Fireplaces, user,
                __instance.transform.position,
                new[] { SharedName(__instance.m_fuelItem) },
                () => { if (__instance != null) __instance.Interact(user, hold, alt); });
        }
    }

    [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.OnInteract))]
    static class CookingInteract
    {
        static bool Prefix(CookingStation __instance, Humanoid user)
        {
            // Taking a finished item out is left to vanilla.
            if (__instance.HaveDoneItem() || __instance.GetFreeSlot() == -1) return true;
            // A station that needs fire and has none is left to vanilla, so nothing is pulled for
            // it.
            if (__instance.m_requireFire && !__instance.IsFireLit()) return true;

            return PullOne(Plugin.Cooking, Plugin.Cfg.Cooking, user,
                __instance.transform.position,
                __instance.m_conversion.Select(c => SharedName(c.m_from)),
                () => { if (__instance != null) __instance.OnInteract(user); });
        }
    }

    [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.OnAddFuelSwitch))]
    static class CookingAddFuel
    {
        static bool Prefix(CookingStation __instance, Switch sw, Humanoid user, ItemDrop.ItemData item)
        {
            if (item != null || __instance.m_fuelItem == null || __instance.GetFuel() > __instance.m_maxFuel - 1) return true;

            return PullOne(Plugin.Cooking, Plugin.Cfg.Cooking, user,
                __instance.transform.position,
                new[] { SharedName(__instance.m_fuelItem) },
                () => { if (__instance != null) __instance.OnAddFuelSwitch(sw, user, null); });
        }
    }

    [HarmonyPatch(typeof(Fermenter), nameof(Fermenter.Interact))]
    static class FermenterInteract
    {
        static bool Prefix(Fermenter __instance, Humanoid user, bool hold, bool alt)
        {
            if (hold || __instance.GetStatus() != Fermenter.Status.Empty) return true;
            // Called with these arguments before m_hasRoof and m_exposed are tested on the next
            // line.
            __instance.UpdateCover(0f, true);
            if (!__instance.m_hasRoof || __instance.m_exposed) return true;
            // Without access at the fermenter's position nothing is pulled, and vanilla handles
            // the use.
            if (!PrivateArea.CheckAccess(__instance.transform.position, 0f, false, false)) return true;

            // The rerun always passes hold as false, matching the non-hold case this prefix
            // accepts.
            return PullOne(Plugin.Cooking, Plugin.Cfg.Cooking, user,
                __instance.transform.position,
                __instance.m_conversion.Select(c => SharedName(c.m_from)),
                () => { if (__instance != null) __instance.Interact(user, false, alt); });
        }
    }
}
