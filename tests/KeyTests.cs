/*
 * Drives the mod's keyboard actions and its query calls through a single-player game. Each test
 * starts from a fresh world from Start.Game, then acts through Put and Press. It checks the
 * world's chests, the player's inventory and the last message shown. Start.Game must run first,
 * because Put, Press and every assertion read the world it builds.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PeldeBex.Core;
using PeldeBex.ZoneStorage;
using StandIn;
using UnityEngine;
using Xunit;

namespace ZoneStorage.Tests
{
    // The deposit, zone and find keys and the calls for other code, in single player.
    public class KeyTests
    {
        /// <summary>
        /// Puts the stack at an exact grid cell. Row 0 is the hotbar, which the deposit test relies
        /// on to show hotbar items stay carried. It returns the added stack so a caller can mark
        /// that exact stack, as the lock test does.
        /// </summary>
        private static ItemDrop.ItemData Put(Player player, string item, int amount, int x, int y)
        {
            return player.GetInventory().AddItem(item, amount, 1, 0, 0L, "", new Vector2i(x, y), false, false, false);
        }

        /// <summary>
        /// The key is added before the frame runs, so the plugin's update sees it pressed during
        /// that one frame.
        /// </summary>
        private static void Press(KeyCode key)
        {
            ZInput.m_pressed.Add(key);
            Host.Frame();
        }

        [Fact]
        public void Deposit_stores_kinds_where_they_are_held_and_keeps_hotbar_and_equipped()
        {
            World world = Start.Game();
            Put(world.Player, "Wood", 30, 0, 1);
            Put(world.Player, "CopperOre", 5, 1, 1);
            Put(world.Player, "Resin", 4, 3, 0);
            Put(world.Player, "TinOre", 6, 2, 1);
            // Worked result: chest 0 ends with 70 wood, its 40 plus the 30 carried. Chest 1 ends
            // with 18 copper ore, its 13 plus 5. The summary counts 30 + 5 = 35 items in 2
            // containers. Tin ore, with no container already holding it, stays carried, as do the
            // equipped hammer and the hotbar resin.
            Press(KeyCode.I);
            Assert.Equal(70, world.Chests[0].GetInventory().CountItems("$item_wood"));
            Assert.Equal(18, world.Chests[1].GetInventory().CountItems("$item_copperore"));
            Assert.Equal(new[] { "$item_hammer", "$item_resin", "$item_tinore" },
                world.Player.GetInventory().GetAllItems().Select(i => i.m_shared.m_name).OrderBy(n => n));
            Assert.Equal("Stored 35 items in 2 containers", world.Player.LastMessage());
        }

        [Fact]
        public void Deposit_label_pass_not_in_a_zone_and_the_broken_patch_notice()
        {
            World world = Start.Game();
            // Labelling chest 2 "Ores" lets the label pass send tin ore there even though chest 2
            // held none before.
            ChestLabels.Apply(world.Player, world.Chests[2], "Ores", false);
            Put(world.Player, "TinOre", 6, 2, 1);
            Press(KeyCode.I);
            Assert.Equal(6, world.Chests[2].GetInventory().CountItems("$item_tinore"));

            // A spot far from every station, so the deposit has no zone to work in.
            world.Player.transform.position = new Vector3(100, 0, 100);
            Press(KeyCode.I);
            Assert.Equal("Not in a station zone", world.Player.LastMessage());

            world.Player.transform.position = new Vector3(1, 0, 1);
            // Swapping in a group whose only patch cannot apply makes the deposit key show the
            // notice instead of storing anything.
            Plugin.PullNetwork = PatchGroup.Apply(Plugin.Mod, "Broken", new[] { typeof(BrokenPatch) });
            Press(KeyCode.I);
            Assert.Equal(ZoneStorageControl.DepositBrokenMessage, world.Player.LastMessage());
        }

        /// <summary>
        /// Player has no method of this name, so applying this group cannot succeed.
        /// </summary>
        [HarmonyPatch(typeof(Player), "NoSuchMethod")]
        private static class BrokenPatch
        {
            private static void Postfix() { }
        }

        [Fact]
        public void Zone_circles_show_in_build_mode_and_hide_on_leaving_it()
        {
            World world = Start.Game();
            // Circles appear only with the option on and a build tool equipped; two frames let the
            // update act. Unequipping leaves build mode, and the next frames hide the marker
            // again.
            Plugin.Cfg.ShowZones.Value = true;
            Host.Frames(2);
            Assert.True(world.Workbench.m_areaMarker.activeSelf);
            world.Player.EquipItem(null);
            Host.Frames(2);
            Assert.False(world.Workbench.m_areaMarker.activeSelf);
        }

        [Fact]
        public void Find_tells_counts_and_marks_the_nearest_then_an_empty_entry_clears()
        {
            World world = Start.Game();
            // With one marker allowed, the count is chest 0's 40 wood plus the 5 given to chest 2,
            // making 45 in 2 containers. Only the nearest, chest 0, gets a marker, and the other
            // is reported as not marked.
            Plugin.Cfg.FindMaxMarkers.Value = 1;
            World.Give(world.Chests[2].GetInventory(), "Wood", 5);
            Press(KeyCode.O);
            Assert.True(TextInput.IsVisible());
            TextInput.instance.OnEnter("wood");
            Assert.Equal("Wood: 45 in 2 containers, 1 more not marked", world.Player.LastMessage());
            Assert.Equal(new[] { world.Chests[0].gameObject }, Chat.instance.m_npcTexts.Select(t => t.m_talker));
            Press(KeyCode.O);
            // Submitting an empty search removes the markers left by the last one.
            TextInput.instance.OnEnter("");
            Assert.Empty(Chat.instance.m_npcTexts);

            world.Player.transform.position = new Vector3(100, 0, 100);
            // Outside any zone, Find returns 0 and shows the not-in-zone message.
            Assert.Equal(0, ZoneStorageControl.Find(world.Player, "wood"));
            Assert.Equal(FindInZone.NotInZone, world.Player.LastMessage());
        }

        [Fact]
        public void StorageAt_lists_the_zone_nearest_first_and_a_bound_lock_keeps_a_stack()
        {
            World world = Start.Game();
            var containers = new List<Container>();
            var piles = new List<string>();
            // StorageAt fills both lists nearest first from (-2, 0, 0): the pile, then chests 0 to
            // 2. The second list holds each pile's item and null for a plain chest. It returns the
            // count, or 0 outside a zone.
            Assert.Equal(4, ZoneStorageControl.StorageAt(new Vector3(-2, 0, 0), containers, piles));
            Assert.Equal(new[] { world.Pile, world.Chests[0], world.Chests[1], world.Chests[2] }, containers);
            Assert.Equal(new[] { "Wood", null, null, null }, piles);
            Assert.Equal(0, ZoneStorageControl.StorageAt(new Vector3(100, 0, 100), containers, piles));

            // With LockCheck bound, a stack in its Locked set is skipped by the deposit, so all 30
            // wood stays on the player.
            Assert.True(ZoneStorageControl.BindLockCheckForTest(typeof(LockCheck)));
            LockCheck.Locked.Add(Put(world.Player, "Wood", 30, 0, 1));
            Press(KeyCode.I);
            Assert.Equal(30, world.Player.GetInventory().CountItems("$item_wood"));

            // Without a PullNetwork group, StorageAt returns -1 rather than 0, telling "off" apart
            // from "no storage".
            Plugin.PullNetwork = null;
            Assert.Equal(-1, ZoneStorageControl.StorageAt(Vector3.zero, containers, piles));
        }

        [Fact]
        public void Sources_leave_out_private_group_warded_and_in_use_chests()
        {
            World world = Start.Game();
            // Zones are resolved for a piece at the origin; all four containers start out as
            // sources.
            ZoneSet zones = ZoneResolver.ForInputPiece(Vector3.zero);
            Assert.Equal(4, SourceFinder.Find(world.Player, zones).Count);
            // Each change removes one source: chest 0 becomes private to creator 99, who is not
            // the player. Chest 1 becomes group-only, and chest 2 is marked in use. A ward of
            // creator 99 with radius 3 at (-3, 0, 2) covers the pile. The call with true as its
            // third argument still finds exactly one.
            world.Chests[0].m_privacy = Container.PrivacySetting.Private;
            world.Chests[0].m_nview.GetZDO().Set(ZDOVars.s_creator, 99L);
            world.Chests[1].m_privacy = Container.PrivacySetting.Group;
            world.Chests[2].SetInUse(true);
            GameObject ward = world.Place("guard_stone", new Vector3(-3, 0, 2));
            ward.GetComponent<Piece>().SetCreator(99L);
            ward.GetComponent<PrivateArea>().m_radius = 3f;
            ward.GetComponent<PrivateArea>().SetEnabled(true);
            Assert.Empty(SourceFinder.Find(world.Player, zones));
            Assert.Single(SourceFinder.Find(world.Player, zones, true));
        }
    }
}
