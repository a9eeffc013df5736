/*
 * Lets the local player place a piece whose materials are not all carried, by first pulling them
 * from containers in the station zone through a Harmony prefix on Player.TryPlacePiece. The prefix
 * hands the attempt back to the game whenever placement is free, the carried inventory already
 * covers the cost, or the preview is not valid. Otherwise it freezes the ghost pose, resolves the
 * zone and starts a pull whose callback, PlaceAfterPull, later repeats the game's own placement
 * steps. Those steps are a requirement recheck, stats, placing, consuming resources, stamina,
 * skill and tool wear.
 */
using HarmonyLib;
using UnityEngine;
using PeldeBex.Core;

namespace PeldeBex.ZoneStorage.Patches
{
    internal static class BuildingPatches
    {
        private const PlayerStatType CraftingSkillBuilds = (PlayerStatType)168;
        private const PlayerStatType CraftingSkillRaises = (PlayerStatType)169;

        /// <summary>
        /// Lists the nested patch types of this group, which here is only PlacePiece.
        /// </summary>
        public static System.Type[] All
        {
            get
            {
                return new[]
                {
                    typeof(PlacePiece)
                };
            }
        }

        // Places the piece once the pulled materials have arrived, doing what
        // the game's own placement does after its checks.
        private static void PlaceAfterPull(Piece piece, Vector3 position, Quaternion rotation)
        {
            Player player = Player.m_localPlayer;
            // The callback can run frames after the click, so the player's state is checked again
            // here.
            if (player == null || player.IsDead() || piece == null) return;
            ItemDrop.ItemData tool = player.GetRightItem();
            if (tool == null || !player.InPlaceMode() || player.m_buildPieces == null)
            {
                Log.Info("Hammer was put away before the materials arrived; they stay in the inventory.");
                return;
            }
            // Re-check against the inventory alone.
            RequirementPatches.VanillaOnly = true;
            bool missing;
            // The finally clears the flag even if HaveRequirements throws, so later requirement
            // checks do not stay limited to the inventory.
            try { missing = !player.HaveRequirements(piece, Player.RequirementMode.CanBuild); }
            finally { RequirementPatches.VanillaOnly = false; }
            if (missing)
            {
                player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                return;
            }
            // The stats are marked as cheated when the resources are cheated items or no-cost is
            // on, unless the profile bypasses cheat checks.
            bool noCostCheat = (player.GetInventory().ItemCheated(piece.m_resources) || player.NoCostCheat()) && !PlayerProfile.s_bypassCheatChecks;
            Game.instance.IncrementPlayerStat(PlayerStatType.Builds, 1f, noCostCheat);
            Game.instance.GetPlayerProfile().IncrementStatBuildPiecePlaced(piece.m_name, 1f, noCostCheat);
            player.PlacePiece(piece, position, rotation, true, noCostCheat);
            Hud.instance.m_buildUi.AddRecentPiece(piece);
            player.m_lastToolUseTime = Time.time;
            // Resources are taken from the inventory, where the pull has already put them.
            player.ConsumeResources(piece.m_resources, 0, -1);
            player.UseStamina(player.GetBuildStamina());
            Skills.SkillType placeSkill = player.m_buildPieces.m_skill;
            if (placeSkill != Skills.SkillType.None)
            {
                if (placeSkill == Skills.SkillType.Crafting) Game.instance.IncrementPlayerStat(CraftingSkillBuilds, 1f, false);
                // A pending remove debt absorbs a placement in place of a skill raise: with a debt
                // of 2, the next two placements only lower it and the third raises the skill.
                if (player.m_buildRemoveDebt > 0) player.m_buildRemoveDebt--;
                else { player.RaiseSkill(placeSkill, 1f); if (placeSkill == Skills.SkillType.Crafting) Game.instance.IncrementPlayerStat(CraftingSkillRaises, 1f, false); }
            }
            // Wear is the tool's placement cost scaled by the world's durability rate.
            if (tool.m_shared.m_useDurability) tool.m_durability -= player.GetPlaceDurability(tool) * Game.m_durabilityRate;
            tool.m_shared.m_buildEffect.Create(player.transform.position, Quaternion.identity, null, 1f, -1, player.GetZDOID());
        }

        [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
        private static class PlacePiece
        {
            private static bool Prefix(Player __instance, Piece piece, ref bool __result)
            {
                // Only the local player's attempts are intercepted, and any call made while
                // PullTransaction reruns goes straight to the game.
                if (__instance != Player.m_localPlayer || piece == null || PullTransaction.Rerunning) return true;
                if (!Plugin.On(Plugin.Building, Plugin.Cfg.Building)) return true;
                // Free placement needs no materials, so nothing is pulled.
                if (__instance.m_noPlacementCost || ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey())) return true;
                // Already affordable in the carry: the vanilla path buys and places normally.
                var needs = Reqs.ForPiece(piece);
                if (PullTransaction.InventoryCovers(__instance, needs)) return true;
                // Only a valid placement preview starts a pull; the game handles
                // every other refusal itself.
                __instance.UpdatePlacementGhost(false);
                // The ghost is refreshed just before, so the status reflects the current aim.
                if (__instance.m_placementGhost == null || __instance.m_placementStatus != Player.PlacementStatus.Valid) return true;
                // Freeze the pose now: the ghost moves while the pull runs.
                Vector3 position = __instance.m_placementGhost.transform.position;
                Quaternion rotation = __instance.m_placementGhost.transform.rotation;
                // Pieces bound to a station search by the player's position, while the others
                // search by the placement point.
                ZoneSet zones = ZoneResolver.ForBuilding(piece, __instance.transform.position, position);
                // The callback captures the frozen pose, so the piece lands where it was aimed
                // even if the ghost has moved.
                PullOutcome outcome = PullTransaction.TryStart(__instance, zones, needs, () => PlaceAfterPull(piece, position, rotation));
                // Covered hands the attempt back to the game, which places the piece from the inventory.
                if (outcome == PullOutcome.Covered) return true;
                if (outcome == PullOutcome.Unavailable)
                    __instance.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                // For every outcome except Covered, the original method is skipped and reports no
                // placement, and only Unavailable shows the missing-requirement message.
                __result = false;
                return false;
            }
        }
    }
}
