// Stand-in for the host program (the game's engine loop and its network), not the game: runs
// frames (Start once, then Update, due Invokes, then the network pump), and plays every side of
// the network in this one process, switching ZNet's side, the local player, the profile and the
// platform user while a side's part runs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using Splatform;
using UnityEngine;
using UserManagement;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static class Host
    {
        public static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        public static float FrameSeconds = 0.05f;

        internal static void Add(MonoBehaviour behaviour) { Behaviours.Add(behaviour); }

        internal static void Call(object target, string method)
        {
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(target, null); }
                catch (TargetInvocationException ex)
                {
                    Console.WriteLine("[Host] " + target.GetType().Name + "." + method + " threw " + ex.InnerException);
                }
                return;
            }
        }

        public static void Frame()
        {
            Time.time += FrameSeconds;
            Time.unscaledTime += FrameSeconds;
            Behaviours.RemoveAll(b => b == null);
            foreach (MonoBehaviour b in Behaviours.ToList())
            {
                if (b == null || !b.enabled || !b.gameObject.activeInHierarchy) continue;
                if (!b.m_started)
                {
                    b.m_started = true;
                    Call(b, "Start");
                }
                Call(b, "Update");
            }
            foreach (MonoBehaviour b in Behaviours.ToList())
                foreach (KeyValuePair<string, float> due in b.m_invokes.Where(i => i.Value <= Time.time).ToList())
                {
                    b.m_invokes.Remove(due.Key);
                    Call(b, due.Key);
                }
            if (ZNet.instance != null) Net.Pump();
            ZInput.m_pressed.Clear();
        }

        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++) Frame();
        }

        // Ends the world and every loaded plug-in object, so a new one can start in this process.
        public static void Reset()
        {
            foreach (MonoBehaviour b in Behaviours) Object.Destroy(b.gameObject);
            Behaviours.Clear();
            Chainloader.PluginInfos.Clear();
            Chainloader.ManagerObject = null;
            CraftingStation.m_allStations.Clear();
            PrivateArea.m_allAreas.Clear();
            Piece.s_allPieces.Clear();
            ZInput.m_pressed.Clear();
            ZInput.m_held.Clear();
            RelationsManager.s_filtered.Clear();
            MuteList.Instance.Clear();
            Player.m_localPlayer = null;
            PlatformManager.DistributionPlatform = new DistributionPlatform();
            ZNet.instance = null;
            ZNetScene.instance = null;
            ZDOMan.instance = null;
            ZRoutedRpc.instance = null;
            Net.Sides.Clear();
            Net.Clear();
        }
    }

    // One machine of the network: its uid, whether it is the server, whether it runs the
    // plug-in, and its player, profile and platform user.
    public sealed class Side
    {
        public long Uid;
        public bool Server;
        public bool Modded = true;
        public Player Player;
        public PlayerProfile Profile;
        public readonly LocalUser User = new LocalUser();
        public readonly List<ZNetPeer> Peers = new List<ZNetPeer>();
        public ZNet.ConnectionStatus Status;
        public Action<ZRpc> OnConnect;

        public PlatformUserID UserId { get { return User.PlatformUserID; } }
    }

    public static class Net
    {
        public static readonly List<Side> Sides = new List<Side>();
        private static List<KeyValuePair<Side, Action>> s_queue = new List<KeyValuePair<Side, Action>>();

        public static Side Current { get { return ZNet.instance.m_side; } }
        public static int Pending { get { return s_queue.Count; } }
        public static Side Find(long uid) { return Sides.FirstOrDefault(s => s.Uid == uid); }

        internal static void Send(Side to, Action deliver) { s_queue.Add(new KeyValuePair<Side, Action>(to, deliver)); }
        internal static void Clear() { s_queue.Clear(); }

        internal static object[] Copy(object[] args)
        {
            return args.Select(a => a is ZPackage p ? new ZPackage(p.GetArray()) : a).ToArray();
        }

        // Delivers what was sent before this call, each part run as its target's side.
        public static void Pump()
        {
            List<KeyValuePair<Side, Action>> batch = s_queue;
            s_queue = new List<KeyValuePair<Side, Action>>();
            foreach (KeyValuePair<Side, Action> message in batch)
                if (Sides.Contains(message.Key)) RunAs(message.Key, message.Value);
        }

        public static void RunAs(Side side, Action action)
        {
            Side was = ZNet.instance.m_side;
            try
            {
                Use(side);
                action();
            }
            finally { Use(was); }
        }

        private static void Use(Side side)
        {
            ZNet.instance.m_side = side;
            Player.m_localPlayer = side.Player;
            if (Game.instance != null) Game.instance.m_playerProfile = side.Profile;
            PlatformManager.DistributionPlatform.LocalUser = side.User;
        }

        public static Side AddSide(long uid, string userId, bool server, bool modded)
        {
            var side = new Side { Uid = uid, Server = server, Modded = modded };
            side.User.PlatformUserID = new PlatformUserID(userId);
            side.User.IsSignedIn = side.UserId.IsValid;
            Sides.Add(side);
            return side;
        }

        // The connection steps: both ends learn of each other, then the client sends its peer
        // info, which the server answers on a later pump.
        public static void Connect(Side client, Side server)
        {
            var clientEnd = new ZRpc { m_side = client };
            var serverEnd = new ZRpc { m_side = server, m_other = clientEnd };
            clientEnd.m_other = serverEnd;
            var serverPeer = new ZNetPeer { m_uid = server.Uid, m_rpc = clientEnd, m_server = true, m_remote = server };
            var clientPeer = new ZNetPeer { m_uid = client.Uid, m_rpc = serverEnd, m_remote = client };
            client.Peers.Add(serverPeer);
            server.Peers.Add(clientPeer);
            client.Status = ZNet.ConnectionStatus.Connecting;
            RunAs(server, () => NewConnection(clientPeer));
            RunAs(client, () => NewConnection(serverPeer));
            // What a client sends of its own before its peer info, such as another version's handshake.
            if (client.OnConnect != null) RunAs(client, () => client.OnConnect(clientEnd));
            RunAs(client, () =>
            {
                var pkg = new ZPackage();
                pkg.Write(client.Player != null ? client.Player.GetZDOID() : ZDOID.None);
                pkg.Write(client.Player != null ? client.Player.name : "");
                pkg.Write(client.UserId.ToString());
                clientEnd.Invoke("PeerInfo", pkg);
            });
        }

        private static void NewConnection(ZNetPeer peer)
        {
            if (Current.Modded) ZNet.instance.OnNewConnection(peer);
            else ZNet.instance.NewConnection(peer);
        }
    }
}
