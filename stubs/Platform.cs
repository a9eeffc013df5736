// Stand-in for the game's platform layer (Splatform, UserManagement, the mute list and word
// filter), not the game's code: user ids parsed from "Platform_id" text, a local user, and
// permission answers from the stand-in's own tables of muted and filtered users.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Splatform
{
    public struct PlatformUserID : IEquatable<PlatformUserID>
    {
        public string m_platform;
        public string m_userID;

        // "Steam_123" is user 123 on Steam; text without both parts is not a valid id.
        public PlatformUserID(string text)
        {
            if (text == null) throw new ArgumentNullException(nameof(text));
            int cut = text.IndexOf('_');
            m_platform = cut > 0 ? text.Substring(0, cut) : "";
            m_userID = cut > 0 ? text.Substring(cut + 1) : "";
        }

        public bool IsValid { get { return m_platform.Length > 0 && m_userID.Length > 0; } }
        public bool Equals(PlatformUserID other) { return m_platform == other.m_platform && m_userID == other.m_userID; }
        public override bool Equals(object obj) { return obj is PlatformUserID other && Equals(other); }
        public override int GetHashCode() { return ToString().GetHashCode(); }
        public override string ToString() { return m_platform + "_" + m_userID; }
    }

    public interface ILocalUser
    {
        bool IsSignedIn { get; }
        PlatformUserID PlatformUserID { get; }
    }

    public sealed class LocalUser : ILocalUser
    {
        public bool IsSignedIn { get; set; }
        public PlatformUserID PlatformUserID { get; set; }
    }

    public sealed class DistributionPlatform
    {
        public ILocalUser LocalUser { get; set; } = new LocalUser();
    }

    public static class PlatformManager
    {
        public static DistributionPlatform DistributionPlatform = new DistributionPlatform();
    }
}

namespace UserManagement
{
    using Splatform;

    public enum Permission { DisplayUsernameToUser }

    public enum RelationsManagerPermissionResult { Granted, ForceFilteredForAll, Denied_Unspecified, Denied_Blocked, Denied_Muted }

    public static class RelationsManagerPermissionResultExtensions
    {
        public static bool IsGranted(this RelationsManagerPermissionResult result)
        {
            return result == RelationsManagerPermissionResult.Granted || result == RelationsManagerPermissionResult.ForceFilteredForAll;
        }
    }

    public static class RelationsManager
    {
        public static readonly HashSet<PlatformUserID> s_filtered = new HashSet<PlatformUserID>();

        // Muted users are refused, filtered ones shown through the word filter.
        public static void CheckPermissionAsync(PlatformUserID user, Permission permission, bool useCache, Action<RelationsManagerPermissionResult> callback)
        {
            // The stub ignores permission and useCache and calls back before returning, from its
            // own two tables, with muted taking precedence over filtered; the game's check instead
            // asks the platform's relations for the permission given.
            if (MuteList.Instance.Contains(user)) callback(RelationsManagerPermissionResult.Denied_Muted);
            else if (s_filtered.Contains(user)) callback(RelationsManagerPermissionResult.ForceFilteredForAll);
            else callback(RelationsManagerPermissionResult.Granted);
        }
    }

    public sealed class MuteList
    {
        public static readonly MuteList Instance = new MuteList();
        private readonly HashSet<PlatformUserID> m_muted = new HashSet<PlatformUserID>();

        public bool Contains(PlatformUserID user) { return m_muted.Contains(user); }
        public void Add(PlatformUserID user) { m_muted.Add(user); }
        public void Clear() { m_muted.Clear(); }
    }
}

public static class CensorShittyWords
{
    public static readonly List<string> m_words = new List<string> { "darn", "heck", "crud" };

    // Stars out every listed word; true when any was found.
    public static bool Filter(string text, out string filtered)
    {
        bool found = false;
        filtered = text;
        foreach (string word in m_words)
            filtered = Regex.Replace(filtered, @"\b" + Regex.Escape(word) + @"\b", m => { found = true; return new string('*', m.Length); }, RegexOptions.IgnoreCase);
        return found;
    }
}
