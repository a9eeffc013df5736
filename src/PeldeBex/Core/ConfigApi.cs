/*
 * ConfigApiNames fixes the keys of the dictionary ConfigApi.Build returns, and DescribeIndex fixes
 * the slots of each Describe array. Most values are delegates over the SyncedConfig, so a reader
 * gets live values on each call. Request validates through Check and then acts by role. With no
 * network or on the server, it writes the file value and clears any override. A client sends the
 * canonical text to the server over an RPC and returns Sent. On the server, ApplyFromPeer repeats
 * the admin and validation checks and then sets an override. TakeResult records each settled
 * result and raises the Result event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

namespace PeldeBex.Core;

internal static class ConfigApiNames
{
    public const string ApiVersion = "ApiVersion";
    public const string Guid = "Guid";
    public const string Name = "Name";
    public const string ModVersion = "ModVersion";
    public const string Active = "Active";
    public const string Keys = "Keys";
    public const string Describe = "Describe";
    public const string Options = "Options";
    public const string Values = "Values";
    public const string Connected = "Connected";
    public const string Role = "Role";
    public const string World = "World";
    public const string CanChangeServer = "CanChangeServer";
    public const string Request = "Request";
    public const string LastResult = "LastResult";
    public const string OnResult = "OnResult";
    public const string OnChanged = "OnChanged";
    public const string ChangeCounter = "ChangeCounter";
}

// Slot positions in the array returned by ISyncedEntry.Describe.
internal static class DescribeIndex
{
    /// <summary>
    /// Length is the size of the array, six slots.
    /// </summary>
    public const int TypeName = 0, Default = 1, Description = 2, Acceptable = 3, Min = 4, Max = 5, Length = 6;
}

/// <summary>
/// The dictionary a config manager reads, one entry per ConfigApiNames key. A change request is
/// validated here; the server or single player sets the file value, a client sends it to the
/// server when this player is an admin, and the server checks it again before it sets its override.
/// </summary>
internal static class ConfigApi
{
    /// <summary>
    /// Published under the ApiVersion key.
    /// </summary>
    public const int Version = 1;
    public const string Ok = "ok";
    public const string Sent = "sent";
    private const string NotAdmin = "Only an admin can change the server's settings.";

    /// <summary>
    /// Holds the last result of any Request. A client send sets it to Sent without raising Result;
    /// TakeResult sets it and raises Result.
    /// </summary>
    private static string _lastResult = "";
    private static event Action<string, string> Result;

    /// <summary>
    /// Each call builds a new dictionary. OnResult and OnChanged only add handlers and offer no way
    /// to remove them.
    /// </summary>
    public static Dictionary<string, object> Build(SyncedConfig synced)
    {
        ModInfo mod = synced.Mod;
        return new Dictionary<string, object>
        {
            { ConfigApiNames.ApiVersion, Version },
            { ConfigApiNames.Guid, mod.Guid },
            { ConfigApiNames.Name, mod.Name },
            { ConfigApiNames.ModVersion, mod.Version },
            { ConfigApiNames.Active, new Func<bool>(() => VersionHandshake.SessionActive) },
            { ConfigApiNames.Keys, new Func<string[]>(() => synced.Entries.Select(e => e.Key).ToArray()) },
            { ConfigApiNames.Describe, new Func<string, string[]>(key => synced.Find(key)?.Describe()) },
            { ConfigApiNames.Options, new Func<string, string[]>(key => synced.Find(key)?.Options()) },
            { ConfigApiNames.Values, new Func<Dictionary<string, string>>(() => synced.Entries.ToDictionary(e => e.Key, e => e.EffectiveText())) },
            { ConfigApiNames.Connected, new Func<bool>(() => ZNet.instance != null && ZNet.instance.GetServerPeer() != null) },
            { ConfigApiNames.Role, new Func<string>(Role) },
            { ConfigApiNames.World, new Func<string>(() => ZNet.instance != null ? ZNet.instance.GetWorldName() : "") },
            { ConfigApiNames.CanChangeServer, new Func<bool>(CanChangeServer) },
            { ConfigApiNames.Request, new Func<string, string, string>((key, text) => Request(synced, key, text)) },
            { ConfigApiNames.LastResult, new Func<string>(() => _lastResult) },
            { ConfigApiNames.OnResult, new Action<Action<string, string>>(handler => Result += handler) },
            { ConfigApiNames.OnChanged, new Action<Action>(handler => synced.Changed += handler) },
            { ConfigApiNames.ChangeCounter, new Func<int>(() => synced.ChangeCount) },
        };
    }

    private static string Role()
    {
        if (ZNet.instance == null) return "none";
        if (!ZNet.instance.IsServer()) return "client";
        // A server with no connected peers reports single.
        return ZNet.instance.GetPeers().Count > 0 ? "server" : "single";
    }

    private static bool CanChangeServer()
    {
        // Without a network any caller may change settings.
        return ZNet.instance == null || ZNet.instance.LocalPlayerIsAdminOrHost();
    }

    // Empty when the key names a setting and the text is valid for it; the reason otherwise.
    private static string Check(SyncedConfig synced, string key, string text, out ISyncedEntry entry, out string canonical)
    {
        entry = synced.Find(key);
        canonical = null;
        // Validate also produces the canonical text that is stored or sent.
        return entry == null ? "Unknown setting " + key + "." : entry.Validate(text, out canonical);
    }

    private static string Request(SyncedConfig synced, string key, string text)
    {
        string refusal = Check(synced, key, text, out ISyncedEntry entry, out string canonical);
        // Refusals are recorded and raised through TakeResult like any other result.
        if (refusal.Length > 0) return TakeResult(key, refusal);
        if (ZNet.instance == null || ZNet.instance.IsServer())
        {
            // The host's own request is the value in force: an admin's override gives way to it.
            if (entry.HasOverride) entry.SetOverride(null);
            // The canonical text from Validate is written, not the caller's raw text.
            entry.SetFileValue(canonical);
            return TakeResult(key, Ok);
        }
        ZNetPeer server = ZNet.instance.GetServerPeer();
        // With no server peer, or a non-admin local player, the refusal is returned without
        // sending.
        if (server == null || !CanChangeServer()) return TakeResult(key, NotAdmin);
        // Key and canonical text travel as one string built by KeyText. The server's answer is not
        // awaited here, so the caller only learns Sent.
        server.m_rpc.Invoke(synced.Mod.RpcName(VersionHandshake.RequestRpc), VersionHandshake.KeyText(key, canonical));
        _lastResult = Sent;
        return Sent;
    }

    // Server: the request of an admitted admin peer, validated again, becomes the server's override.
    internal static string ApplyFromPeer(SyncedConfig synced, ZRpc rpc, string key, string text)
    {
        ZNetPeer peer = ZNet.instance.GetPeer(rpc);
        // The peer must be known, admitted by the version handshake and on the server's admin
        // list.
        if (peer == null || !VersionHandshake.Admitted(rpc) || !ZNet.instance.IsAdmin(peer.GetHostName()))
            return NotAdmin;
        string refusal = Check(synced, key, text, out ISyncedEntry entry, out string canonical);
        if (refusal.Length > 0) return refusal;
        // The server's own file value is untouched; the override is set to the canonical text.
        entry.SetOverride(canonical);
        Log.Info(peer.GetHostName() + " set " + key + " to " + canonical + ".");
        return Ok;
    }

    /// <summary>
    /// Shared by every settled result, so LastResult and the Result event always agree.
    /// </summary>
    internal static string TakeResult(string key, string result)
    {
        _lastResult = result;
        Result?.Invoke(key, result);
        return result;
    }
}
