// Stand-in world for the host program, not the game's content: a workbench zone with chests, a
// wood pile, a smelter, a fire, a cooking station, a fermenter, items, pieces, recipes and a
// player, shared by the example and the tests. Build it after the plug-in has started, as the
// game wakes its world after BepInEx has loaded the plug-ins.
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    /// <summary>
    /// The constructor fills the localization table and builds the item and piece prefabs as
    /// assets, so they never wake. It registers them in ObjectDB and ZNetScene while _GameMain is
    /// still inactive, then activates it, so every manager wakes with its lists already filled.
    /// After that it adds the GUI, the player and the placed pieces. Place clones a prefab from
    /// Prefabs and stamps it with the local player's id. Chest and Give fill inventories on top of
    /// Place, and the public fields let tests reach each placed object.
    /// </summary>
    public sealed class World
    {
        // Prefab name, token, shown name, max stack, max quality.
        private static readonly (string, string, string, int, int)[] Items =
        {
            ("Wood", "item_wood", "Wood", 50, 1), ("Stone", "item_stone", "Stone", 50, 1), ("Resin", "item_resin", "Resin", 50, 1),
            ("CopperOre", "item_copperore", "Copper ore", 30, 1), ("TinOre", "item_tinore", "Tin ore", 30, 1),
            ("Copper", "item_copper", "Copper", 30, 1), ("Coal", "item_coal", "Coal", 50, 1),
            ("RawMeat", "item_boar_meat", "Boar meat", 20, 1), ("CookedMeat", "item_boar_meat_cooked", "Cooked boar meat", 20, 1),
            ("MeadBaseTasty", "item_mead_base_tasty", "Tasty mead base", 10, 1), ("MeadTasty", "item_mead_tasty", "Tasty mead", 10, 1),
            ("ArrowWood", "item_arrow_wood", "Wood arrow", 100, 1), ("Club", "item_club", "Club", 1, 4), ("Hammer", "item_hammer", "Hammer", 1, 1),
        };

        private static readonly Dictionary<string, string> Texts = new Dictionary<string, string>
        {
            ["piece_workbench"] = "Workbench", ["piece_chest_wood"] = "Chest", ["piece_woodpile"] = "Wood pile", ["piece_stonepile"] = "Stone pile",
            ["piece_barstack_copper"] = "Copper bar stack", ["piece_woodwall"] = "Wood wall", ["piece_wooddoor"] = "Wood door", ["piece_clubrack"] = "Club rack",
            ["piece_smelter"] = "Smelter", ["piece_firepit"] = "Campfire", ["piece_cookingstation"] = "Cooking station", ["piece_fermenter"] = "Fermenter",
            ["piece_guardstone"] = "Ward", ["KEY_Use"] = "E", ["piece_container_open"] = "Open", ["piece_container_empty"] = "Empty",
            ["msg_stackall_hover"] = "(Shift + E: stack all)", ["msg_stackall"] = "Stacked", ["msg_missingrequirement"] = "Missing requirements",
            ["msg_invalidplacement"] = "Invalid placement", ["inventory_full"] = "Inventory full", ["msg_cantopen"] = "You can't open this",
            ["msg_inuse"] = "In use", ["msg_privatezone"] = "Private zone", ["msg_added"] = "Added", ["msg_donthaveany"] = "You don't have any",
            ["msg_itsfull"] = "It's full", ["msg_noprocessableitems"] = "You have nothing to add", ["msg_nocookitems"] = "You have nothing to cook",
            ["msg_needfire"] = "Needs fire", ["piece_fermenter_needroof"] = "Needs a roof", ["piece_fermenter_exposed"] = "Exposed",
            ["text_hidden_notification_muted"] = "Hidden: you muted its author", ["text_hidden_notification_ugc_settings"] = "Hidden by your content settings",
        };

        public readonly Side Main;
        public readonly Player Player;
        public readonly PieceTable Hammer = new PieceTable();
        public readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
        public readonly List<Recipe> Recipes = new List<Recipe>();
        public readonly CraftingStation Workbench;
        public readonly List<Container> Chests = new List<Container>();
        public readonly Container Pile;
        public readonly Smelter Smelter;
        public readonly Fireplace Fire;
        public readonly CookingStation Cooking;
        public readonly Fermenter Fermenter;
        private readonly ObjectDB _db;

        // The main side is this process's machine: the server of a world played alone.
        public World()
        {
            var localization = new Localization();
            foreach (KeyValuePair<string, string> text in Texts) localization.m_translations[text.Key] = text.Value;
            new ZoneSystem();
            new DLCMan();
            Main = Net.AddSide(1, "Steam_76561100000000001", true, true);
            Main.Profile = new PlayerProfile(1001);

            var core = new GameObject("_GameMain");
            core.SetActive(false);
            core.AddComponent<Game>();
            core.AddComponent<ZNet>().m_side = Main;
            ObjectDB db = _db = core.AddComponent<ObjectDB>();
            ZNetScene scene = core.AddComponent<ZNetScene>();
            foreach ((string name, string token, string shown, int stack, int quality) in Items)
            {
                localization.m_translations[token] = shown;
                GameObject prefab = Asset(name);
                ItemDrop drop = prefab.AddComponent<ItemDrop>();
                drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$" + token, m_maxStackSize = stack, m_maxQuality = quality };
                drop.m_itemData.m_dropPrefab = prefab;
                db.m_items.Add(prefab);
            }
            db.m_items.Single(i => i.name == "Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = Hammer;

            CraftingStation workbench = Station("piece_workbench");
            PiecePrefab("piece_chest_wood", "Wood", 10).gameObject.AddComponent<Container>().m_name = "$piece_chest_wood";
            PiecePrefab("wood_stack", "Wood", 10).m_name = "$piece_woodpile";
            PiecePrefab("stone_pile", "Stone", 10).m_name = "$piece_stonepile";
            PiecePrefab("bar_copper_stack", "Copper", 2).m_name = "$piece_barstack_copper";
            PiecePrefab("wood_wall", "Wood", 2).m_craftingStation = workbench;
            PiecePrefab("wood_door", "Wood", 4, "Resin", 2).m_craftingStation = workbench;
            PiecePrefab("club_rack", "Wood", 4, "Club", 1).m_craftingStation = workbench;
            PiecePrefab("piece_smelter", "Stone", 10).gameObject.AddComponent<Smelter>().m_fuelItem = Drop("Coal");
            Prefabs["piece_smelter"].GetComponent<Smelter>().m_conversion.Add(new ItemConversion { m_from = Drop("CopperOre"), m_to = Drop("Copper") });
            Prefabs["piece_smelter"].GetComponent<Smelter>().m_conversion.Add(new ItemConversion { m_from = Drop("TinOre"), m_to = Drop("Copper") });
            PiecePrefab("piece_firepit", "Stone", 5).gameObject.AddComponent<Fireplace>().m_fuelItem = Drop("Wood");
            CookingStation cooking = PiecePrefab("piece_cookingstation", "Wood", 2).gameObject.AddComponent<CookingStation>();
            cooking.m_conversion.Add(new ItemConversion { m_from = Drop("RawMeat"), m_to = Drop("CookedMeat"), m_seconds = 2f });
            cooking.m_fuelItem = Drop("Wood");
            PiecePrefab("piece_fermenter", "Wood", 10).gameObject.AddComponent<Fermenter>().m_conversion.Add(
                new ItemConversion { m_from = Drop("MeadBaseTasty"), m_to = Drop("MeadTasty"), m_seconds = 5f });
            PiecePrefab("guard_stone", "Stone", 5).gameObject.AddComponent<PrivateArea>();
            Hammer.m_pieces.AddRange(Prefabs.Values.Where(p => p.GetComponent<Piece>() != null));
            AddRecipe("Club", 1, workbench, "Wood", 6);
            AddRecipe("ArrowWood", 20, workbench, "Wood", 8);
            db.m_recipes.AddRange(Recipes);
            scene.m_prefabs.AddRange(Prefabs.Values);
            core.SetActive(true);
            Game.instance.m_playerProfile = Main.Profile;
            Splatform.PlatformManager.DistributionPlatform.LocalUser = Main.User;

            var gui = new GameObject("_GameGui");
            gui.AddComponent<Hud>();
            gui.AddComponent<InventoryGui>();
            gui.AddComponent<TextInput>();
            gui.AddComponent<Chat>();

            Player = AddPlayer(Main, "Ari", new Vector3(1, 0, 1));
            Player.EquipItem(Give(Player.GetInventory(), "Hammer", 1));
            Workbench = Place("piece_workbench", new Vector3(0, 0, 0)).GetComponent<CraftingStation>();
            Chests.Add(Chest(new Vector3(3, 0, 0), "Wood", 40, "Resin", 10));
            Chests.Add(Chest(new Vector3(6, 0, 0), "Stone", 30, "CopperOre", 13));
            Chests.Add(Chest(new Vector3(9, 0, 0), "Coal", 20, "RawMeat", 5, "MeadBaseTasty", 3, "Club", 1));
            Chest(new Vector3(40, 0, 0), "Wood", 50);
            Pile = Place("wood_stack", new Vector3(-3, 0, 0)).GetComponent<Container>();
            Smelter = Place("piece_smelter", new Vector3(0, 0, 5)).GetComponent<Smelter>();
            Fire = Place("piece_firepit", new Vector3(2, 0, 5)).GetComponent<Fireplace>();
            Cooking = Place("piece_cookingstation", new Vector3(3, 0, 5)).GetComponent<CookingStation>();
            Fermenter = Place("piece_fermenter", new Vector3(5, 0, 5)).GetComponent<Fermenter>();
        }

        private static GameObject Asset(string name) { return new GameObject(name, true); }
        private ItemDrop Drop(string item) { return _db.GetItemPrefab(item).GetComponent<ItemDrop>(); }

        // A networked piece prefab with its cost, given as item and amount pairs.
        private Piece PiecePrefab(string name, params object[] cost)
        {
            GameObject prefab = Asset(name);
            prefab.AddComponent<ZNetView>();
            Piece piece = prefab.AddComponent<Piece>();
            piece.m_name = "$" + name;
            piece.m_resources = Enumerable.Range(0, cost.Length / 2).Select(i => new Piece.Requirement
                { m_resItem = Drop((string)cost[2 * i]), m_amount = (int)cost[2 * i + 1] }).ToArray();
            Prefabs[name] = prefab;
            return piece;
        }

        private CraftingStation Station(string name)
        {
            CraftingStation station = PiecePrefab(name, "Wood", 10).gameObject.AddComponent<CraftingStation>();
            station.m_name = "$" + name;
            station.m_areaMarker = new GameObject("AreaMarker", true);
            station.m_areaMarker.transform.SetParent(station.transform);
            station.m_areaMarker.AddComponent<CircleProjector>().m_radius = station.m_rangeBuild;
            return station;
        }

        private void AddRecipe(string item, int amount, CraftingStation station, string resource, int cost)
        {
            Recipes.Add(new Recipe
            {
                name = "Recipe_" + item, m_item = Drop(item), m_amount = amount, m_craftingStation = station,
                m_resources = new[] { new Piece.Requirement { m_resItem = Drop(resource), m_amount = cost, m_amountPerLevel = cost / 2 } },
            });
        }

        public Recipe FindRecipe(string item) { return Recipes.FirstOrDefault(r => r.m_item.name == item); }

        // A player on the given side, made while that side runs so its character carries its uid.
        public Player AddPlayer(Side side, string name, Vector3 at)
        {
            Player player = null;
            Net.RunAs(side, () =>
            {
                var go = new GameObject(name);
                go.transform.position = at;
                go.AddComponent<ZNetView>();
                player = go.AddComponent<Player>();
                side.Player = player;
                side.Profile = side.Profile ?? new PlayerProfile(1000 + side.Uid);
                player.SetPlayerID(side.Profile.GetPlayerID());
            });
            ZNet.instance.m_players.Add(new ZNet.PlayerInfo
            {
                m_name = name, m_characterID = player.GetZDOID(),
                m_userInfo = new ZNet.CrossNetworkUserInfo { m_id = side.UserId, m_displayName = name },
            });
            return player;
        }

        // A piece placed in the world by the local player.
        public GameObject Place(string prefab, Vector3 at)
        {
            GameObject placed = Object.Instantiate(Prefabs[prefab], at, Quaternion.identity);
            placed.GetComponent<Piece>().SetCreator(Player.GetPlayerID());
            return placed;
        }

        private Container Chest(Vector3 at, params object[] contents)
        {
            var chest = Place("piece_chest_wood", at).GetComponent<Container>();
            for (int i = 0; i < contents.Length; i += 2) Give(chest.GetInventory(), (string)contents[i], (int)contents[i + 1]);
            return chest;
        }

        public static ItemDrop.ItemData Give(Inventory inventory, string item, int amount)
        {
            return inventory.AddItem(item, amount, 1, 0, 0L, "", new Vector2i(-1, -1), false, false, false);
        }

        // Aims the build ghost of a piece at a point, as the player's placement does.
        public void Aim(string piece, Vector3 at, Quaternion rotation)
        {
            Hammer.m_selectedPiece = Prefabs[piece].GetComponent<Piece>();
            if (Player.m_placementGhost == null) Player.m_placementGhost = new GameObject("PlacementGhost");
            Player.m_placementGhost.transform.position = at;
            Player.m_placementGhost.transform.rotation = rotation;
        }

        // The text and colour of each shown requirement row.
        public static IEnumerable<string> Rows(GameObject[] rows)
        {
            return rows.Where(r => r.activeSelf).Select(r => r.transform.Find("res_amount").GetComponent<TMP_Text>())
                .Select(t => t.text + " " + t.color);
        }
    }
}
