using System.Collections.Generic;
using UnityEngine;
using PeldeBex.Core;

namespace PeldeBex.ZoneStorage
{
    // Every live container, tracked as it registers so a deposit or a pull is
    // never a scene-wide FindObjectsOfType. Containers can be destroyed without
    // an unregister, so the list prunes dead references the next time it is read.
    internal static class ContainerRegistry
    {
        private static readonly List<Container> Containers = new List<Container>();

        public static void Add(Container container)
        {
            Containers.Add(container);
            // A new container can change any zone's totals, so every cached tooltip count is
            // dropped.
            ZoneCounts.Invalidate();
        }

        public static List<Container> Alive()
        {
            // Unity's == treats a destroyed object as null, so this also drops containers that
            // were destroyed without unregistering. The registry's own list is returned, not a
            // copy, so adding a container while a caller iterates it would break that enumeration.
            Containers.RemoveAll((Container c) => c == null);
            return Containers;
        }
    }

    internal sealed class SourceInfo
    {
        public Container Container;
        public float Distance;
    }

    internal static class SourceFinder
    {
        public static List<SourceInfo> Find(Player player, ZoneSet zones)
        {
            return Find(player, zones, false);
        }

        // Both pull paths go through here, so they agree on what counts as a
        // valid source. Deposit passes includeInUse: putting items into a chest
        // another player is in is fine, and drawing with the chest open is not.
        public static List<SourceInfo> Find(Player player, ZoneSet zones, bool includeInUse)
        {
            var sources = new List<SourceInfo>();
            // No player or no zone gives an empty list, never null.
            if (player == null || zones.IsEmpty) return sources;
            long playerId = player.GetPlayerID();
            foreach (Container container in ContainerRegistry.Alive())
            {
                if (!IsEligible(container, playerId, includeInUse)) continue;
                Vector3 position = container.transform.position;
                if (!zones.Contains(position)) continue;
                sources.Add(new SourceInfo
                {
                    Container = container,
                    Distance = Vector3.Distance(player.transform.position, position)
                });
            }
            // Callers get the sources nearest the player first.
            sources.Sort((SourceInfo a, SourceInfo b) => a.Distance.CompareTo(b.Distance));
            return sources;
        }

        public static bool IsEligible(Container container, long playerId)
        {
            return IsEligible(container, playerId, false);
        }

        public static bool IsEligible(Container container, long playerId, bool includeInUse)
        {
            Piece piece = StoragePiece(container);
            if (piece == null) return false;
            // A public container is open to anyone. A private one belongs to
            // its builder; group containers are never touched.
            if (container.m_privacy == Container.PrivacySetting.Private)
            {
                if (piece.GetCreator() != playerId) return false;
            }
            else if (container.m_privacy != Container.PrivacySetting.Public)
            {
                return false; // Groups
            }
            // The game's own access test inside a guard-stone radius.
            if (container.m_checkGuardStone && !PrivateArea.CheckAccess(container.transform.position, 0f, false, false))
                return false;
            // The in-use test comes last, so a busy chest still counts whenever includeInUse is
            // set.
            return includeInUse || !InUseByOther(container);
        }

        public static Piece StoragePiece(Container container)
        {
            if (container == null || container.m_nview == null || !container.m_nview.IsValid()) return null;
            // A container without an inventory can store nothing.
            if (container.GetInventory() == null) return null;
            Piece piece;
            if (container.m_wagon != null)
            {
                // Carts count only when configured, and never while the cart reports itself in
                // use.
                if (!Plugin.Cfg.IncludeCarts.Value) return null;
                if (container.m_wagon.InUse()) return null;
                piece = container.m_wagon.GetComponent<Piece>();
            }
            else
            {
                if (container.m_rootObjectOverride != null) return null;
                if (container.GetComponentInParent<Ship>() != null) return null; // containers aboard a ship are not sources
                piece = container.m_piece;
            }
            // Only pieces placed by a player count, so containers the world generated are never
            // sources.
            return piece != null && piece.IsPlacedByPlayer() ? piece : null;
        }

        // The game's own "in use" rule, without leaving a GUI flag set on a chest
        // the player never opened.
        public static bool InUseByOther(Container container)
        {
            // The owner of the network object answers locally, and the chest this player has open
            // is not counted as in use by another. Everyone else reads the shared flag, where 1
            // means in use.
            if (container.m_nview.IsOwner())
                return container.IsInUse() && (InventoryGui.instance == null || InventoryGui.instance.m_currentContainer != container);
            return container.m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1;
        }

        // Only stacks that can be pulled: a droppable item of the asked name,
        // no upgradeable item, nothing below the current world level.
        public static int Count(Inventory inventory, string sharedName)
        {
            int total = 0;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                if (IsPullable(item, sharedName)) total += item.m_stack;
            return total;
        }

        public static bool IsPullable(ItemDrop.ItemData item, string sharedName)
        {
            return item != null
                && item.m_dropPrefab != null
                && item.m_shared.m_name == sharedName
                && item.m_shared.m_maxQuality <= 1
                && item.m_worldLevel >= Game.m_worldLevel; // carrying it would rebase the player's world level
        }
    }
}
