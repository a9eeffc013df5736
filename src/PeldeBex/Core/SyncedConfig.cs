/*
 * Holds the mod's synced settings and batches their changes. Bind creates each setting in the
 * BepInEx config file and wraps it in a SyncedEntry, which reports every change through
 * MarkChanged. Tick first sends the server's queued changes to admitted peers in one message, then
 * raises Changed once. Pack and ApplyServerValues write and read that message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

namespace PeldeBex.Core;

/// <summary>
/// The mod's synced settings. Changes are gathered and handled once per Tick: Changed is raised
/// once for the whole burst, and on the server the changed values go to every admitted peer.
/// </summary>
internal sealed class SyncedConfig
{
    private readonly ConfigFile _file;
    private readonly List<ISyncedEntry> _entries = new List<ISyncedEntry>();
    private readonly HashSet<ISyncedEntry> _toSend = new HashSet<ISyncedEntry>();
    private bool _changed;
    /// <summary>
    /// Filled by the Api property the first time it is read, then reused.
    /// </summary>
    private Dictionary<string, object> _api;

    public ModInfo Mod { get; }
    public IReadOnlyList<ISyncedEntry> Entries { get { return _entries; } }
    public int ChangeCount { get; private set; }
    public event Action Changed;

    // The config API of ConfigApi.cs, keyed by ConfigApiNames.
    public Dictionary<string, object> Api { get { return _api ?? (_api = ConfigApi.Build(this)); } }

    public SyncedConfig(ModInfo mod, ConfigFile file)
    {
        Mod = mod;
        _file = file;
    }

    public SyncedEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
    {
        return Bind(section, key, defaultValue, description, null);
    }

    public SyncedEntry<T> Bind<T>(string section, string key, T defaultValue, string description, AcceptableValueBase acceptable)
    {
        // The acceptable values go into the file entry's description and also to the SyncedEntry,
        // which checks text against them.
        ConfigEntry<T> entry = _file.Bind(section, key, defaultValue, new ConfigDescription(description, acceptable));
        SyncedEntry<T> synced = new SyncedEntry<T>(this, entry, acceptable);
        _entries.Add(synced);
        return synced;
    }

    /// <summary>
    /// Gives the first entry whose 'Section.Key' text matches, or null.
    /// </summary>
    public ISyncedEntry Find(string key) { return _entries.FirstOrDefault(e => e.Key == key); }

    // A value is sent on only when it changed on the server; a client's own change stays with it.
    internal void MarkChanged(ISyncedEntry entry, bool send)
    {
        _changed = true;
        // Any change sets the flag, but only a change made with send on a running server queues
        // the entry; the set keeps one copy however often the entry changes before Tick.
        if (send && ZNet.instance != null && ZNet.instance.IsServer()) _toSend.Add(entry);
    }

    public void Tick(float now)
    {
        // Sending comes before the Changed check, as one message for the whole batch and only to
        // admitted peers; clearing afterwards means an entry changed again later is sent again.
        if (_toSend.Count > 0 && ZNet.instance != null && ZNet.instance.IsServer())
        {
            ZPackage pkg = Pack(_toSend);
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (VersionHandshake.Admitted(peer.m_rpc)) peer.m_rpc.Invoke(Mod.RpcName(VersionHandshake.ValuesRpc), pkg);
            _toSend.Clear();
        }
        // Changed and ChangeCount move once per Tick that had changes: three entries changed in
        // one frame add 1.
        if (!_changed) return;
        _changed = false;
        ChangeCount++;
        Changed?.Invoke();
    }

    internal ZPackage Pack(IEnumerable<ISyncedEntry> entries)
    {
        List<ISyncedEntry> list = entries.ToList();
        ZPackage pkg = new ZPackage();
        // The layout is the count, then a key and a text per entry, so two entries give 2, key1,
        // text1, key2, text2; ApplyServerValues reads them in the same order.
        pkg.Write(list.Count);
        foreach (ISyncedEntry entry in list)
        {
            pkg.Write(entry.Key);
            pkg.Write(entry.Serialize());
        }
        return pkg;
    }

    internal void ApplyServerValues(ZPackage pkg)
    {
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string key = pkg.ReadString();
            string text = pkg.ReadString();
            // Both strings are read before the lookup, so an unknown key is skipped without
            // misaligning the entries after it.
            ISyncedEntry entry = Find(key);
            if (entry != null) entry.SetServerValue(text);
            else Log.Warning("The server sent a value for an unknown setting " + key + ".");
        }
    }

    internal void UnlockAll()
    {
        // Drops every server value, so clients fall back to their file values; entries without a
        // server value are left as they are.
        foreach (ISyncedEntry entry in _entries) entry.Unlock();
    }
}
