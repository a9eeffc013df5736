/*
 * Postfixes that only ever turn a false requirement answer into true, never the reverse.
 * PieceRequirements covers building in CanBuild mode, and RecipeRequirements covers crafting. Both
 * add ZoneCounts from the resolved zones to the carried count of each requirement that falls
 * short. RequirementColor repaints an amount white when carried plus stored covers it. For the
 * build panel, it relies on the piece RememberInfoPiece caught in Hud.SetupPieceInfo. While the
 * thread-static VanillaOnly is set, as CraftGuard does around its check, the first two postfixes
 * return without adding anything.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using PeldeBex.Core;

namespace PeldeBex.ZoneStorage.Patches;

// Counts items in nearby storage towards build and craft requirements, and
// shows such amounts in white instead of the "not enough" colour.
internal static class RequirementPatches
{
    // Set while a caller needs the game's own answer without nearby storage.
    [ThreadStatic] public static bool VanillaOnly;

    /// <summary>
    /// The last piece given to Hud.SetupPieceInfo. While it is null, build-side amounts are never
    /// recoloured.
    /// </summary>
    static Piece _infoPiece;

    public static Type[] All => new[]
    {
        typeof(PieceRequirements), typeof(RecipeRequirements), typeof(RememberInfoPiece), typeof(RequirementColor)
    };

    static bool BuildingOn => Plugin.On(Plugin.Building, Plugin.Cfg.Building);
    static bool CraftingOn => Plugin.On(Plugin.Crafting, Plugin.Cfg.Crafting);

    public static ZoneSet BuildingZones(Player player, Piece piece)
    {
        // Aim at the placement ghost when there is one, else at the player.
        Vector3 target = player.m_placementGhost != null
            ? player.m_placementGhost.transform.position : player.transform.position;
        // ForBuilding receives both the player's position and the aim point.
        return ZoneResolver.ForBuilding(piece, player.transform.position, target);
    }

    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Piece), typeof(Player.RequirementMode) })]
    static class PieceRequirements
    {
        static void Postfix(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
        {
            // Only a false result in CanBuild mode is reconsidered; true answers and other modes
            // are kept.
            if (__result || VanillaOnly || mode != Player.RequirementMode.CanBuild) return;
            if (__instance != Player.m_localPlayer || piece == null || !BuildingOn) return;

            // A piece whose station is out of range stays unbuildable unless the NoWorkbench
            // global key is set.
            if (piece.m_craftingStation && !CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, __instance.transform.position) &&
                !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench)) return;

            if (piece.m_dlc.Length > 0 && !DLCMan.instance.IsDLCInstalled(piece.m_dlc)) return;

            ZoneSet zones = BuildingZones(__instance, piece);
            if (zones.IsEmpty) return;

            Inventory inv = __instance.GetInventory();
            foreach (var req in piece.m_resources)
            {
                // Requirements with no item or a zero or negative amount are skipped.
                if (req.m_resItem == null || req.m_amount <= 0) continue;
                var shared = req.m_resItem.m_itemData.m_shared;
                int have = inv.CountItems(shared.m_name);
                if (have >= req.m_amount) continue;
                // Items with quality levels are never topped up from storage, so one such
                // requirement falling short keeps the answer false.
                if (shared.m_maxQuality > 1) return;
                // Need 10, carry 4, storage 5: 9 < 10, so the answer stays false. With storage 6
                // this requirement passes.
                if (have + ZoneCounts.Get(__instance, zones, shared.m_name) < req.m_amount) return;
            }

            // Reached only when every counted requirement is met by carried plus stored items.
            __result = true;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirementItems))]
    static class RecipeRequirements
    {
        static void Postfix(Player __instance, Recipe piece, bool discover, int qualityLevel, int amount, ref bool __result)
        {
            // Discovery checks and recipes needing only one ingredient keep the game's answer.
            if (__result || VanillaOnly || discover || piece == null || piece.m_requireOnlyOneIngredient) return;
            if (__instance != Player.m_localPlayer || !CraftingOn) return;

            ZoneSet zones = ZoneResolver.ForCrafting(__instance);
            if (zones.IsEmpty) return;

            Inventory inv = __instance.GetInventory();
            CraftingStation station = __instance.GetCurrentCraftingStation();
            foreach (var req in piece.m_resources)
            {
                // Requirements that Reqs.SkippedForStation rules out for the current station do
                // not count.
                if (Reqs.SkippedForStation(station, req) || req.m_resItem == null) continue;
                // The per-level amount times the craft count, e.g. 3 per craft for 5 crafts gives
                // 15; a cost of zero or less is skipped.
                int cost = req.GetAmount(qualityLevel) * amount;
                if (cost <= 0) continue;

                var shared = req.m_resItem.m_itemData.m_shared;
                int have = inv.CountItems(shared.m_name);
                if (shared.m_maxQuality > 1)
                {
                    // For quality items storage is not counted. The largest count held at any
                    // single quality level must cover the cost on its own.
                    int max = 0;
                    for (int q = 1; q <= shared.m_maxQuality; q++)
                        max = Mathf.Max(max, inv.CountItems(shared.m_name, q));
                    if (max < cost) return;
                }
                else if (have < cost && have + ZoneCounts.Get(__instance, zones, shared.m_name) < cost) return;
            }

            // Every requirement passed, so crafting is allowed.
            __result = true;
        }
    }

    [HarmonyPatch(typeof(Hud), nameof(Hud.SetupPieceInfo))]
    static class RememberInfoPiece
    {
        static void Prefix(Piece piece) => _infoPiece = piece;
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetupRequirement))]
    static class RequirementColor
    {
        static void Postfix(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier, bool __result)
        {
            // Acts only on elements SetupRequirement reports as set up, and only for the local
            // player.
            if (!__result || req == null || req.m_resItem == null || player == null || player != Player.m_localPlayer) return;

            var shared = req.m_resItem.m_itemData.m_shared;
            if (shared.m_maxQuality > 1) return;
            // The same cost formula as RecipeRequirements, so the colour matches the crafting
            // decision.
            int amount = req.GetAmount(quality) * craftMultiplier;
            int inv = player.GetInventory().CountItems(shared.m_name);
            if (inv >= amount) return; // vanilla is already enough; leave its colour alone

            ZoneSet zones;
            // Crafting panels use the crafting zones; build panels use the remembered piece's
            // building zones.
            if (craft)
            {
                if (!CraftingOn) return;
                zones = ZoneResolver.ForCrafting(player);
            }
            else
            {
                if (!BuildingOn || _infoPiece == null) return;
                zones = BuildingZones(player, _infoPiece);
            }

            if (zones.IsEmpty || inv + ZoneCounts.Get(player, zones, shared.m_name) < amount) return;

            // A missing res_amount child or text component leaves the colour unchanged.
            Transform child = elementRoot.transform.Find("res_amount");
            TMP_Text text = child != null ? child.GetComponent<TMP_Text>() : null;
            if (text != null) text.color = Color.white;
        }
    }
}
