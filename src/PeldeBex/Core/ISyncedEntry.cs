/*
 * The contract ConfigApi uses for one synced setting: a text value with a file value, an optional
 * override and a server value, validation into canonical text, and description arrays laid out by
 * DescribeIndex.
 */
using System;

namespace PeldeBex.Core;

internal interface ISyncedEntry
{
    string Key { get; }
    Type ValueType { get; }
    string Description { get; }
    string Serialize();

    string DefaultText { get; }
    string EffectiveText();
    bool HasOverride { get; }
    string OverrideText { get; }                // empty unless HasOverride

    // Empty string on success, reason otherwise.
    string Validate(string text, out string canonical);

    void SetServerValue(string text);
    void Unlock();

    void SetOverride(string textOrNull);
    void SetFileValue(string text);

    string[] Describe();
    string[] Options();
}
