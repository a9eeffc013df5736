using System;
using System.Collections.Generic;
using HarmonyLib;

namespace PeldeBex.Core;

/// <summary>
/// Client and server exchange the mod's version over the peer's connection before the peer is
/// admitted. The server admits only a peer whose handshake came with its own version, and answers
/// with its synced values; a client runs the mod's features only once that answer came. Single
/// player and the server are always active. The same connection carries later synced values and
/// the config API's change requests.
/// </summary>
internal static class VersionHandshake
{
    internal const string HandshakeRpc = "Handshake";
    internal const string ValuesRpc = "Values";
    internal const string RequestRpc = "ConfigRequest";
    internal const string ResultRpc = "ConfigResult";

    private static ModInfo _mod;
    private static SyncedConfig _synced;
    private static readonly HashSet<ZRpc> AdmittedPeers = new HashSet<ZRpc>();
    private static bool _confirmed;

    public static Type[] PatchClasses => new[] { typeof(NewConnection), typeof(PeerInfo), typeof(Shutdown) };

    public static void Init(ModInfo mod, SyncedConfig synced)
    {
        _mod = mod;
        _synced = synced;
        AdmittedPeers.Clear();
        _confirmed = false;
    }

    public static bool SessionActive
    {
        get { return ZNet.instance == null || ZNet.instance.IsServer() || _confirmed; }
    }

    internal static bool Admitted(ZRpc rpc) { return AdmittedPeers.Contains(rpc); }

    private static ZPackage Hello(IEnumerable<ISyncedEntry> values)
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(_mod.Version);
        pkg.Write(_synced.Pack(values).GetArray());
        return pkg;
    }

    private static void RPC_Handshake(ZRpc rpc, ZPackage pkg)
    {
        string version = pkg.ReadString();
        bool same = version == _mod.Version;
        if (ZNet.instance.IsServer())
        {
            if (!same)
            {
                Log.Warning("A peer came with " + _mod.Name + " " + version + ", this server runs " + _mod.Version + "; it is refused.");
                return;
            }
            AdmittedPeers.Add(rpc);
            rpc.Invoke(_mod.RpcName(HandshakeRpc), Hello(_synced.Entries));
            return;
        }
        if (!same)
        {
            Log.Error("The server runs " + _mod.Name + " " + version + ", this game " + _mod.Version + ". The mod stays off.");
            return;
        }
        _synced.ApplyServerValues(new ZPackage(pkg.ReadByteArray()));
        _confirmed = true;
        Log.Info("The server confirmed " + _mod.Name + " " + version + ".");
    }

    private static void RPC_Values(ZRpc rpc, ZPackage pkg)
    {
        if (!ZNet.instance.IsServer()) _synced.ApplyServerValues(pkg);
    }

    // Server: an admin's change request, checked again here. The answer is the result text.
    private static void RPC_ConfigRequest(ZRpc rpc, ZPackage pkg)
    {
        string key = pkg.ReadString();
        string text = pkg.ReadString();
        rpc.Invoke(_mod.RpcName(ResultRpc), KeyText(key, ConfigApi.ApplyFromPeer(_synced, rpc, key, text)));
    }

    private static void RPC_ConfigResult(ZRpc rpc, ZPackage pkg)
    {
        ConfigApi.TakeResult(pkg.ReadString(), pkg.ReadString());
    }

    // A setting key and a text: a change request, or the answer to one.
    internal static ZPackage KeyText(string key, string text)
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(key);
        pkg.Write(text);
        return pkg;
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
    private static class NewConnection
    {
        private static void Postfix(ZNet __instance, ZNetPeer peer)
        {
            peer.m_rpc.Register<ZPackage>(_mod.RpcName(HandshakeRpc), RPC_Handshake);
            peer.m_rpc.Register<ZPackage>(_mod.RpcName(ValuesRpc), RPC_Values);
            peer.m_rpc.Register<ZPackage>(_mod.RpcName(RequestRpc), RPC_ConfigRequest);
            peer.m_rpc.Register<ZPackage>(_mod.RpcName(ResultRpc), RPC_ConfigResult);
            if (__instance.IsServer()) return;
            _confirmed = false;
            peer.m_rpc.Invoke(_mod.RpcName(HandshakeRpc), Hello(new ISyncedEntry[0]));
        }
    }

    // The server lets the game admit only a peer whose handshake matched; any other gets the
    // game's version error and is disconnected.
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_PeerInfo))]
    private static class PeerInfo
    {
        private static bool Prefix(ZNet __instance, ZRpc rpc)
        {
            if (!__instance.IsServer() || AdmittedPeers.Contains(rpc)) return true;
            ZNetPeer peer = __instance.GetPeer(rpc);
            Log.Warning("Refused " + (peer != null ? peer.GetHostName() : "a peer") + ": no " + _mod.Name + " " + _mod.Version + " handshake.");
            rpc.Invoke("Error", (int)ZNet.ConnectionStatus.ErrorVersion);
            if (peer != null) __instance.Disconnect(peer);
            return false;
        }
    }

    // Leaving the session ends the server's values on a client; the server forgets its peers.
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
    private static class Shutdown
    {
        private static void Postfix(ZNet __instance)
        {
            if (__instance.IsServer())
            {
                AdmittedPeers.Clear();
                return;
            }
            _confirmed = false;
            _synced.UnlockAll();
        }
    }
}
