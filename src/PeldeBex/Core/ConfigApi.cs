using System;
using BepInEx.Configuration;

namespace PeldeBex.Core;

/// <summary>
/// These strings are the keys both sides look up; renaming one breaks every reader that still uses
/// the old text.
/// </summary>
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
    /// Length is the number of slots, not a slot: slots run from 0 to 5.
    /// </summary>
    public const int TypeName = 0, Default = 1, Description = 2, Acceptable = 3, Min = 4, Max = 5, Length = 6;
}
