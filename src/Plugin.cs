/*
 * Boots the mod in BepInEx's three steps. Awake builds the mod info, the synced config, the
 * settings and the log. Start checks the master switch and conflicting plugins, then applies the
 * version handshake and the patch groups, keeping each in a static field. Update ticks the synced
 * config, pending pulls and key handling each frame. Other code asks On whether a feature may run,
 * which needs its group applied, its toggle on and a live handshake session.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using PeldeBex.Core;
using PeldeBex.ZoneStorage.Patches;

namespace PeldeBex.ZoneStorage
{
    /// <summary>
    /// The GUID, name and version here are repeated as literals in the ModInfo built in Awake.
    /// </summary>
    [BepInPlugin("com.garletor.peldebex.zonestorage", "PeldeBex Zone Storage", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal static ModInfo Mod;
        internal static ModConfig Cfg;
        internal static SyncedConfig Synced;
        /// <summary>
        /// A group field stays null if Start returns before reaching it, and On and RequirementsOn
        /// treat null as off.
        /// </summary>
        internal static PatchGroup Requirements;
        internal static PatchGroup Building;
        internal static PatchGroup Crafting;
        internal static PatchGroup Smelters;
        internal static PatchGroup Fireplaces;
        internal static PatchGroup Cooking;
        internal static PatchGroup WoodStacks;
        internal static PatchGroup Handshake;
        internal static PatchGroup PullNetwork;
        internal static PatchGroup Labels;

        /// <summary>
        /// This is set only at the end of a Start that passed every check, so Update does nothing
        /// when the mod is off, in conflict, or without the handshake.
        /// </summary>
        private bool _active;
        /// <summary>
        /// This is static and never reset, so once the limit given here is reached, Update stays
        /// idle until the game restarts.
        /// </summary>
        private static readonly FaultLimit TickFaults = new FaultLimit(5);

        private void Awake()
        {
            // Order matters here: ModConfig binds through Synced, and the Log lambda reads Cfg, so
            // each line needs the one before it.
            Mod = new ModInfo("com.garletor.peldebex.zonestorage", "PeldeBex Zone Storage", "1.0.0");
            Synced = new SyncedConfig(Mod, Config);
            Cfg = new ModConfig(Config, Synced);
            Log.Init(Logger, () => Cfg.DebugLogging.Value);
        }

        private void Start()
        {
            if (!Cfg.Enabled.Value) { Log.Info("Disabled in config. No patches, no RPCs."); return; }

            string conflict = FindConflict();
            if (conflict != null)
            {
                Log.Warning("Found '" + conflict + "', which patches the same game methods. "
                    + "Zone Storage is off. Remove one of the two mods.");
                return;
            }

            // The handshake goes first. If its patches fail, Start stops and leaves _active false
            // and every other group null.
            VersionHandshake.Init(Mod, Synced);
            Handshake = PatchGroup.Apply(Mod, "Handshake", VersionHandshake.PatchClasses);
            if (!Handshake.Applied)
            {
                Log.Error("The version handshake could not be patched. Zone Storage stays off, "
                    + "because it is not safe without it.");
                return;
            }

            // Wood stacks and labels do not need the pull RPCs; the features that pull items do.
            PullNetwork = PatchGroup.Apply(Mod, Names.NetworkGroup,
                new[] { typeof(NetworkPatches.RegisterRpcs), typeof(NetworkPatches.TrackContainers) });
            WoodStacks = PatchGroup.Apply(Mod, Names.WoodStacksGroup, WoodStackPatches.All);
            Labels = PatchGroup.Apply(Mod, Names.LabelsGroup, LabelPatches.All);

            // When the network group failed, the six pull features below are never patched and
            // their fields stay null.
            if (PullNetwork.Applied)
            {
                Requirements = PatchGroup.Apply(Mod, Names.RequirementsGroup, RequirementPatches.All);
                Building = PatchGroup.Apply(Mod, Names.BuildingGroup, BuildingPatches.All);
                Crafting = PatchGroup.Apply(Mod, Names.CraftingGroup, CraftingPatches.All);
                Smelters = PatchGroup.Apply(Mod, Names.SmeltersGroup, InputPiecePatches.SmelterPatches);
                Fireplaces = PatchGroup.Apply(Mod, Names.FireplacesGroup, InputPiecePatches.FireplacePatches);
                Cooking = PatchGroup.Apply(Mod, Names.CookingGroup, InputPiecePatches.CookingPatches);
            }

            Synced.Changed += ZoneCounts.Invalidate;
            // Applying the saved value at startup runs no callback, so without this the markers
            // obey the config file only once the setting next changes.
            ZoneMarkers.Set(Cfg.ShowZones.Value);
            Cfg.ShowZones.SettingChanged += (sender, args) => ZoneMarkers.Set(Cfg.ShowZones.Value);
            _active = true;
            Log.Info(Mod.Name + " " + Mod.Version + " loaded.");
        }

        private void Update()
        {
            if (!_active || TickFaults.Tripped) return;
            try
            {
                // Time.unscaledTime ignores Time.timeScale, so these timers keep running when the
                // game slows or pauses its clock.
                Synced.Tick(Time.unscaledTime);
                PullTransaction.Tick(Time.unscaledTime);
                ZoneStorageControl.Tick();
            }
            catch (Exception ex)
            {
                // Update runs every frame: the first failure is logged in full, later ones are
                // counted, and once the limit is reached the keys and transfers stop.
                if (TickFaults.Count == 0)
                    Log.Error("Zone Storage's frame update failed: " + ex);
                // A true result from Record is taken to mean the limit was reached; only then are
                // the shutdown line and the player message sent.
                if (!TickFaults.Record()) return;
                Log.Error("Zone Storage's frame update failed " + TickFaults.Limit
                    + " times; its keys and transfers are off until the game restarts.");
                // A failing message must not throw out of Update, so its own exception is
                // swallowed.
                try
                {
                    Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, TickBrokenMessage);
                }
                catch (Exception)
                {
                }
            }
        }

        internal const string TickBrokenMessage = "Zone Storage stopped its keys and transfers for this session: the game changed under it";

        private string FindConflict()
        {
            // For " a, ,b " this checks a and then b, and returns the first one that is loaded;
            // null means no conflict.
            return Cfg.ConflictingPlugins.Value.Split(',')
                .Select(g => g.Trim())
                .Where(g => g.Length > 0)
                .FirstOrDefault(g => Chainloader.PluginInfos.ContainsKey(g));
        }

        // A feature is running only with its toggle on, its patch group applied, and the handshake
        // session active.
        internal static bool On(PatchGroup group, SyncedEntry<bool> toggle)
        {
            return group != null && group.Applied && toggle.Value && VersionHandshake.SessionActive;
        }

        internal static bool RequirementsOn
        {
            // Unlike On, this checks only that the requirements group was applied, with no toggle
            // and no handshake session.
            get { return Requirements != null && Requirements.Applied; }
        }
    }
}
