using System.Collections.Generic;
using UnityEngine;

namespace PeldeBex.ZoneStorage
{
    // The set of crafting stations whose build zone a player can draw materials from.
    internal sealed class ZoneSet
    {
        /// <summary>
        /// One shared instance: adding to its Stations would change every empty result.
        /// </summary>
        public static readonly ZoneSet Empty = new ZoneSet(new List<CraftingStation>());

        public readonly List<CraftingStation> Stations;

        public ZoneSet(List<CraftingStation> stations)
        {
            Stations = stations;
        }

        public bool IsEmpty { get { return Stations.Count == 0; } }

        public bool Contains(Vector3 point)
        {
            foreach (CraftingStation station in Stations)
                if (ZoneResolver.InZone(station, point)) return true;
            return false;
        }

        // Identity-based key for memoising per-zone totals while a burst of
        // hover calls asks about the same zone.
        public int Key()
        {
            // Order matters, and the arithmetic wraps on overflow. One station with ID 5 gives 17
            // * 31 + 5 = 532.
            int key = 17;
            foreach (CraftingStation station in Stations) key = key * 31 + station.GetInstanceID();
            return key;
        }
    }

    // One place that decides which build zone a placement sits in and where a
    // spend draws its materials from.
    internal static class ZoneResolver
    {
        public const string WorkbenchName = "$piece_workbench";

        // A point is in a station's zone when its distance to the station is
        // below the station's build range.
        public static bool InZone(CraftingStation station, Vector3 point)
        {
            // Strictly below the range: a point exactly at the range is outside.
            return station != null && Vector3.Distance(station.transform.position, point) < station.GetStationBuildRange();
        }

        // A piece that names a crafting station draws from every station of
        // that name whose range reaches the player, measured at the station's
        // height; a piece without one draws from every workbench whose range
        // reaches the placement point.
        public static ZoneSet ForBuilding(Piece piece, Vector3 playerPosition, Vector3 placementPoint)
        {
            var stations = new List<CraftingStation>();
            if (piece == null) return ZoneSet.Empty;
            if (piece.m_craftingStation != null)
            {
                string name = piece.m_craftingStation.m_name;
                foreach (CraftingStation station in CraftingStation.m_allStations)
                {
                    if (station == null || station.m_name != name) continue;
                    Vector3 player = playerPosition;
                    // The player's height is set to the station's, so only horizontal distance
                    // counts and a player on a floor above still draws from the station.
                    player.y = station.transform.position.y;
                    if (Vector3.Distance(station.transform.position, player) < station.GetStationBuildRange()) stations.Add(station);
                }
            }
            else
            {
                foreach (CraftingStation station in CraftingStation.m_allStations)
                    if (station != null && station.m_name == WorkbenchName && InZone(station, placementPoint)) stations.Add(station);
            }
            return new ZoneSet(stations);
        }

        // Crafting draws from the station the player is using.
        public static ZoneSet ForCrafting(Player player)
        {
            CraftingStation station = player != null ? player.GetCurrentCraftingStation() : null;
            return station != null ? new ZoneSet(new List<CraftingStation> { station }) : ZoneSet.Empty;
        }

        // Every station whose range reaches the given position.
        public static ZoneSet ForInputPiece(Vector3 piecePosition)
        {
            var stations = new List<CraftingStation>();
            foreach (CraftingStation station in CraftingStation.m_allStations)
                if (InZone(station, piecePosition)) stations.Add(station);
            return new ZoneSet(stations);
        }
    }
}
