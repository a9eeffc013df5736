/*
 * Runs a second peer in the same process as a Net side, with Net.RunAs executing code on that
 * side. The tests cover pulls and deposits that must first take over a chest owned by the other
 * peer. They also cover the owner's answers to refused, repeated or unknown pull requests, a pull
 * that never gets an answer, and label writes routed to the owner. The owner applies its checks
 * before storing anything.
 */
using PeldeBex.ZoneStorage;
using StandIn;
using UnityEngine;
using Xunit;

namespace ZoneStorage.Tests
{
    // Hand-overs and routed labels: a second peer in this process, its side run by the stand-in network.
    public class NetworkTests
    {
        /// <summary>
        /// The user ID is a fixed prefix plus uid only when none is given. An empty string is kept
        /// as given, which the anonymous peer uses. Three frames run before the side is returned.
        /// </summary>
        internal static Side Peer(World world, long uid, string name, string userId = null)
        {
            Side side = Net.AddSide(uid, userId ?? "Steam_7656110000000000" + uid, false, true);
            world.AddPlayer(side, name, new Vector3(2, 0, 1));
            Net.Connect(side, world.Main);
            Host.Frames(3);
            return side;
        }

        /// <summary>
        /// Field order of a pull request as the owner reads it: protocol byte, request ID, player
        /// ID, then the chest's ZDO ID.
        /// </summary>
        private static ZPackage PullRequest(byte protocol, long requestId, long playerId, Container chest)
        {
            var pkg = new ZPackage();
            pkg.Write(protocol);
            pkg.Write(requestId);
            pkg.Write(playerId);
            pkg.Write(chest.m_nview.GetZDO().m_uid);
            return pkg;
        }

        [Fact]
        public void Pull_and_deposit_through_chests_another_peer_owns()
        {
            World world = Start.Game();
            Side bo = Peer(world, 2, "Bo");
            world.Chests[0].m_nview.GetZDO().SetOwner(bo.Uid);
            world.Chests[1].m_nview.GetZDO().SetOwner(bo.Uid);
            // The first placement returns false, since the wood sits in a chest Bo owns. Moving
            // the aim afterwards does not move the door: it lands at the first pose. Chest 0 drops
            // from 40 to 36 wood and ends owned by the main peer.
            world.Aim("wood_door", new Vector3(2, 0, 2), Quaternion.Yaw(90));
            Assert.False(world.Player.TryPlacePiece(world.Prefabs["wood_door"].GetComponent<Piece>()));
            world.Aim("wood_door", new Vector3(7, 0, 7), Quaternion.identity);
            Host.Frames(4);
            Assert.Contains(Piece.s_allPieces, p => p.name.StartsWith("wood_door") && p.transform.position.Equals(new Vector3(2, 0, 2)));
            Assert.Equal(36, world.Chests[0].GetInventory().CountItems("$item_wood"));
            Assert.Equal(world.Main.Uid, world.Chests[0].m_nview.GetZDO().GetOwner());

            // The deposit also waits for the hand-over: chest 1 goes from 13 to 18 copper ore and
            // changes owner.
            world.Player.GetInventory().AddItem("CopperOre", 5, 1, 0, 0L, "", new Vector2i(0, 1), false, false, false);
            ZInput.m_pressed.Add(KeyCode.I);
            Host.Frames(4);
            Assert.Equal(18, world.Chests[1].GetInventory().CountItems("$item_copperore"));
            Assert.Equal(world.Main.Uid, world.Chests[1].m_nview.GetZDO().GetOwner());
            Assert.Equal("Stored 5 items in 1 container", world.Player.LastMessage());
        }

        [Fact]
        public void Hand_over_refusals_duplicates_protocol_and_timeout()
        {
            World world = Start.Game();
            Plugin.Cfg.DebugLogging.Value = true;
            Side bo = Peer(world, 2, "Bo");
            long boId = bo.Player.GetPlayerID();
            Container chest = world.Chests[0];
            // Sends one request as Bo to the main peer, then runs two frames for the answer.
            void Ask(byte protocol, long id, long playerId)
            {
                Net.RunAs(bo, () => ZRoutedRpc.instance.InvokeRoutedRPC(world.Main.Uid, Plugin.Mod.RpcName(Names.PullRpc), PullRequest(protocol, id, playerId, chest)));
                Host.Frames(2);
            }

            // Request 11 names the main player's ID instead of Bo's and is refused. 12 meets a
            // private chest, 13 a chest in use, and 14 an unknown protocol byte. The chest stays
            // with the main peer throughout.
            Ask(2, 11, world.Player.GetPlayerID());
            chest.m_privacy = Container.PrivacySetting.Private;
            Ask(2, 12, boId);
            chest.m_privacy = Container.PrivacySetting.Public;
            chest.SetInUse(true);
            Ask(2, 13, boId);
            Ask(3, 14, boId);
            Assert.True(Start.Logged("Pull 11: player"));
            Assert.True(Start.Logged("Pull 12: no access."));
            Assert.True(Start.Logged("Pull 13: container in use."));
            Assert.True(Start.Logged("Ignored a pull request with an unknown protocol version."));
            Assert.Equal(world.Main.Uid, chest.m_nview.GetZDO().GetOwner());

            chest.SetInUse(false);
            // Reusing ID 12 after clearing the in-use flag gets the stored first answer again,
            // still not granted.
            Ask(2, 12, boId);
            Assert.True(Start.Logged("Duplicate pull request 12 from 2; sent the first answer again."));
            Assert.True(Start.Logged("Pull answer for request 12 (granted=False)"));

            // Nothing answers the pull sent to this side. After fifty frames it times out with one
            // step waiting, and the build reports missing materials.
            Side silent = Net.AddSide(3, "Steam_76561100000000003", false, false);
            chest.m_nview.GetZDO().SetOwner(silent.Uid);
            world.Aim("wood_wall", new Vector3(2, 0, 2), Quaternion.identity);
            Assert.False(world.Player.TryPlacePiece(world.Prefabs["wood_wall"].GetComponent<Piece>()));
            Host.Frames(50);
            Assert.True(Start.Logged("Pull timed out with 1 step(s) still waiting"));
            Assert.Equal("Not enough materials in zone", world.Player.LastMessage());
        }

        [Fact]
        public void A_label_from_another_peer_is_written_by_the_owner_after_its_checks()
        {
            World world = Start.Game();
            Side bo = Peer(world, 2, "Bo");
            Container chest = world.Chests[0];
            // Bo labels through the prompt on his own side. The main peer, as owner, writes the
            // label and records Bo's user ID under the author key.
            Net.RunAs(bo, () =>
            {
                Assert.True(chest.Interact(bo.Player, false, true));
                TextInput.instance.OnEnter("Bo's box");
            });
            Host.Frames(2);
            Assert.Equal("Bo's box", ZoneStorageControl.GetLabel(chest));
            Assert.Equal(bo.UserId.ToString(), chest.m_nview.GetZDO().GetString(Plugin.Mod.ZdoKey(Names.LabelAuthorKey)));

            // Field order of a label request: version byte 1, chest ID, player ID, text, then
            // author.
            void Label(Side from, long playerId, string text, string author)
            {
                var pkg = new ZPackage();
                pkg.Write((byte)1);
                pkg.Write(chest.m_nview.GetZDO().m_uid);
                pkg.Write(playerId);
                pkg.Write(text);
                pkg.Write(author);
                Net.RunAs(from, () => ZRoutedRpc.instance.InvokeRoutedRPC(world.Main.Uid, Plugin.Mod.RpcName(Names.SetLabelRpc), pkg));
            }
            // Bo sends the main player's ID as his own, so the owner refuses it and the label
            // stays.
            Label(bo, world.Player.GetPlayerID(), "Mine now", "");
            Host.Frames(2);
            Assert.Equal("Bo's box", ZoneStorageControl.GetLabel(chest));
            Assert.True(Start.Logged("is not the sender's own"));

            // Cy has an empty user ID and gives an author that is not a platform ID, so this
            // request is refused as well.
            Side anonymous = Peer(world, 4, "Cy", "");
            Label(anonymous, anonymous.Player.GetPlayerID(), "Cy's box", "not-a-user");
            Host.Frames(2);
            Assert.Equal("Bo's box", ZoneStorageControl.GetLabel(chest));
            Assert.True(Start.Logged("the author is not a platform user ID"));
        }
    }
}
