namespace PeldeBex.Core;

/// <summary>
/// Who the mod is, and the names it registers derived from its GUID, so two mods never share an
/// RPC name, a Harmony id or a ZDO key.
/// </summary>
internal sealed class ModInfo
{
    public string Guid { get; }
    public string Name { get; }
    public string Version { get; }

    public ModInfo(string guid, string name, string version)
    {
        Guid = guid;
        Name = name;
        Version = version;
    }

    public string RpcName(string name) { return Guid + "." + name; }

    public string HarmonyId(string group) { return Guid + "." + group; }

    public string ZdoKey(string name) { return Guid + "." + name; }
}
