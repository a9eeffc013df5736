using System;
using System.Linq;
using HarmonyLib;
using PeldeBex.Core;

namespace PeldeBex.ZoneStorage.Patches;

// Intercepts crafting at the request point instead of wrapping the queue.
//
// Missing materials start being pulled from nearby storage the instant the
// player asks, and the craft is pressed again once they arrive. CraftGuard then
// re-checks against the carried inventory alone right before the item is made.
internal static class CraftingPatches
{
    static bool On => Plugin.On(Plugin.Crafting, Plugin.Cfg.Crafting);

    public static Type[] All => new[] { typeof(CraftPressed), typeof(CraftGuard) };

    static bool NoCost(Player player) =>
        player.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost);

    // Prefix: when nothing needs pulling, vanilla runs exactly as it does today.
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnCraftPressed))]
    static class CraftPressed
    {
        static bool Prefix(InventoryGui __instance)
        {
            Player player = Player.m_localPlayer;
            Recipe recipe = __instance.m_selectedRecipe.Recipe;

            // Rerunning is set while a finished pull presses craft again; without this check the
            // rerun would start a second pull instead of letting vanilla craft.
            if (player == null || !recipe || PullTransaction.Rerunning || !On) return true;

            // Recipes that need only one of their ingredients are left to vanilla.
            if (recipe.m_requireOnlyOneIngredient || NoCost(player)) return true;

            ItemDrop.ItemData upgrade = __instance.m_selectedRecipe.ItemData;
            // Upgrades use the next quality's costs: an item at quality 2 is checked at level 3,
            // and a fresh craft at level 1.
            int level = upgrade == null ? 1 : upgrade.m_quality + 1;

            bool altHeld =
                ZInput.GetButton("AltPlace") || ZInput.GetButton("JoyLStick") || __instance.m_touchMultiCrafting;
            // Multi-craft applies only to new items; an upgrade always counts as one craft.
            int crafts = upgrade == null && altHeld ? __instance.m_multiCraftAmount : 1;

            // Needs cover every craft in the batch, e.g. 4 wood per craft times 5 crafts is 20.
            var needs = Reqs.ForRecipe(player, recipe, level, crafts);
            ZoneSet zones = ZoneResolver.ForCrafting(player);

            // The rerun completes OnCraftPressed itself, and only if the same
            // recipe is still selected when the pull lands.
            return PullTransaction.TryStart(player, zones, needs, () =>
            {
                InventoryGui gui = InventoryGui.instance;
                if (gui != null && InventoryGui.IsVisible() && gui.m_selectedRecipe.Recipe == recipe)
                    gui.OnCraftPressed();
            }) != PullOutcome.Pending;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
    static class CraftGuard
    {
        static bool Prefix(InventoryGui __instance, Player player)
        {
            Recipe recipe = __instance.m_craftRecipe;
            if (recipe == null || player == null || !On || NoCost(player)) return true;

            int level = __instance.m_craftUpgradeItem == null ? 1 : __instance.m_craftUpgradeItem.m_quality + 1;
            int amount = __instance.m_multiCrafting ? __instance.m_multiCraftAmount : 1;

            // Keeps the storage-counting postfix out of this check, so the craft happens only with
            // carried items; the finally clears the flag even if the check throws.
            RequirementPatches.VanillaOnly = true;
            bool have;
            try { have = player.HaveRequirements(recipe, false, level, amount); }
            finally { RequirementPatches.VanillaOnly = false; }

            if (have) return true;
            player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            // Skipping DoCrafting here means nothing is made and nothing is consumed.
            return false;
        }
    }
}
