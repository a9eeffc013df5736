/*
 * Wraps one ConfigEntry so that its value can be replaced: Value chooses between the file value, a
 * server value received on a client, and an override set on the server. Every change reports to
 * the owning SyncedConfig, with send true for file and override changes and false for values that
 * came from the server, so only the server's own changes are forwarded. Text goes in and out
 * through TomlTypeConverter, the same conversion the file uses.
 */
using System;
using BepInEx.Configuration;

namespace PeldeBex.Core;

/// <summary>
/// A setting kept in the local config file that the server can put in force on its clients.
/// On a client Value is the server's value while one is set, else the file value; on the server
/// it is the override an admin set, else the file value.
/// </summary>
internal sealed class SyncedEntry<T> : ISyncedEntry
{
    private readonly SyncedConfig _owner;
    private readonly AcceptableValueBase _acceptable;
    private bool _hasServerValue;
    private T _serverValue;
    private bool _hasOverride;
    private T _override;

    public ConfigEntry<T> Entry { get; }
    public string Key { get; }
    public Type ValueType { get { return typeof(T); } }
    public string Description { get { return Entry.Description.Description; } }

    internal SyncedEntry(SyncedConfig owner, ConfigEntry<T> entry, AcceptableValueBase acceptable)
    {
        _owner = owner;
        _acceptable = acceptable;
        Entry = entry;
        // The key has the form 'Section.Key', such as 'Zones.Deposit'; SyncedConfig.Find and the
        // values message use this form.
        Key = entry.Definition.Section + "." + entry.Definition.Key;
        // A file value set by hand, or through the config API, counts as a change.
        entry.SettingChanged += (sender, args) => _owner.MarkChanged(this, true);
    }

    public T Value
    {
        get
        {
            // Overrides are the server's own: a client reads the server's value or its file.
            if (!IsServer) return _hasServerValue ? _serverValue : Entry.Value;
            // On the server, or with no network at all, an admin's override wins over the file
            // value.
            return _hasOverride ? _override : Entry.Value;
        }
    }

    /// <summary>
    /// With no ZNet instance the entry acts as the server's, so an override still applies.
    /// </summary>
    private static bool IsServer { get { return ZNet.instance == null || ZNet.instance.IsServer(); } }

    /// <summary>
    /// This is what the server sends: its override if one is set, else its file value, and never a
    /// server value received from elsewhere.
    /// </summary>
    public string Serialize() { return ToText(_hasOverride ? _override : Entry.Value); }

    public string DefaultText { get { return ToText((T)Entry.DefaultValue); } }

    public string EffectiveText() { return ToText(Value); }

    public bool HasOverride { get { return _hasOverride; } }

    public string OverrideText { get { return _hasOverride ? ToText(_override) : ""; } }

    /// <summary>
    /// When the text parses and is in range, returns an empty string and the canonical text;
    /// otherwise returns a message and leaves canonical null. For a 1-to-10 int, '05' gives '' with
    /// canonical '5', and '50' gives an 'outside 1 to 10' message.
    /// </summary>
    public string Validate(string text, out string canonical)
    {
        canonical = null;
        T value;
        if (!TryParse(text, out value))
            return "'" + text + "' is not a " + typeof(T).Name + ".";
        if (_acceptable != null && !_acceptable.IsValid(value))
            return "'" + text + "' is outside " + Describe()[DescribeIndex.Acceptable] + ".";
        canonical = ToText(value);
        return "";
    }

    public void SetServerValue(string text)
    {
        T value;
        // Unreadable text is logged and dropped, keeping any earlier server value.
        if (!TryParse(text, out value)) { Log.Warning("The server sent an unreadable value for " + Key + ": " + text); return; }
        _serverValue = value;
        _hasServerValue = true;
        _owner.MarkChanged(this, false);
    }

    public void Unlock()
    {
        // An entry with no server value is left alone and nothing is marked.
        if (!_hasServerValue) return;
        _hasServerValue = false;
        _serverValue = default(T);
        _owner.MarkChanged(this, false);
    }

    public void SetOverride(string textOrNull)
    {
        T value = default(T);
        // Null clears the override; text that does not parse returns before any change, so the old
        // override stays and nothing is marked.
        if (textOrNull != null && !TryParse(textOrNull, out value)) return;
        _hasOverride = textOrNull != null;
        _override = value;
        // Marked with send, so on the server the new or cleared override goes to peers on the next
        // Tick; after clearing, Serialize sends the file value.
        _owner.MarkChanged(this, true);
    }

    public void SetFileValue(string text)
    {
        T value;
        // Text that does not parse is ignored; a readable value goes through Entry.Value, whose
        // SettingChanged handler marks the change.
        if (TryParse(text, out value)) Entry.Value = value;
    }

    public string[] Describe()
    {
        string[] slots = new string[DescribeIndex.Length];
        slots[DescribeIndex.TypeName] = typeof(T).Name;
        slots[DescribeIndex.Default] = DefaultText;
        slots[DescribeIndex.Description] = Description;
        slots[DescribeIndex.Acceptable] = "";
        slots[DescribeIndex.Min] = "";
        slots[DescribeIndex.Max] = "";
        Type kind = _acceptable?.GetType();
        // Only an AcceptableValueRange gives bounds, which are read by reflection because its type
        // is known only at run time; other kinds leave Acceptable, Min and Max empty. A 1-to-10
        // range gives Min '1', Max '10' and Acceptable '1 to 10'.
        if (kind != null && kind.IsGenericType && kind.GetGenericTypeDefinition() == typeof(AcceptableValueRange<>))
        {
            slots[DescribeIndex.Min] = ToText((T)kind.GetProperty("MinValue").GetValue(_acceptable, null));
            slots[DescribeIndex.Max] = ToText((T)kind.GetProperty("MaxValue").GetValue(_acceptable, null));
            slots[DescribeIndex.Acceptable] = slots[DescribeIndex.Min] + " to " + slots[DescribeIndex.Max];
        }
        return slots;
    }

    public string[] Options()
    {
        // The choices are true and false for bool, the member names for an enum, and none for any
        // other type.
        if (typeof(T) == typeof(bool)) return new[] { "true", "false" };
        if (typeof(T).IsEnum) return Enum.GetNames(typeof(T));
        return new string[0];
    }

    private static string ToText(T value) { return TomlTypeConverter.ConvertToString(value, typeof(T)); }

    private static bool TryParse(string text, out T value)
    {
        value = default(T);
        // Null fails before any conversion; of the conversion errors, only format, argument,
        // overflow and invalid-cast failures count as unreadable, and any other exception
        // propagates.
        if (text == null) return false;
        try
        {
            value = (T)TomlTypeConverter.ConvertToValue(text, typeof(T));
            return true;
        }
        catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException || ex is InvalidCastException)
        {
            return false;
        }
    }
}
