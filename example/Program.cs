/*
 * Drives the Zone Storage plug-in from the console. It loads the plug-in through the Chainloader,
 * builds the World and gives each a frame, then reads lines until end of input or 'quit'. Each
 * line is split into words and handed to Run, whose switch maps the first word to one action on
 * the local player, a container, a station, the network sides or the plug-in's synced settings.
 * Most actions go through Act, which runs a few frames after the action and prints the player's
 * new messages, so results that take frames to appear show up under the line that caused them.
 * Container numbers are positions in a list rebuilt from Host.Behaviours on every use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using PeldeBex.Core;
using PeldeBex.ZoneStorage;
using StandIn;
using UnityEngine;

namespace ZoneStorage.Example
{
    // The start: plays the host's part. It loads the plug-in as BepInEx does, builds the stand-in
    // world, runs frames, and turns each typed line into one game action (see README).
    public static class Program
    {
        /// <summary>
        /// Built once in Main, after the plug-in has loaded; commands read pieces, stations,
        /// recipes and the workbench from it.
        /// </summary>
        private static World _world;

        public static void Main(string[] args)
        {
            // The plug-in is loaded and given a frame before the world is built, and the world
            // gets its own frame before the first line is read; Load runs the plug-in's Awake, and
            // the frames run Start and Update.
            Chainloader.Load(typeof(Plugin));
            Host.Frame();
            _world = new World();
            Host.Frame();
            Console.WriteLine("Zone Storage example. Type 'help' for the lines it takes, 'quit' to end.");
            string line;
            // ReadLine gives null at end of input, so a script piped in ends the loop without
            // needing 'quit'.
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                // Blank lines and lines starting with # are skipped, so a script may carry its own
                // comments.
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line == "quit") break;
                // Each line is echoed after '> ' so that a script's output shows which line
                // produced what follows it.
                Console.WriteLine("> " + line);
                // Empty entries are dropped, so several spaces between words count as one. Any
                // exception, such as a missing word, a number that does not parse or a First with
                // no match, prints its message after '!' and the loop reads the next line.
                try { Run(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)); }
                catch (Exception ex) { Console.WriteLine("! " + ex.Message); }
            }
        }

        /// <summary>
        /// Dispatches one line by its first word; coming from Main, w has at least one word because
        /// the line was trimmed and checked for length. Words beyond those a command reads are
        /// ignored.
        /// </summary>
        private static void Run(string[] w)
        {
            switch (w[0])
            {
                case "help": Console.WriteLine(Help); break;
                // With no count one frame runs, so 'frames' alone equals 'frames 1'.
                case "frames": Host.Frames(w.Length > 1 ? int.Parse(w[1]) : 1); break;
                case "inv": Show("Inventory", Player.GetInventory()); break;
                case "chests": ListContainers(); break;
                // Containers() is built twice here, once for the name and once for the inventory,
                // and both are indexed by the same N.
                case "chest": Show(Containers()[int.Parse(w[1])].name, Containers()[int.Parse(w[1])].GetInventory()); break;
                // The optional fifth word is the yaw, 0 when absent; the piece is aimed at height
                // 0.
                case "build": Build(w[1], Float(w[2]), Float(w[3]), w.Length > 4 ? Float(w[4]) : 0f); break;
                case "craft": Craft(w[1], w.Length > 2 ? int.Parse(w[2]) : 1, null); break;
                case "upgrade": Upgrade(w[1]); break;
                // Only the exact word 'fuel' adds fuel, and any other second word adds ore; the
                // other arguments are null, which is the 'nothing chosen' of the help text.
                case "smelt": Act(() => { if (w[1] == "fuel") _world.Smelter.OnAddFuel(null, Player, null); else _world.Smelter.OnAddOre(null, Player, null); }); break;
                case "fire": Act(() => _world.Fire.Interact(Player, false, false)); break;
                case "cook": Act(() => { if (w[1] == "fuel") _world.Cooking.OnAddFuelSwitch(null, Player, null); else _world.Cooking.OnInteract(Player); }); break;
                case "ferment": Act(() => _world.Fermenter.Interact(Player, false, false)); break;
                case "stations":
                    foreach (InputPiece station in new InputPiece[] { _world.Smelter, _world.Fire, _world.Cooking, _world.Fermenter })
                        Console.WriteLine("  " + station.name + ": " + station.Describe());
                    break;
                case "rows": Rows(w[1], w[2]); break;
                // The key name is parsed ignoring case, so 'key i' and 'key I' add the same
                // KeyCode; an unknown name throws and Main reports it.
                case "key": Act(() => ZInput.m_pressed.Add((KeyCode)Enum.Parse(typeof(KeyCode), w[1], true))); break;
                // The words after 'type' are rejoined with single spaces: 'type  my   chest'
                // answers 'my chest', and 'type' alone answers an empty string.
                case "type": Act(() => TextInput.instance.OnEnter(string.Join(" ", w.Skip(1)))); break;
                // The value is every word after the key, so 'set S K a b' sets the text 'a b'.
                case "set": SetConfig(w[1], w[2], string.Join(" ", w.Skip(3))); break;
                case "move": Player.transform.position = new Vector3(Float(w[1]), 0, Float(w[2])); break;
                // 'none' unequips by passing null; any other name picks the first carried stack
                // whose drop prefab has that name.
                case "equip": Player.EquipItem(w[1] == "none" ? null : Player.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == w[1])); break;
                case "give": World.Give(Player.GetInventory(), w[1], int.Parse(w[2])); break;
                case "put":
                    // The last two numbers are the grid slot (x, y) in the player's inventory; the
                    // other arguments are fixed.
                    Player.GetInventory().AddItem(w[1], int.Parse(w[2]), 1, 0, 0L, "", new Vector2i(int.Parse(w[3]), int.Parse(w[4])), false, false, false);
                    break;
                case "lockcheck": Console.WriteLine("  bound: " + ZoneStorageControl.BindLockCheckForTest(typeof(LockCheck))); break;
                // Every carried stack of that prefab goes into the locked set at once; UnionWith
                // ignores stacks already in it.
                case "lock": LockCheck.Locked.UnionWith(Player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == w[1])); break;
                case "storage": Storage(Float(w[1]), Float(w[2])); break;
                case "show": ShowWorld(); break;
                case "use": Act(() => Console.WriteLine("  Interact: " + Containers()[int.Parse(w[1])].Interact(Player, false, false))); break;
                case "alt": Act(() => Console.WriteLine("  alt Interact: " + Containers()[int.Parse(w[1])].Interact(Player, false, true))); break;
                case "close": InventoryGui.instance.Hide(); break;
                case "hover": Console.WriteLine("  " + Containers()[int.Parse(w[1])].GetHoverText().Replace("\n", "\n  ")); break;
                case "place": Console.WriteLine("  placed " + _world.Place(w[1], new Vector3(Float(w[2]), 0, Float(w[3]))).name); break;
                case "drag": Drag(w[1], int.Parse(w[2])); break;
                case "remove": Console.WriteLine("  CanBeRemoved: " + Containers()[int.Parse(w[1])].CanBeRemoved()); break;
                case "mute": UserManagement.MuteList.Instance.Add(new Splatform.PlatformUserID(w[1])); break;
                case "filter": UserManagement.RelationsManager.s_filtered.Add(new Splatform.PlatformUserID(w[1])); break;
                case "peer": AddPeer(w[1]); break;
                case "owner":
                    // With a UID the owner is changed first, so the line prints the new owner;
                    // without one it only prints.
                    if (w.Length > 2) Containers()[int.Parse(w[1])].m_nview.GetZDO().SetOwner(long.Parse(w[2]));
                    Console.WriteLine("  owner of " + w[1] + ": " + Containers()[int.Parse(w[1])].m_nview.GetZDO().GetOwner());
                    break;
                case "as":
                {
                    // The rest of the line goes through Run again as the found side, so 'as 3 use
                    // 0' uses container 0 as peer 3.
                    Side side = Net.Find(long.Parse(w[1]));
                    if (side == null) Console.WriteLine("  there is no peer " + w[1]);
                    else Net.RunAs(side, () => Run(w.Skip(2).ToArray()));
                    break;
                }
                case "connect": Connect(w[1]); break;
                case "join": Join(); break;
                case "leave":
                    ZNet.instance.Shutdown();
                    // After Shutdown, if the line runs on the main side that side is marked a
                    // server again, undoing the Server = false that Join sets; one frame runs
                    // before the session state is printed.
                    if (Net.Current == _world.Main) _world.Main.Server = true;
                    Host.Frame();
                    Console.WriteLine("  left; session active: " + VersionHandshake.SessionActive);
                    break;
                // Adds the peer's user id as text, so Net.Find must know the UID.
                case "admin": ZNet.instance.m_adminList.Add(Net.Find(long.Parse(w[1])).UserId.ToString()); break;
                case "settings": Settings(); break;
                case "request": Request(w[1], string.Join(" ", w.Skip(2))); break;
                default: Console.WriteLine("Unknown line; type 'help'."); break;
            }
        }

        /// <summary>
        /// Read on every use rather than cached, so it follows whichever player m_localPlayer
        /// points at when the line runs.
        /// </summary>
        private static Player Player { get { return Player.m_localPlayer; } }

        /// <summary>
        /// Uses the invariant culture, so '1.5' parses with a dot whatever the machine's locale.
        /// </summary>
        private static float Float(string text) { return float.Parse(text, CultureInfo.InvariantCulture); }

        // Runs a game action, a few frames for what it started, and prints the new center message.
        private static void Act(Action action)
        {
            // The count is taken first so that only new messages print: with 3 messages before and
            // 2 added by the action and its five frames, Skip(3) prints just those 2.
            Player player = Player;
            int seen = player.m_messages.Count;
            action();
            Host.Frames(5);
            foreach (string message in player.m_messages.Skip(seen)) Console.WriteLine("  message: " + message);
        }

        private static List<Container> Containers()
        {
            // Builds a fresh list on every call, in Host.Behaviours order and without entries that
            // compare equal to null. Every N in a container command indexes this list, so numbers
            // can shift when containers are placed or removed.
            return Host.Behaviours.OfType<Container>().Where(c => c != null).ToList();
        }

        private static void ListContainers()
        {
            List<Container> all = Containers();
            for (int i = 0; i < all.Count; i++)
                Console.WriteLine("  " + i + " " + all[i].name + " at " + all[i].transform.position + " owner " + all[i].m_nview.GetZDO().GetOwner()
                    + ": " + Contents(all[i].GetInventory()));
        }

        private static string Contents(Inventory inventory)
        {
            // Stacks are grouped by their localized name and their sizes summed, so two stacks of
            // one item holding 20 and 30 print as that name followed by 50. An inventory with no
            // items prints 'empty'.
            var kinds = inventory.GetAllItems().GroupBy(i => Localization.instance.Localize(i.m_shared.m_name))
                .Select(g => g.Key + " " + g.Sum(i => i.m_stack));
            return string.Join(", ", kinds.DefaultIfEmpty("empty"));
        }

        private static void Show(string title, Inventory inventory) { Console.WriteLine("  " + title + ": " + Contents(inventory)); }

        private static void Build(string piece, float x, float z, float yaw)
        {
            // Aim points the build at the spot with the given yaw before TryPlacePiece uses the
            // prefab's Piece; the result is printed inside Act so that its messages follow it.
            _world.Aim(piece, new Vector3(x, 0, z), Quaternion.Yaw(yaw));
            Act(() => Console.WriteLine("  TryPlacePiece: " + Player.TryPlacePiece(_world.Prefabs[piece].GetComponent<Piece>())));
            // Matches by name prefix, so pieces placed earlier from the same prefab, and any whose
            // name merely begins with it, are listed too.
            foreach (Piece placed in Piece.s_allPieces.Where(p => p.name.StartsWith(piece)))
                Console.WriteLine("  " + placed.name + " at " + placed.transform.position + " facing " + placed.transform.rotation);
        }

        // Crafts at the workbench, as the player does with its crafting window open.
        private static void Craft(string item, int count, ItemDrop.ItemData upgrade)
        {
            InventoryGui gui = InventoryGui.instance;
            // Crafting runs with the workbench as the player's current station and the inventory
            // window open; Show(null) opens the window with no container.
            Player.m_currentStation = _world.Workbench;
            if (!InventoryGui.IsVisible()) gui.Show(null);
            // A null upgrade crafts a new item, while a carried ItemData pairs the recipe with
            // that item for an upgrade.
            gui.m_selectedRecipe = new RecipeDataPair(_world.FindRecipe(item), upgrade);
            gui.m_multiCraftAmount = count;
            // AltPlace is held only while Act runs the press and its five frames, and it is
            // released after, so later lines do not see it held.
            if (count > 1) ZInput.m_held.Add("AltPlace");
            Act(gui.OnCraftPressed);
            ZInput.m_held.Remove("AltPlace");
            gui.Hide();
            Show("Inventory", Player.GetInventory());
        }

        // The first carried stack of the item, selected for an upgrade of its recipe; the game
        // offers no upgrade at the item's max quality.
        private static void Upgrade(string item)
        {
            // First throws when no such stack is carried, and Main reports it.
            ItemDrop.ItemData carried = Player.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == item);
            // A craft is tried only below max quality; the quality line after it reads the same
            // ItemData object.
            if (carried.m_quality < carried.m_shared.m_maxQuality) Craft(item, 1, carried);
            else Console.WriteLine("  " + item + " is at its max quality; there is no upgrade");
            Console.WriteLine("  " + item + " quality " + carried.m_quality);
        }

        private static void Rows(string kind, string name)
        {
            // Both kinds of row are built with the workbench as the player's current station.
            Player.m_currentStation = _world.Workbench;
            if (kind == "piece")
            {
                // For a piece, the build is aimed at the player's own position with no rotation
                // before the HUD fills its requirement rows.
                _world.Aim(name, Player.transform.position, Quaternion.identity);
                Hud.instance.SetupPieceInfo(_world.Prefabs[name].GetComponent<Piece>());
                foreach (string row in World.Rows(Hud.instance.m_requirementItems)) Console.WriteLine("  " + row);
                return;
            }
            Recipe recipe = _world.FindRecipe(name);
            GameObject[] rows = InventoryGui.instance.m_recipeRequirementList;
            // Each row gets the recipe resource with the same index, and rows beyond the recipe
            // are hidden: with 2 resources and 4 rows, rows 0 and 1 are filled and rows 2 and 3
            // are switched off.
            for (int i = 0; i < rows.Length; i++)
                if (i < recipe.m_resources.Length) InventoryGui.instance.SetupRequirement(rows[i].transform, recipe.m_resources[i], Player, true, 1, 1);
                else rows[i].SetActive(false);
            foreach (string row in World.Rows(rows)) Console.WriteLine("  " + row);
        }

        // Drags a carried stack into the open container's grid, at its first free slot.
        private static void Drag(string item, int container)
        {
            Container target = Containers()[container];
            InventoryGui gui = InventoryGui.instance;
            // The container's window is opened unless it is already the current container, so the
            // drop goes into its grid.
            if (gui.m_currentContainer != target) gui.Show(target);
            ItemDrop.ItemData stack = Player.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == item);
            Inventory into = target.GetInventory();
            // Slots are numbered row by row and turned back into (x, y) with i % width and i /
            // width: with width 8, i = 10 gives (2, 1). First throws when every slot is taken.
            Vector2i free = Enumerable.Range(0, into.GetWidth() * into.GetHeight()).Select(i => new Vector2i(i % into.GetWidth(), i / into.GetWidth()))
                .First(p => into.GetItemAt(p.x, p.y) == null);
            // The whole stack is dropped at once, with its full m_stack as the amount.
            Act(() => Console.WriteLine("  DropItem: " + gui.m_containerGrid.DropItem(Player.GetInventory(), stack, stack.m_stack, free)));
            Show(target.name, into);
        }

        // Another player on another peer of this process, connected to this side as a client
        // that runs the plug-in.
        private static void AddPeer(string name)
        {
            // Each new side takes one more than the highest uid in use, and its user id ends in
            // that uid padded to two digits, so sides added in turn get distinct uids and user
            // ids.
            long uid = Net.Sides.Max(side => side.Uid) + 1;
            Side peer = Net.AddSide(uid, "Steam_765611000000000" + uid.ToString("00"), false, true);
            // The new player stands one unit along x from the current local player.
            _world.AddPlayer(peer, name, Player.transform.position + new Vector3(1, 0, 0));
            Net.Connect(peer, _world.Main);
            // Three frames run before Status is printed, so the connection has time to settle.
            Host.Frames(3);
            Console.WriteLine("  " + name + " is peer " + uid + " (" + peer.UserId + "), " + peer.Status);
        }

        // A client connecting here: one that runs the plug-in, one that does not, or one that
        // sends another version's handshake.
        private static void Connect(string kind)
        {
            long uid = Net.Sides.Max(side => side.Uid) + 1;
            // Only 'mod' gives a client that runs the plug-in; 'plain', 'other' and any other word
            // give one without it.
            Side client = Net.AddSide(uid, "Steam_765611000000000" + uid.ToString("00"), false, kind == "mod");
            // An 'other' client, when it connects, calls the plug-in's handshake RPC itself with a
            // fixed version text and an empty byte array, which is the other version's handshake
            // the help text describes.
            if (kind == "other")
                client.OnConnect = rpc =>
                {
                    var hello = new ZPackage();
                    hello.Write("0.9.0");
                    hello.Write(new byte[0]);
                    rpc.Invoke(Plugin.Mod.RpcName(VersionHandshake.HandshakeRpc), hello);
                };
            // Connects to Net.Current, the side that is current when the line runs, unlike
            // AddPeer, which always connects to the main side.
            Net.Connect(client, Net.Current);
            Host.Frames(3);
            Console.WriteLine("  peer " + uid + " (" + kind + "): " + client.Status);
        }

        // This side joins a new server side, which runs the plug-in, as a client.
        private static void Join()
        {
            long uid = Net.Sides.Max(side => side.Uid) + 1;
            Side server = Net.AddSide(uid, "Steam_765611000000000" + uid.ToString("00"), true, true);
            // The main side stops being a server before it connects, and 'leave' turns it back.
            // The session state is printed before and after the frames to show what the connection
            // changed.
            _world.Main.Server = false;
            Net.Connect(_world.Main, server);
            Console.WriteLine("  joining server " + uid + "; session active: " + VersionHandshake.SessionActive);
            Host.Frames(3);
            Console.WriteLine("  " + _world.Main.Status + "; session active: " + VersionHandshake.SessionActive);
        }

        /// <summary>
        /// Looks up an entry of the synced config API by name and casts it to the delegate type the
        /// caller gives; a missing name or a wrong type throws, and Main reports it.
        /// </summary>
        private static T Api<T>(string name) { return (T)Plugin.Synced.Api[name]; }

        private static void Settings()
        {
            Console.WriteLine("  role " + Api<Func<string>>(ConfigApiNames.Role)() + ", connected " + Api<Func<bool>>(ConfigApiNames.Connected)()
                + ", active " + Api<Func<bool>>(ConfigApiNames.Active)() + ", world " + Api<Func<string>>(ConfigApiNames.World)()
                + ", can change server " + Api<Func<bool>>(ConfigApiNames.CanChangeServer)());
            Dictionary<string, string> values = Api<Func<Dictionary<string, string>>>(ConfigApiNames.Values)();
            foreach (string key in Api<Func<string[]>>(ConfigApiNames.Keys)())
            {
                string[] slots = Api<Func<string, string[]>>(ConfigApiNames.Describe)(key);
                string[] options = Api<Func<string, string[]>>(ConfigApiNames.Options)(key);
                // Values longer than 40 characters are cut to their first 40 followed by '...'.
                // The parentheses hold the type name, the acceptable range if there is one, and
                // the options, so a bool entry shows '(Boolean, options true|false)'.
                string text = values[key].Length > 40 ? values[key].Substring(0, 40) + "..." : values[key];
                Console.WriteLine("  " + key + " = " + text + " (" + slots[DescribeIndex.TypeName]
                    + (slots[DescribeIndex.Acceptable].Length > 0 ? ", " + slots[DescribeIndex.Acceptable] : "")
                    + (options.Length > 0 ? ", options " + string.Join("|", options) : "") + ")");
            }
        }

        private static void Request(string key, string text)
        {
            // The first line prints the API's immediate answer; three frames later, LastResult and
            // the change counter show what came of it.
            Console.WriteLine("  Request: " + Api<Func<string, string, string>>(ConfigApiNames.Request)(key, text));
            Host.Frames(3);
            Console.WriteLine("  LastResult: " + Api<Func<string>>(ConfigApiNames.LastResult)() + "; changes so far " + Api<Func<int>>(ConfigApiNames.ChangeCounter)());
        }

        private static void SetConfig(string section, string key, string value)
        {
            // Reaches the plug-in's own ConfigFile through the Chainloader by its GUID; the
            // indexer throws for a section and key that were never bound.
            ConfigFile file = Chainloader.PluginInfos["com.garletor.peldebex.zonestorage"].Instance.Config;
            ConfigEntryBase entry = file[section, key];
            // The text is parsed to the entry's type and clamped to its range, so the value
            // printed back can differ: a 1-to-10 entry set to 50 prints 10. One frame runs before
            // the value is read back.
            entry.SetSerializedValue(value);
            Host.Frame();
            Console.WriteLine("  " + section + "." + key + " = " + entry.GetSerializedValue());
        }

        private static void Storage(float x, float z)
        {
            var containers = new List<Container>();
            var piles = new List<string>();
            // The two lists are read as parallel lists: 'pile of' is printed where piles[i] is not
            // null.
            int count = ZoneStorageControl.StorageAt(new Vector3(x, 0, z), containers, piles);
            Console.WriteLine("  StorageAt: " + count + " (lookup version " + ZoneStorageControl.StorageLookupVersion + ")");
            for (int i = 0; i < containers.Count; i++)
                Console.WriteLine("  " + containers[i].name + " at " + containers[i].transform.position + (piles[i] != null ? " pile of " + piles[i] : ""));
        }

        private static void ShowWorld()
        {
            // Only stations whose area marker exists and is active are listed as zone circles,
            // with the station's build range as the radius.
            foreach (CraftingStation station in CraftingStation.m_allStations.Where(s => s.m_areaMarker != null && s.m_areaMarker.activeSelf))
                Console.WriteLine("  zone circle: " + station.name + " radius " + station.m_rangeBuild);
            // The seconds left are the text's timeout minus the current time, rounded with the
            // format '0'.
            foreach (Chat.NpcText text in Chat.instance.m_npcTexts)
                Console.WriteLine("  world text over " + text.m_talker.name + " at " + text.m_talker.transform.position + ": "
                    + text.m_topic + " | " + text.m_text.Replace("\n", ", ") + " (" + (text.m_timeout - Time.time).ToString("0") + " s)");
            if (TextInput.IsVisible()) Console.WriteLine("  prompt open: " + TextInput.instance.m_topic);
            Console.WriteLine("  last message: " + Player.LastMessage());
        }

        private const string Help = @"frames [n]                run n frames (default 1)
inv | chests | chest N    the player's inventory, every container, container N
build PIECE X Z [YAW]     place a piece with the hammer at (X, 0, Z)
craft ITEM [COUNT]        craft at the workbench (COUNT > 1 holds AltPlace)
upgrade ITEM              upgrade the first carried ITEM at the workbench, one quality up
smelt ore|fuel            use the smelter with nothing chosen
fire                      use the campfire
cook item|fuel            use the cooking station
ferment                   use the fermenter
stations                  what each station holds
key KEY                   press a key for one frame (I deposit, O find, the ShowZonesKey)
type TEXT                 answer the open text prompt (empty: just 'type')
set SECTION KEY VALUE     set a config entry in the file
move X Z | equip ITEM|none | give ITEM N | put ITEM N X Y   move or equip the player, add items
lockcheck | lock ITEM     bind the stand-in lock check; lock the carried stacks of ITEM
storage X Z               ZoneStorageControl.StorageAt a point
use N | alt N | close     use container N (opens it), alt-use it (label prompt), close the open one
hover N | remove N        container N's hover text; whether it may be removed
place PIECE X Z           place a piece directly (e.g. a pile: wood_stack, stone_pile, bar_copper_stack)
drag ITEM N               drag the carried ITEM stack into container N
mute USER | filter USER   mute a platform user; have their texts shown through the word filter
peer NAME                 add a player on another peer (a client with the plug-in), connected here
owner N [UID]             show container N's owner, or give it to peer UID
as UID LINE               run a line as peer UID (its player, profile and user)
connect mod|plain|other   a client connects here: with the plug-in, without it, or with another version
join | leave              join a new server (with the plug-in) as a client; leave the server
admin UID                 put peer UID on the server's admin list
settings                  the synced settings in force on this side, with options, through the config API
request KEY VALUE         ask for a change through the config API (e.g. request Zones.Deposit false)
show                      zone circles, world texts, open prompt, last message
rows piece NAME | rows recipe ITEM   requirement rows with their colour
quit                      end";
    }
}
