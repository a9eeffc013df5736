/*
 * Checks chest labels and item-limited piles in a single-player world. Labels are set through the
 * text prompt or ApplyFromPeer. The tests read the stored label and the hover text, which honours
 * muting and word filtering. Piles are built from the config map; each accepts only its mapped
 * item and still serves as a source for pulls.
 */
using System.Linq;
using PeldeBex.ZoneStorage;
using Splatform;
using StandIn;
using UnityEngine;
using UserManagement;
using Xunit;

namespace ZoneStorage.Tests
{
    // Chest labels on the chest owner's machine, and mapped piles.
    public class LabelPileTests
    {
        /// <summary>
        /// The game's own hover text for a chest; a labelled chest shows its label line above this.
        /// </summary>
        private const string GameHover = "Chest\n[<color=yellow><b>E</b></color>] Open (Shift + E: stack all)";

        [Fact]
        public void Owner_labels_a_chest_and_hover_shows_it_or_the_hidden_notice()
        {
            World world = Start.Game();
            Container chest = world.Chests[0];
            // The alternate interaction opens the label prompt instead of the chest grid, so the
            // inventory screen stays hidden.
            Assert.True(chest.Interact(world.Player, false, true));
            Assert.False(InventoryGui.IsVisible());
            // Clean trims the ends and turns the tab into a space. The stored label keeps the
            // tags, while the hover shows "Ore box" without them.
            TextInput.instance.OnEnter("  <b>Ore</b>\tbox ");
            Assert.Equal("<b>Ore</b> box", ZoneStorageControl.GetLabel(chest));
            Assert.StartsWith("Ore box\n", chest.GetHoverText());

            // A label from another author is accepted. Once that author is muted, the hover shows
            // the hidden notice and ForFind returns null, so searches ignore the label. The prompt
            // then opens empty rather than showing the hidden text.
            Assert.Equal(LabelResult.Ok, ChestLabels.ApplyFromPeer(chest, "Nails", "Steam_76561100000000009", world.Player.GetPlayerID()));
            MuteList.Instance.Add(new PlatformUserID("Steam_76561100000000009"));
            Assert.StartsWith("[Hidden: you muted its author]\n", chest.GetHoverText());
            Assert.Null(ChestLabels.ForFind(chest));
            chest.Interact(world.Player, false, true);
            Assert.Equal("", TextInput.instance.m_prefill);
        }

        [Fact]
        public void Labels_filtered_words_and_refusals_from_a_peer()
        {
            World world = Start.Game();
            long me = world.Player.GetPlayerID();
            // An author in the filtered set has the word "darn" replaced by four asterisks, one
            // for each letter.
            RelationsManager.s_filtered.Add(new PlatformUserID("Steam_76561100000000008"));
            ChestLabels.ApplyFromPeer(world.Chests[1], "darn ores", "Steam_76561100000000008", me);
            Assert.Equal("**** ores\n" + GameHover, world.Chests[1].GetHoverText());

            // Refusals in turn: a pile cannot be labelled. A private chest refuses player 77. A
            // ward of radius 2 at (6, 0, 1) covering chest 1 refuses player 77 too. A chest in use
            // refuses even its owner and keeps its empty label.
            Assert.Equal(LabelResult.NotLabelable, ChestLabels.ApplyFromPeer(world.Pile, "x", "", me));
            world.Chests[0].m_privacy = Container.PrivacySetting.Private;
            Assert.Equal(LabelResult.NoAccess, ChestLabels.ApplyFromPeer(world.Chests[0], "x", "", 77L));
            GameObject ward = world.Place("guard_stone", new Vector3(6, 0, 1));
            ward.GetComponent<PrivateArea>().m_radius = 2f;
            ward.GetComponent<PrivateArea>().SetEnabled(true);
            Assert.Equal(LabelResult.NoAccess, ChestLabels.ApplyFromPeer(world.Chests[1], "x", "", 77L));
            world.Chests[2].SetInUse(true);
            Assert.Equal(LabelResult.InUse, ChestLabels.ApplyFromPeer(world.Chests[2], "x", "", me));
            Assert.Equal("", ZoneStorageControl.GetLabel(world.Chests[2]));
        }

        [Fact]
        public void A_built_pile_stores_only_its_item_and_serves_a_pull()
        {
            World world = Start.Game();
            // The built pile is an 8 by 4 grid. At 50 wood per stack, that makes the 1600 shown in
            // the hover text.
            Container pile = world.Place("wood_stack", new Vector3(-3, 0, 3)).GetComponent<Container>();
            Assert.Equal((8, 4), (pile.GetInventory().GetWidth(), pile.GetInventory().GetHeight()));
            ItemDrop.ItemData stone = World.Give(world.Player.GetInventory(), "Stone", 5);
            ItemDrop.ItemData wood = World.Give(world.Player.GetInventory(), "Wood", 30);
            InventoryGui.instance.Show(pile);
            Assert.False(InventoryGui.instance.m_containerGrid.DropItem(world.Player.GetInventory(), stone, 5, new Vector2i(0, 0)));
            Assert.Equal("Only Wood fits here", world.Player.LastMessage());
            Assert.True(InventoryGui.instance.m_containerGrid.DropItem(world.Player.GetInventory(), wood, 30, new Vector2i(0, 0)));
            InventoryGui.instance.Hide();
            Assert.StartsWith("Wood pile (Wood 30/1600)", pile.GetHoverText());
            // A pile that still holds wood cannot be removed.
            Assert.False(pile.CanBeRemoved());

            // Taking chest 0's 40 wood leaves the pile as the only wood source, so the wall's 2
            // wood come from it: 30 - 2 = 28.
            world.Chests[0].GetInventory().RemoveItem("$item_wood", 40);
            world.Aim("wood_wall", new Vector3(2, 0, 2), Quaternion.identity);
            Assert.True(world.Player.TryPlacePiece(world.Prefabs["wood_wall"].GetComponent<Piece>()));
            Assert.Equal(28, pile.GetInventory().CountItems("$item_wood"));

            // With the option off, the pile shows no hover text and refuses interaction.
            Plugin.Cfg.WoodStacks.SetFileValue("false");
            Assert.Equal("", pile.GetHoverText());
            Assert.False(pile.Interact(world.Player, false, false));
        }

        [Fact]
        public void A_changed_map_is_applied_again_and_its_bad_entries_logged()
        {
            World world = Start.Game();
            // The entry "broken" has no colon, so it is logged and skipped; the frame applies the
            // new map. stone_pile then takes Stone and refuses Wood.
            Plugin.Cfg.WoodStackMap.SetFileValue("stone_pile:Stone,broken");
            Host.Frame();
            Assert.True(Start.Logged("Ignored wood stack map entry 'broken'."));
            Container pile = world.Place("stone_pile", new Vector3(-3, 0, 3)).GetComponent<Container>();
            Assert.Null(World.Give(pile.GetInventory(), "Wood", 1));
            Assert.NotNull(World.Give(pile.GetInventory(), "Stone", 1));
        }
    }
}
