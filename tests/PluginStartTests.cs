/*
 * Checks plug-in startup: binding and writing the config, applying every patch group and logging
 * the loaded line. It also covers starting with nothing applied when disabled or when a
 * conflicting plugin is loaded, and stopping after repeated faults in the update.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using PeldeBex.ZoneStorage;
using StandIn;
using Xunit;

namespace ZoneStorage.Tests
{
    /// <summary>
    /// A plugin declared only so that its GUID, on the conflict list, is present when Start.Game
    /// receives this type.
    /// </summary>
    [BepInPlugin("aedenthorn.CraftFromContainers", "Other", "1.0.0")]
    public sealed class OtherCraftMod : BaseUnityPlugin { }

    public class PluginStartTests
    {
        [Fact]
        public void Start_binds_config_applies_every_group_and_logs_loaded()
        {
            Start.Game();
            Assert.True(Start.Logged("PeldeBex Zone Storage 1.0.0 loaded."));
            Assert.All(new[] { Plugin.Handshake, Plugin.PullNetwork, Plugin.WoodStacks, Plugin.Labels, Plugin.Requirements,
                Plugin.Building, Plugin.Crafting, Plugin.Smelters, Plugin.Fireplaces, Plugin.Cooking }, g => Assert.True(g.Applied));
            string cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, "com.garletor.peldebex.zonestorage.cfg"));
            Assert.Contains("Enabled = true", cfg);
            Assert.Contains("[WoodStacks]", cfg);
        }

        [Fact]
        public void Disabled_in_config_applies_no_group()
        {
            // The callback runs before startup, so Enabled is false and no group is created or
            // patched.
            Start.Game(() => Plugin.Cfg.Enabled.Value = false);
            Assert.True(Start.Logged("Disabled in config"));
            Assert.Null(Plugin.Handshake);
            Assert.Empty(Start.PatchOwners());
        }

        [Fact]
        public void A_loaded_conflicting_plugin_turns_it_off_with_the_warning()
        {
            Start.Game(null, typeof(OtherCraftMod));
            Assert.True(Start.Logged("Found 'aedenthorn.CraftFromContainers'"));
            Assert.Empty(Start.PatchOwners());
            Assert.False(Start.Logged("loaded."));
        }

        [Fact]
        public void Five_update_faults_stop_it_and_tell_the_player()
        {
            World world = Start.Game();
            int calls = 0;
            // The handler counts each call and always throws. Widths alternate 2, 3, 2, 3 so every
            // frame sees a change. Only five faults reach the handler before the update stops and
            // the player is told.
            Plugin.Synced.Changed += () => { calls++; throw new InvalidOperationException("broken"); };
            for (int i = 0; i < 7; i++)
            {
                Plugin.Cfg.WoodStackWidth.SetFileValue((i % 2 + 2).ToString());
                Host.Frame();
            }
            Assert.Equal(5, calls);
            Assert.Equal(Plugin.TickBrokenMessage, world.Player.LastMessage());
        }
    }
}
