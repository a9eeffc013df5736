using System.Collections.Generic;
using PeldeBex.Core;

namespace PeldeBex.ZoneStorage
{
    // What a construction costs. Shared by the placement path and the craft
    // path, so quality and stations are priced the same way for both.
    internal static class Reqs
    {
        public static List<Need> ForPiece(Piece piece)
        {
            var needs = new List<Need>();
            foreach (Piece.Requirement req in piece.m_resources)
            {
                // A requirement with no item, or with a zero or negative amount, asks for nothing
                // and is left out, so a piece that costs nothing yields an empty list.
                if (!req.m_resItem || req.m_amount <= 0) continue;
                ItemDrop.ItemData.SharedData item = req.m_resItem.m_itemData.m_shared;
                needs.Add(new Need(item.m_name, req.m_amount, item.m_maxStackSize));
            }
            return needs;
        }

        // A recipe is pulled for the whole batch being crafted.
        public static List<Need> ForRecipe(Player player, Recipe recipe, int quality, int amount)
        {
            var needs = new List<Need>();
            CraftingStation station = player.GetCurrentCraftingStation();
            foreach (Piece.Requirement req in recipe.m_resources)
            {
                if (SkippedForStation(station, req)) continue;
                if (!req.m_resItem) continue;
                // The per-unit amount at the chosen quality times the batch size: 3 per craft at
                // amount 5 asks for 15.
                int needed = req.GetAmount(quality) * amount;
                if (needed <= 0) continue;
                ItemDrop.ItemData.SharedData item = req.m_resItem.m_itemData.m_shared;
                needs.Add(new Need(item.m_name, needed, item.m_maxStackSize));
            }
            return needs;
        }

        // A requirement is skipped when it belongs to the other side of the
        // upgrader split: with a station, only requirements matching its
        // upgrader flag count; without one, upgrader resources never do.
        public static bool SkippedForStation(CraftingStation station, Piece.Requirement requirement)
        {
            return (station != null && station.m_upgrader != requirement.m_upgraderResource)
                || (station == null && requirement.m_upgraderResource);
        }
    }
}
