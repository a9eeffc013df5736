/*
 * These tests check that settings the server sends override each client's own file values until
 * the client disconnects, that only peers passing the version handshake stay connected, and that
 * the config API can list, describe and change settings. Each test starts a game, adds peers as
 * sides and reads values inside `Net.RunAs` as that side. Most checks run only after host frames,
 * because the tests expect sync and requests to take effect then rather than at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PeldeBex.Core;
using PeldeBex.ZoneStorage;
using StandIn;
using Xunit;

namespace ZoneStorage.Tests
{
    // Synced settings, the version handshake and the config API: this side is the server; peers
    // are clients in this process. Every side reads the one config file, so a client's own file
    // value is set while acting as that client.
    public class SyncTests
    {
        /// <summary>
        /// Looks up a config API delegate by name and casts it to the type the caller asks for, so
        /// a wrong type argument throws InvalidCastException.
        /// </summary>
        private static T Api<T>(string name) { return (T)Plugin.Synced.Api[name]; }

        private static T As<T>(Side side, Func<T> read)
        {
            // The value is captured by the lambda, and `default(T)` is returned if `RunAs` never
            // calls `read`.
            T value = default(T);
            Net.RunAs(side, () => value = read());
            return value;
        }

        [Fact]
        public void The_servers_values_hold_on_a_client_until_it_leaves()
        {
            World world = Start.Game();
            Side bo = NetworkTests.Peer(world, 2, "Bo");
            Net.RunAs(bo, () => Plugin.Cfg.Deposit.SetFileValue("false"));
            // Bo's file says false, yet the server's value is in force.
            Assert.True(As(bo, () => Plugin.Cfg.Deposit.Value));

            int changed = 0;
            Plugin.Synced.Changed += () => changed++;
            Plugin.Cfg.WoodStackWidth.SetFileValue("6");
            // Bo runs a frame before the host frames run.
            Net.RunAs(bo, () => Host.Frame());
            Host.Frames(3);
            Assert.Equal(6, As(bo, () => Plugin.Cfg.WoodStackWidth.Value));
            // The test expects exactly two raises of the shared event in this process for the one
            // width change.
            Assert.Equal(2, changed);
            Assert.True(As(bo, () => Plugin.Cfg.Deposit.Value));

            Net.RunAs(bo, () => ZNet.instance.Shutdown());
            // After shutdown the client falls back to its own file value.
            Assert.False(As(bo, () => Plugin.Cfg.Deposit.Value));
        }

        [Fact]
        public void Only_a_peer_with_the_same_version_is_admitted()
        {
            World world = Start.Game();
            Side plain = Net.AddSide(3, "Steam_76561100000000003", false, false);
            Net.Connect(plain, world.Main);
            Side other = Net.AddSide(4, "Steam_76561100000000004", false, false);
            // This peer sends its own handshake as soon as it connects, and the test expects the
            // server to refuse it.
            other.OnConnect = rpc =>
            {
                var hello = new ZPackage();
                hello.Write("0.9.0");
                hello.Write(new byte[0]);
                rpc.Invoke(Plugin.Mod.RpcName(VersionHandshake.HandshakeRpc), hello);
            };
            Net.Connect(other, world.Main);
            Side bo = Net.AddSide(2, "Steam_76561100000000002", false, true);
            Net.Connect(bo, world.Main);
            // Before any frame runs, the session is inactive, so Bo does not yet treat the
            // Building feature as on.
            Assert.False(As(bo, () => VersionHandshake.SessionActive));
            Assert.False(As(bo, () => Plugin.On(Plugin.Building, Plugin.Cfg.Building)));
            Host.Frames(3);
            Assert.Equal(ZNet.ConnectionStatus.ErrorVersion, plain.Status);
            Assert.Equal(ZNet.ConnectionStatus.ErrorVersion, other.Status);
            Assert.Equal(ZNet.ConnectionStatus.Connected, bo.Status);
            // Only Bo is left in the server's peer list.
            Assert.Equal(new long[] { 2 }, world.Main.Peers.ConvertAll(p => p.m_uid));
            Assert.True(As(bo, () => VersionHandshake.SessionActive));
        }

        [Fact]
        public void The_config_api_describes_lists_and_changes_settings()
        {
            World world = Start.Game();
            const string key = "WoodStacks.WoodStackWidth";
            Assert.Contains(key, Api<Func<string[]>>(ConfigApiNames.Keys)());
            // Describe returns an array read by `DescribeIndex` positions, giving type Int32,
            // default 8 and range 1 to 8 here.
            Assert.Equal(new[] { "Int32", "8", "1", "8" }, new[] { DescribeIndex.TypeName, DescribeIndex.Default, DescribeIndex.Min, DescribeIndex.Max }
                .Select(i => Api<Func<string, string[]>>(ConfigApiNames.Describe)(key)[i]));
            Assert.Equal(new[] { "true", "false" }, Api<Func<string, string[]>>(ConfigApiNames.Options)("Zones.Deposit"));
            Assert.Equal("single", Api<Func<string>>(ConfigApiNames.Role)());

            var results = new List<string>();
            Api<Action<Action<string, string>>>(ConfigApiNames.OnResult)((k, r) => results.Add(k + "=" + r));
            int counter = Api<Func<int>>(ConfigApiNames.ChangeCounter)();
            // The leading space in " 6" is still accepted as ok.
            Assert.Equal("ok", Api<Func<string, string, string>>(ConfigApiNames.Request)(key, " 6"));
            Host.Frame();
            Assert.Equal("6", Api<Func<Dictionary<string, string>>>(ConfigApiNames.Values)()[key]);
            // One accepted change raises the counter by exactly one.
            Assert.Equal(counter + 1, Api<Func<int>>(ConfigApiNames.ChangeCounter)());
            Assert.Equal(new[] { key + "=ok" }, results);
            Assert.Equal(6, Plugin.Cfg.WoodStackWidth.Value);

            // The host's own request comes after an admin's override and is the value in force.
            Side bo = NetworkTests.Peer(world, 2, "Bo");
            ZNet.instance.m_adminList.Add(bo.UserId.ToString());
            // As an admin, Bo sets the value to 3, and the server sends it back after frames.
            Net.RunAs(bo, () => Api<Func<string, string, string>>(ConfigApiNames.Request)(key, "3"));
            Host.Frames(3);
            Assert.Equal(3, As(bo, () => Plugin.Cfg.WoodStackWidth.Value));
            // The host's later request replaces Bo's 3 on both sides.
            Assert.Equal("ok", Api<Func<string, string, string>>(ConfigApiNames.Request)(key, "6"));
            Host.Frames(3);
            Assert.Equal(6, Plugin.Cfg.WoodStackWidth.Value);
            Assert.Equal(6, As(bo, () => Plugin.Cfg.WoodStackWidth.Value));
        }

        [Fact]
        public void Requests_refuse_bad_text_and_non_admins_and_an_admin_sets_the_server_override()
        {
            World world = Start.Game();
            var request = Api<Func<string, string, string>>(ConfigApiNames.Request);
            // Both refusals name the bad text, for a value out of range and for a non-number.
            Assert.StartsWith("'30' is outside 1 to 8", request("WoodStacks.WoodStackWidth", "30"));
            Assert.StartsWith("'wide' is not a Int32", request("WoodStacks.WoodStackWidth", "wide"));
            Assert.Equal(4, Plugin.Cfg.WoodStackHeight.Value);

            Side bo = NetworkTests.Peer(world, 2, "Bo");
            // The same request fails for a non-admin and is sent once Bo is on the admin list.
            Assert.StartsWith("Only an admin", As(bo, () => request("Zones.Building", "false")));
            ZNet.instance.m_adminList.Add(bo.UserId.ToString());
            Assert.Equal("sent", As(bo, () => request("Zones.Building", "false")));
            Host.Frames(3);
            // The server answers ok, while Bo's own call only reports "sent".
            Assert.Equal("ok", Api<Func<string>>(ConfigApiNames.LastResult)());
            Assert.False(Plugin.Cfg.Building.Value);
            Assert.False(As(bo, () => Plugin.Cfg.Building.Value));
            // The override changes the value in force but not the server's file entry.
            Assert.True(Plugin.Cfg.Building.Entry.Value);
        }
    }
}
