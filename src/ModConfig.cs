/*
 * Builds every setting of the mod in one constructor. Entries bound straight on the BepInEx
 * ConfigFile stay local to each machine: the master switch, logging, the conflict list, the keys
 * and the find markers. Feature switches and pile settings are bound through the SyncedConfig
 * passed in, whose Changed event Plugin hooks to invalidate zone counts. Plugin.Awake creates that
 * SyncedConfig first and this object second, and the rest of the mod reads the public fields
 * through Plugin.Cfg.
 */
using BepInEx.Configuration;
using UnityEngine;
using PeldeBex.Core;

namespace PeldeBex.ZoneStorage
{
    internal sealed class ModConfig
    {
        /// <summary>
        /// Plugin.Start reads this once, before any patch group is applied, so flipping it while
        /// the game runs changes nothing until the next start.
        /// </summary>
        public ConfigEntry<bool> Enabled;
        /// <summary>
        /// Plugin.Awake passes Log a lambda that reads this entry's Value, not a copy of the value
        /// taken at startup.
        /// </summary>
        public ConfigEntry<bool> DebugLogging;
        /// <summary>
        /// Plugin.FindConflict splits this on commas and trims each part. The first GUID found
        /// among the loaded plugins stops Start before any patch is applied, and an empty value
        /// finds no conflict.
        /// </summary>
        public ConfigEntry<string> ConflictingPlugins;

        public ConfigEntry<KeyCode> DepositKey;
        public ConfigEntry<KeyCode> ShowZonesKey;
        /// <summary>
        /// Plugin.Start pushes this value to ZoneMarkers once at startup and again on each
        /// SettingChanged, because a value loaded from the file raises no change event.
        /// </summary>
        public ConfigEntry<bool> ShowZones;
        public ConfigEntry<KeyCode> FindKey;
        public ConfigEntry<float> FindMarkerSeconds;
        public ConfigEntry<int> FindMaxMarkers;

        public SyncedEntry<bool> Building;
        public SyncedEntry<bool> Crafting;
        public SyncedEntry<bool> Smelters;
        public SyncedEntry<bool> Fireplaces;
        public SyncedEntry<bool> Cooking;
        public SyncedEntry<bool> Deposit;
        public SyncedEntry<bool> DepositSkipHotbar;
        public SyncedEntry<bool> DepositUseLabels;
        public SyncedEntry<bool> IncludeCarts;
        public SyncedEntry<float> PullTimeoutSeconds;

        public SyncedEntry<bool> WoodStacks;
        public SyncedEntry<int> WoodStackWidth;
        public SyncedEntry<int> WoodStackHeight;
        public SyncedEntry<string> WoodStackMap;
        public SyncedEntry<bool> Labels;

        /// <summary>
        /// Call once, with the SyncedConfig already made. Every Bind runs here, so all entries
        /// exist as soon as Plugin.Awake returns.
        /// </summary>
        public ModConfig(ConfigFile file, SyncedConfig synced)
        {
            Enabled = file.Bind("General", "Enabled", true,
                "Master switch. When false the mod applies no patches and registers no RPCs. "
                + "Needs a restart. A server with the mod on refuses clients that have it off.");
            DebugLogging = file.Bind("General", "DebugLogging", false,
                "Write detailed lines to the BepInEx log.");
            ConflictingPlugins = file.Bind("General", "ConflictingPlugins", Defaults.ConflictingPlugins,
                "Comma-separated BepInEx GUIDs of other craft-from-containers mods. "
                + "If one is loaded, Zone Storage turns itself off.");

            DepositKey = file.Bind("Keys", "DepositKey", Defaults.DepositKey,
                "Stores what you carry into the containers of the station zone you are standing in. "
                + "Only kinds a container already holds are moved. KeyCode.None turns the key off.");
            ShowZonesKey = file.Bind("Keys", "ShowZonesKey", KeyCode.None,
                "Turns the station zone circles on and off while you hold a build tool. "
                + "None means no key; use Debug.ShowZones instead.");
            ShowZones = file.Bind("Debug", "ShowZones", false,
                "Show the range circle of every crafting station near you while you hold a build tool. "
                + "The circle is on the ground; chests are tested in three dimensions.");
            FindKey = file.Bind("Keys", "FindKey", Defaults.FindKey,
                "Asks for part of an item name and shows which containers of the station zone you are "
                + "standing in hold it. An empty entry clears the markers. KeyCode.None turns the key off.");
            // BepInEx clamps a value outside the AcceptableValueRange when the entry is loaded or
            // set, so a file value of 900 reads as 600.
            FindMarkerSeconds = file.Bind("Find", "MarkerSeconds", 20f, new ConfigDescription(
                "How long the markers over matching containers stay up, in seconds.",
                new AcceptableValueRange<float>(1f, 600f)));
            // The same clamping applies here: 75 in the file reads as 50, and the range admits 0.
            FindMaxMarkers = file.Bind("Find", "MaxMarkers", 12, new ConfigDescription(
                "At most this many containers get a marker, the nearest first. The message still counts all of them.",
                new AcceptableValueRange<int>(0, 50)));

            // From here on every entry goes through synced.Bind. Plugin.On checks one of these
            // toggles together with its patch group being applied and the handshake session, so a
            // true value alone does not turn a feature on.
            Building = synced.Bind("Zones", "Building", true,
                "Hammer building uses zone storage.");
            Crafting = synced.Bind("Zones", "Crafting", true,
                "Crafting and upgrading at a station use zone storage.");
            Smelters = synced.Bind("Zones", "Smelters", true,
                "Adding ore and fuel to smelters, kilns, furnaces, windmills, spinning wheels, and refineries uses zone storage.");
            Fireplaces = synced.Bind("Zones", "Fireplaces", true,
                "Adding fuel to fires, hearths, braziers, sconces, and torches uses zone storage.");
            Cooking = synced.Bind("Zones", "Cooking", true,
                "Adding items to cooking stations, ovens, and fermenters uses zone storage.");
            Deposit = synced.Bind("Zones", "Deposit", true,
                "The quick deposit key stores what you carry into zone containers.");
            DepositSkipHotbar = synced.Bind("Deposit", "SkipHotbar", true,
                "Quick deposit leaves the top inventory row (the hotbar) alone.");
            DepositUseLabels = synced.Bind("Deposit", "UseLabels", true,
                "After quick deposit has filled the containers that already hold a kind, a kind that "
                + "no zone container holds goes into the nearest container whose label names it, "
                + "into empty slots. A label word names an item when it equals the item's name or "
                + "one whole word of it, so Ore takes Copper ore and Tin ore.");
            IncludeCarts = synced.Bind("Zones", "IncludeCarts", false,
                "Carts parked in a zone count as storage. Ship holds never do.");
            PullTimeoutSeconds = synced.Bind("Zones", "PullTimeoutSeconds", 2f,
                "How long to wait for another player's machine to hand over items before giving up, in seconds.",
                new AcceptableValueRange<float>(0.5f, 30f));

            WoodStacks = synced.Bind("WoodStacks", "Enabled", true,
                "Mapped piles (wood stacks, stone and coal piles, bar stacks) are storage for their own item. "
                + "Applies on the next world load.");
            WoodStackWidth = synced.Bind("WoodStacks", "WoodStackWidth", 8,
                "Columns in every mapped pile. The name is from when only wood stacks existed; "
                + "it is kept so existing config files keep working.",
                new AcceptableValueRange<int>(1, 8));
            WoodStackHeight = synced.Bind("WoodStacks", "WoodStackHeight", 4,
                "Rows in every mapped pile. The name is from when only wood stacks existed; "
                + "it is kept so existing config files keep working.",
                new AcceptableValueRange<int>(1, 20));
            // ItemFilter.ParseMap reads this text, trimming around tokens and skipping any token
            // that lacks exactly one colon or has an empty side, so a typo drops one pair and
            // keeps the rest.
            WoodStackMap = synced.Bind("WoodStacks", "Map", ItemFilter.DefaultMap,
                "Which piece stores which item, as piecePrefab:itemPrefab pairs separated by commas. "
                + "A config file that already has a Map keeps it, so add new piles to it by hand.");
            Labels = synced.Bind("Zones", "Labels", true,
                "Players can name a chest they could open with the alternate Use (Shift + Use). "
                + "When false, the alternate Use on a chest does what the game does; labels already set still show.");
        }

        /// <summary>
        /// Only the three defaults that are not written inline live here; the others are literals
        /// in their Bind calls.
        /// </summary>
        private static class Defaults
        {
            public const KeyCode DepositKey = KeyCode.I;
            /// <summary>
            /// This is a single GUID, so the comma split in Plugin.FindConflict sees one entry
            /// unless the player adds more.
            /// </summary>
            public const string ConflictingPlugins = "aedenthorn.CraftFromContainers";
            public const KeyCode FindKey = KeyCode.O;
        }
    }
}
