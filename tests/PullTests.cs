/*
 * Exercises building, crafting, upgrading and the stations, with materials coming from zone chests
 * instead of the player. Each action goes through the game's own entry points, so the plug-in's
 * patches do the pulling, and frames run so pulls and crafts can finish. The later tests call Reqs
 * and PullTransaction directly, to check amounts and the outcomes of starting a pull.
 */
using System.Linq;
using PeldeBex.ZoneStorage;
using StandIn;
using UnityEngine;
using Xunit;

namespace ZoneStorage.Tests
{
    // Building, crafting and the stations: materials in zone chests, none carried; each through
    // the plug-in's patches.
    public class PullTests
    {
        private static int Count(Container c, string token) { return c.GetInventory().CountItems(token); }

        // Presses craft at the workbench for the recipe, or an upgrade of the given item, with
        // AltPlace held for a batch of the amount.
        private static InventoryGui Craft(World world, string item, ItemDrop.ItemData upgrade, int amount)
        {
            // The station is set directly, so the recipe counts as made at the workbench.
            world.Player.m_currentStation = world.Workbench;
            InventoryGui gui = InventoryGui.instance;
            gui.Show(null);
            gui.m_selectedRecipe = new RecipeDataPair(world.FindRecipe(item), upgrade);
            gui.m_multiCraftAmount = amount;
            // Holding AltPlace makes the press craft m_multiCraftAmount at once instead of one.
            ZInput.m_held.Add("AltPlace");
            gui.OnCraftPressed();
            // Five frames let the pull and the craft finish before the caller checks counts.
            Host.Frames(5);
            return gui;
        }

        [Fact]
        public void Build_pulls_from_the_zone_and_places_at_the_frozen_pose()
        {
            World world = Start.Game();
            Quaternion turn = Quaternion.Yaw(90);
            world.Aim("wood_door", new Vector3(2, 0, 2), turn);
            // The door takes 4 wood and 2 resin from chest 0 (40 to 36, 10 to 8), and none stays
            // on the player afterwards.
            Assert.True(world.Player.TryPlacePiece(world.Prefabs["wood_door"].GetComponent<Piece>()));
            Host.Frames(5);
            Piece placed = Piece.s_allPieces.Single(p => p.name.StartsWith("wood_door"));
            Assert.Equal(new Vector3(2, 0, 2), placed.transform.position);
            Assert.Equal(turn, placed.transform.rotation);
            Assert.Equal(36, Count(world.Chests[0], "$item_wood"));
            Assert.Equal(8, Count(world.Chests[0], "$item_resin"));
            Assert.Equal(0, world.Player.GetInventory().CountItems("$item_wood"));
        }
    
        [Fact]
        public void Requirements_and_rows_count_zone_storage_but_never_quality_items()
        {
            World world = Start.Game();
            // Only 2 wood is carried, yet the door can be built, and both rows show white, because
            // chest storage counts toward the need.
            World.Give(world.Player.GetInventory(), "Wood", 2);
            world.Aim("wood_door", new Vector3(2, 0, 2), Quaternion.identity);
            Piece door = world.Prefabs["wood_door"].GetComponent<Piece>();
            Assert.True(world.Player.HaveRequirements(door, Player.RequirementMode.CanBuild));
            Hud.instance.SetupPieceInfo(door);
            Assert.Equal(new[] { "4 " + Color.white, "2 " + Color.white }, World.Rows(Hud.instance.m_requirementItems));
            world.Player.m_currentStation = world.Workbench;
            // Three Clubs at quality 1 are met from zone wood.
            Assert.True(world.Player.HaveRequirements(world.FindRecipe("Club"), false, 1, 3));
            // The club rack costs a Club, a quality item: the one in a chest never counts.
            Assert.False(world.Player.HaveRequirements(world.Prefabs["club_rack"].GetComponent<Piece>(), Player.RequirementMode.CanBuild));
            Plugin.Cfg.Building.SetFileValue("false");
            Hud.instance.SetupPieceInfo(door);
            // With building off, only carried wood counts, so the 4-wood row turns red.
            Assert.Equal("4 " + Color.red, World.Rows(Hud.instance.m_requirementItems).First());
        }

        [Fact]
        public void Craft_pulls_the_batch_and_DoCrafting_makes_nothing_from_storage_alone()
        {
            World world = Start.Game();
            // A batch of two gives 40 arrows and takes 16 wood from chest 0, 8 per craft (40 to
            // 24).
            InventoryGui gui = Craft(world, "ArrowWood", null, 2);
            Assert.Equal(40, world.Player.GetInventory().CountItems("$item_arrow_wood"));
            Assert.Equal(24, Count(world.Chests[0], "$item_wood"));
            Assert.Equal(0, world.Player.GetInventory().CountItems("$item_wood"));

            // Calling DoCrafting directly, with nothing carried, makes no Club. Only the press
            // pulls from the zone.
            gui.m_craftRecipe = world.FindRecipe("Club");
            gui.m_multiCrafting = false;
            gui.DoCrafting(world.Player);
            Assert.Equal(0, world.Player.GetInventory().CountItems("$item_club"));
            Assert.Equal("Missing requirements", world.Player.LastMessage());
        }

        [Fact]
        public void Upgrade_pulls_the_next_quality_for_one_craft()
        {
            World world = Start.Game();
            ItemDrop.ItemData club = World.Give(world.Player.GetInventory(), "Club", 1);
            // An upgrade is a single craft whatever the batch amount: quality goes to 2 and chest
            // 0 loses 3 wood (40 to 37).
            Craft(world, "Club", club, 5);
            Assert.Equal(2, club.m_quality);
            Assert.Equal(37, Count(world.Chests[0], "$item_wood"));
            Assert.Equal(0, world.Player.GetInventory().CountItems("$item_wood"));
        }

        [Fact]
        public void Smelter_takes_one_ore_and_one_fuel_from_the_zone()
        {
            World world = Start.Game();
            // Ore and fuel are pulled one each: chest 1's copper ore goes from 13 to 12, and chest
            // 2's coal from 20 to 19.
            world.Smelter.OnAddOre(null, world.Player, null);
            world.Smelter.OnAddFuel(null, world.Player, null);
            Host.Frames(2);
            Assert.Equal(new[] { "$item_copperore" }, world.Smelter.m_queue);
            Assert.Equal(1f, world.Smelter.GetFuel());
            Assert.Equal(12, Count(world.Chests[1], "$item_copperore"));
            Assert.Equal(19, Count(world.Chests[2], "$item_coal"));
        }

        [Fact]
        public void Fire_takes_fuel_from_the_zone()
        {
            World world = Start.Game();
            // m_canTurnOff lets a plain use turn the fire off; here the fire is out, so the use
            // adds one wood (40 to 39).
            world.Fire.m_canTurnOff = true;
            world.Fire.Interact(world.Player, false, false);
            Assert.Equal(1f, world.Fire.GetFuel());
            Assert.Equal(39, Count(world.Chests[0], "$item_wood"));
            // Held use on the burning fire, its wood in a chest another peer owns: the rerun after
            // the hand-over stays a hold and refuels instead of turning the fire off.
            world.Chests[0].m_nview.GetZDO().SetOwner(NetworkTests.Peer(world, 2, "Bo").Uid);
            Host.Frames(2);
            world.Fire.Interact(world.Player, true, false);
            Host.Frames(4);
            // The second wood brings the fuel to 2.
            Assert.Equal(2f, world.Fire.GetFuel());
            Assert.False(world.Fire.IsOff());
        }

        [Fact]
        public void Cooking_station_and_fermenter_take_their_input_from_the_zone()
        {
            World world = Start.Game();
            // The fire is lit first, then the station is fuelled and fed. Meat goes from 5 to 4
            // and mead base from 3 to 2, with nothing taken from the player.
            world.Fire.Interact(world.Player, false, false);
            world.Cooking.OnAddFuelSwitch(null, world.Player, null);
            world.Cooking.OnInteract(world.Player);
            world.Fermenter.Interact(world.Player, false, false);
            Assert.Equal(1f, world.Cooking.GetFuel());
            Assert.Equal(4, Count(world.Chests[2], "$item_boar_meat"));
            Assert.Equal(Fermenter.Status.Fermenting, world.Fermenter.GetStatus());
            Assert.Equal(2, Count(world.Chests[2], "$item_mead_base_tasty"));
            Assert.Equal(0, world.Player.GetInventory().CountItems("$item_boar_meat"));
        }
    
        [Fact]
        public void Reqs_split_upgrader_resources_and_multiply_batches()
        {
            World world = Start.Game();
            Recipe recipe = world.FindRecipe("Club");
            // A second requirement marked m_upgraderResource is added, using the same item with
            // amount 1.
            recipe.m_resources = new[] { recipe.m_resources[0], new Piece.Requirement { m_resItem = recipe.m_resources[0].m_resItem, m_amount = 1, m_upgraderResource = true } };
            // Away from an upgrader station, only the normal resource counts: 6 wood times 3
            // crafts is 18.
            Assert.Equal(new[] { 18 }, Reqs.ForRecipe(world.Player, recipe, 1, 3).Select(n => n.Amount));
            world.Player.m_currentStation = world.Workbench;
            world.Workbench.m_upgrader = true;
            // At an upgrader, only the upgrader resource counts: 1 times 2 is 2.
            Assert.Equal(new[] { 2 }, Reqs.ForRecipe(world.Player, recipe, 1, 2).Select(n => n.Amount));
            world.Workbench.m_upgrader = false;
            // At quality 3 for one craft, the normal resource gives 6.
            Assert.Equal(new[] { 6 }, Reqs.ForRecipe(world.Player, recipe, 3, 1).Select(n => n.Amount));
        }

        [Fact]
        public void TryStart_covered_not_enough_no_room_and_busy()
        {
            World world = Start.Game();
            Player player = world.Player;
            ZoneSet zones = ZoneResolver.ForInputPiece(world.Workbench.transform.position);
            World.Give(player.GetInventory(), "Resin", 3);
            // 3 carried resin cover a need of 3, so nothing is pulled. 41 wood is more than the 40
            // in the zone, so the pull is refused and the chest is left untouched. No tin at all
            // leaves TryStartAny unavailable.
            Assert.Equal(PullOutcome.Covered, PullTransaction.TryStart(player, zones, new() { new Need("$item_resin", 3, 50) }, null));
            Assert.Equal(PullOutcome.Unavailable, PullTransaction.TryStart(player, zones, new() { new Need("$item_wood", 41, 50) }, null));
            Assert.Equal(40, Count(world.Chests[0], "$item_wood"));
            Assert.Equal(PullOutcome.Unavailable, PullTransaction.TryStartAny(player, zones, new[] { "$item_tinore" }, null));

            while (player.GetInventory().GetEmptySlots() > 0) World.Give(player.GetInventory(), "Stone", 50);
            Assert.Equal(PullOutcome.Unavailable, PullTransaction.TryStart(player, zones, new() { new Need("$item_wood", 5, 50) }, null));
            Assert.Equal("Inventory full", player.LastMessage());
            Assert.Equal(PullOutcome.Unavailable, PullTransaction.TryStartAny(player, zones, new[] { "$item_coal" }, null));

            Side other = Net.AddSide(2, "Steam_76561100000000002", false, true);
            world.Chests[0].m_nview.GetZDO().SetOwner(other.Uid);
            player.GetInventory().RemoveItem("$item_stone", 200);
            // Wood in a chest another side owns needs a hand-over, so the pull waits. A second
            // TryStart while it waits is refused with "Still fetching materials".
            Assert.Equal(PullOutcome.Pending, PullTransaction.TryStart(player, zones, new() { new Need("$item_wood", 5, 50) }, null));
            Assert.Equal(PullOutcome.Unavailable, PullTransaction.TryStart(player, zones, new() { new Need("$item_coal", 1, 50) }, null));
            Assert.Equal("Still fetching materials", player.LastMessage());
            Assert.Equal(PullOutcome.Pending, PullTransaction.TryStartAny(player, zones, new[] { "$item_coal" }, null));
        }
    }
}
