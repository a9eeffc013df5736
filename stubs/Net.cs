// Stand-in for the game's network layer (ZNet, ZDOs, ZRoutedRpc, ZRpc, ZNetScene), not the game's
// code. Every side (machine) plays in this one process: ZDOs are shared objects with an owner uid
// and a DataRevision that each write raises, and what a side sends is queued and delivered on the
// next StandIn.Net.Pump, run as the target's side. Written from what the plug-in calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StandIn;
using UnityEngine;

public sealed class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public byte[] GetArray() { return m_stream.ToArray(); }
    public void Write(byte data) { m_writer.Write(data); }
    public void Write(bool data) { m_writer.Write(data); }
    public void Write(int data) { m_writer.Write(data); }
    public void Write(uint data) { m_writer.Write(data); }
    public void Write(long data) { m_writer.Write(data); }
    public void Write(string data) { m_writer.Write(data ?? ""); }
    public void Write(byte[] data) { m_writer.Write(data.Length); m_writer.Write(data); }
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    public byte ReadByte() { return m_reader.ReadByte(); }
    public bool ReadBool() { return m_reader.ReadBoolean(); }
    public int ReadInt() { return m_reader.ReadInt32(); }
    public uint ReadUInt() { return m_reader.ReadUInt32(); }
    public long ReadLong() { return m_reader.ReadInt64(); }
    public string ReadString() { return m_reader.ReadString(); }
    public byte[] ReadByteArray() { return m_reader.ReadBytes(m_reader.ReadInt32()); }
    public ZDOID ReadZDOID() { return new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32()); }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() { return UserID == 0L && ID == 0u; }
    public bool Equals(ZDOID other) { return UserID == other.UserID && ID == other.ID; }
    public override bool Equals(object obj) { return obj is ZDOID other && Equals(other); }
    public override int GetHashCode() { return UserID.GetHashCode() * 31 + (int)ID; }
    public static bool operator ==(ZDOID a, ZDOID b) { return a.Equals(b); }
    public static bool operator !=(ZDOID a, ZDOID b) { return !a.Equals(b); }
    public override string ToString() { return UserID + ":" + ID; }
}

public static class ZDOVars
{
    public const string s_items = "items";
    public const string s_inUse = "inUse";
    public const string s_fuel = "fuel";
    public const string s_playerID = "playerID";
    public const string s_creator = "creator";
}

// A shared object: one owner writes it, and each write raises DataRevision.
public sealed class ZDO
{
    /// <summary>
    /// One value per name of any type, so a later Set of another type replaces it and the typed Get
    /// then returns its default; the game's ZDO keeps a separate table per value type, where both
    /// would stay.
    /// </summary>
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
    private readonly int m_prefab;
    private long m_owner;
    public ZDOID m_uid;
    public uint DataRevision { get; private set; }

    public ZDO(ZDOID uid, int prefab, long owner) { m_uid = uid; m_prefab = prefab; m_owner = owner; }

    public int GetPrefab() { return m_prefab; }
    public long GetOwner() { return m_owner; }
    public void SetOwner(long uid) { m_owner = uid; }
    public bool HasOwner() { return m_owner != 0L; }
    public bool IsOwner() { return m_owner == ZNet.GetUID(); }

    private void SetValue(string name, object value) { m_values[name] = value; DataRevision++; }
    public void Set(string name, string value) { SetValue(name, value); }
    public void Set(string name, int value) { SetValue(name, value); }
    public void Set(string name, float value) { SetValue(name, value); }
    public void Set(string name, long value) { SetValue(name, value); }
    public void Set(string name, bool value) { SetValue(name, value); }
    public void Set(string name, byte[] value) { SetValue(name, value); }

    private T Get<T>(string name, T defaultValue) { return m_values.TryGetValue(name, out object v) && v is T t ? t : defaultValue; }
    public string GetString(string name, string defaultValue = "") { return Get(name, defaultValue); }
    public int GetInt(string name, int defaultValue = 0) { return Get(name, defaultValue); }
    public float GetFloat(string name, float defaultValue = 0f) { return Get(name, defaultValue); }
    public long GetLong(string name, long defaultValue = 0L) { return Get(name, defaultValue); }
    public bool GetBool(string name, bool defaultValue = false) { return Get(name, defaultValue); }
    public byte[] GetByteArray(string name, byte[] defaultValue = null) { return Get(name, defaultValue); }
}

public sealed class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();
    private uint m_nextId;

    public ZDOMan() { instance = this; }

    // A new object belongs to the side that makes it, and its id carries that side's uid.
    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(ZNet.GetUID(), ++m_nextId), prefabHash, ZNet.GetUID());
        m_objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) { return m_objects.TryGetValue(id, out ZDO zdo) ? zdo : null; }

    // Every side reads the same ZDO objects here, so there is nothing to send ahead.
    public void ForceSendZDO(long peerID, ZDOID id) { }
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;

    public void Awake()
    {
        if (m_zdo == null && ZDOMan.instance != null)
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName().GetStableHashCode());
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.m_instances[m_zdo] = this;
    }

    public string GetPrefabName() { return name.EndsWith("(Clone)") ? name.Substring(0, name.Length - 7) : name; }
    public ZDO GetZDO() { return m_zdo; }
    public bool IsValid() { return m_zdo != null && this; }
    public bool IsOwner() { return IsValid() && m_zdo.IsOwner(); }
    public bool HasOwner() { return IsValid() && m_zdo.HasOwner(); }
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZNet.GetUID()); }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    public void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) { return GetPrefab(name.GetStableHashCode()); }
    public GameObject GetPrefab(int hash) { return m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null; }

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        return zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view.gameObject : null;
    }
}

public sealed class ZNetPeer
{
    public long m_uid;
    public ZRpc m_rpc;
    public ZDOID m_characterID = ZDOID.None;
    public string m_playerName = "";
    public bool m_server;
    public bool m_ready;
    internal Side m_remote;

    public bool IsReady() { return m_ready; }
    // The platform user id of the machine at the other end.
    public string GetHostName() { return m_remote.UserId.ToString(); }
}

// One end of a connection between two sides; what it sends runs at the other end.
public sealed class ZRpc
{
    private readonly Dictionary<string, Action<ZRpc, object[]>> m_functions = new Dictionary<string, Action<ZRpc, object[]>>();
    internal Side m_side;
    internal ZRpc m_other;

    public void Register(string name, Action<ZRpc> f) { m_functions[name] = (rpc, args) => f(rpc); }
    public void Register<T>(string name, Action<ZRpc, T> f) { m_functions[name] = (rpc, args) => f(rpc, (T)args[0]); }

    public void Invoke(string method, params object[] parameters)
    {
        ZRpc other = m_other;
        object[] args = Net.Copy(parameters);
        Net.Send(other.m_side, () =>
        {
            if (other.m_functions.TryGetValue(method, out Action<ZRpc, object[]> f)) f(other, args);
        });
    }
}

public sealed class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    private readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();

    public ZRoutedRpc() { instance = this; }

    public void Register<T>(string name, Action<long, T> f) { m_functions[name] = (sender, args) => f(sender, (T)args[0]); }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        long sender = ZNet.GetUID();
        object[] args = Net.Copy(parameters);
        foreach (Side side in Net.Sides.Where(s => targetPeerID == Everybody || s.Uid == targetPeerID).ToList())
        {
            // The handlers here are the plug-in's: a side without the plug-in has none of them.
            if (!side.Modded) continue;
            Net.Send(side, () =>
            {
                if (m_functions.TryGetValue(methodName, out Action<long, object[]> f)) f(sender, args);
            });
        }
    }
}

public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus { None, Connecting, Connected, ErrorVersion, ErrorDisconnected }

    public struct CrossNetworkUserInfo
    {
        public Splatform.PlatformUserID m_id;
        public string m_displayName;
    }

    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
        public CrossNetworkUserInfo m_userInfo;
    }

    public static ZNet instance;
    // The side whose part runs now; StandIn.Net.RunAs switches it.
    public Side m_side;
    public readonly List<PlayerInfo> m_players = new List<PlayerInfo>();
    public readonly List<string> m_adminList = new List<string>();
    public string m_worldName = "Meadowvale";

    public void Awake()
    {
        instance = this;
        new ZDOMan();
        new ZRoutedRpc();
    }

    public static long GetUID() { return instance != null && instance.m_side != null ? instance.m_side.Uid : 0L; }
    public bool IsServer() { return m_side.Server; }
    public List<ZNetPeer> GetPeers() { return m_side.Peers; }
    public ZNetPeer GetPeer(long uid) { return m_side.Peers.FirstOrDefault(p => p.m_uid == uid); }
    public ZNetPeer GetPeer(ZRpc rpc) { return m_side.Peers.FirstOrDefault(p => p.m_rpc == rpc); }
    public ZNetPeer GetServerPeer() { return IsServer() ? null : m_side.Peers.FirstOrDefault(p => p.m_server); }
    public List<PlayerInfo> GetPlayerList() { return m_players; }
    public string GetWorldName() { return m_worldName; }
    public bool IsAdmin(string hostName) { return m_adminList.Contains(hostName); }
    public bool LocalPlayerIsAdminOrHost() { return IsServer() || IsAdmin(m_side.UserId.ToString()); }

    // A connection step: the side learns of a new peer and readies its end of the connection.
    public void OnNewConnection(ZNetPeer peer) { NewConnection(peer); }

    // The steps themselves, which a side without the plug-in runs unpatched.
    public void NewConnection(ZNetPeer peer)
    {
        peer.m_rpc.Register<ZPackage>("PeerInfo", (rpc, pkg) =>
        {
            if (m_side.Modded) RPC_PeerInfo(rpc, pkg);
            else PeerInfo(rpc, pkg);
        });
        peer.m_rpc.Register<int>("Error", (rpc, status) => m_side.Status = (ConnectionStatus)status);
    }

    // The peer info that admits a peer: the server takes the client in and answers; the client
    // then counts as connected.
    public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg) { PeerInfo(rpc, pkg); }

    public void PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        // Admits any known peer with no version, password, ban or player-count check, which the
        // game's ZNet makes before accepting a client.
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null) return;
        peer.m_ready = true;
        if (!IsServer())
        {
            m_side.Status = ConnectionStatus.Connected;
            return;
        }
        peer.m_characterID = pkg.ReadZDOID();
        peer.m_playerName = pkg.ReadString();
        m_players.Add(new PlayerInfo
        {
            m_name = peer.m_playerName,
            m_characterID = peer.m_characterID,
            m_userInfo = new CrossNetworkUserInfo { m_id = new Splatform.PlatformUserID(pkg.ReadString()), m_displayName = peer.m_playerName },
        });
        rpc.Invoke("PeerInfo", new ZPackage());
    }

    public void Disconnect(ZNetPeer peer)
    {
        m_side.Peers.Remove(peer);
        m_players.RemoveAll(p => p.m_characterID == peer.m_characterID && !p.m_characterID.IsNone());
        ZRpc other = peer.m_rpc.m_other;
        other.m_side.Peers.RemoveAll(p => p.m_rpc == other);
    }

    // Leaving the session: every connection of this side is closed.
    public void Shutdown()
    {
        foreach (ZNetPeer peer in m_side.Peers.ToList()) Disconnect(peer);
        m_side.Status = ConnectionStatus.None;
    }
}
