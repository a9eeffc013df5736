using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PeldeBex.ZoneStorage
{
    // Which crafting stations' build zones are being drawn; several markers
    // can be on at once.
    internal static class ZoneMarkers
    {
        // Only markers of stations within this range are shown.
        public const float ShowRange = 60f;
        /// <summary>
        /// The nearby set is rebuilt at most five times a second.
        /// </summary>
        private const float RefreshInterval = 0.2f;
        private static readonly List<CraftingStation> Shown = new List<CraftingStation>();
        private static float _nextRefresh;

        public static bool On { get; private set; }
        public static int Count { get; private set; }

        public static void Set(bool on)
        {
            On = on;
            // Turning markers off hides them at once instead of waiting for the next Tick.
            if (!on) HideAll();
        }

        public static void Tick(Player player)
        {
            if (!On || player == null || !player.InPlaceMode())
            {
                // Build mode left or the player unloaded: a stale set must not
                // linger. The count check makes this a no-op every other frame.
                if (Shown.Count > 0 || Count > 0) HideAll();
                return;
            }
            float now = UnityEngine.Time.unscaledTime;
            if (now < _nextRefresh) return;
            _nextRefresh = now + RefreshInterval;
            // Show the nearby set first, then hide only the shown stations that
            // left it, so a station still nearby is never darkened.
            var nearby = new List<CraftingStation>();
            Vector3 playerPosition = player.transform.position;
            foreach (CraftingStation station in CraftingStation.m_allStations)
            {
                if (station == null || station.m_areaMarker == null) continue;
                // Only stations whose marker carries a CircleProjector are drawn.
                if (station.m_areaMarker.GetComponent<CircleProjector>() == null) continue;
                if (Vector3.Distance(station.transform.position, playerPosition) > ShowRange) continue;
                station.ShowAreaMarker();
                nearby.Add(station);
            }
            foreach (CraftingStation station in Shown)
                if (station != null && !nearby.Contains(station)) Hide(station);
            Shown.Clear();
            Shown.AddRange(nearby);
            Count = Shown.Count;
        }

        private static void HideAll()
        {
            foreach (CraftingStation station in Shown)
                if (station != null) Hide(station);
            Shown.Clear();
            Count = 0;
            // Reset so that the first Tick after the markers are turned back on refreshes
            // immediately.
            _nextRefresh = 0f;
        }

        // ShowAreaMarker schedules its own HideMarker; cancel it first so no
        // stale delayed call tears down a later show of the same station.
        private static void Hide(CraftingStation station)
        {
            station.CancelInvoke("HideMarker");
            if (station.m_areaMarker != null) station.m_areaMarker.SetActive(false);
        }
    }
}
