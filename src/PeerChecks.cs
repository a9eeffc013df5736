using System;
using System.Collections.Generic;
using UnityEngine;

namespace PeldeBex.ZoneStorage
{
    // Who a calling peer is: the player id of the character bound to it, and its platform user id
    // when known.
    internal sealed class PeerIdentity
    {
        public long PlayerId;
        public string UserId = "";
    }

    internal static class PeerChecks
    {
        /// <summary>
        /// Returns null whenever the sender, its character or a nonzero player id cannot be found.
        /// Callers get either a full identity or none.
        /// </summary>
        public static PeerIdentity Identify(long sender)
        {
            ZNet net = ZNet.instance;
            // Sender 0 is treated as no peer.
            if (net == null || ZDOMan.instance == null || sender == 0L) return null;
            ZDOID character = ZDOID.None;
            string userId = "";
            // The player list gives the character and platform id of a connected player; on the
            // server the peer's own character id is used instead.
            foreach (ZNet.PlayerInfo info in net.GetPlayerList())
            {
                if (info.m_characterID.IsNone()) continue;
                if (info.m_characterID.UserID != sender) continue;
                character = info.m_characterID;
                userId = UserIdText(info.m_userInfo.m_id);
                break;
            }
            // On the server the peer's own character replaces whatever the player list gave. A
            // peer that is not ready yields no identity even when the list matched. The user id
            // from the list is kept.
            if (net.IsServer())
            {
                ZNetPeer peer = net.GetPeer(sender);
                if (peer == null || !peer.IsReady() || peer.m_characterID.IsNone()) return null;
                character = peer.m_characterID;
            }
            if (character.IsNone()) return null;
            ZDO pc = ZDOMan.instance.GetZDO(character);
            if (pc == null) return null;
            long playerId = pc.GetLong(ZDOVars.s_playerID, 0L);
            // A character without a player id counts as unknown.
            if (playerId == 0L) return null;
            return new PeerIdentity { PlayerId = playerId, UserId = userId };
        }

        private static string UserIdText(Splatform.PlatformUserID id)
        {
            // Any failure reading the id gives "", the same as no id.
            try
            {
                return id.IsValid ? id.ToString() : "";
            }
            catch (Exception)
            {
                return "";
            }
        }

        // An empty author or "host" is well formed; any other must parse as a valid platform user id.
        public static bool AuthorWellFormed(string author)
        {
            // "host" is accepted as written, without parsing.
            if (string.IsNullOrEmpty(author) || author == "host") return true;
            try
            {
                return new Splatform.PlatformUserID(author).IsValid;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // A point is allowed when no enabled ward covers it, or when a covering ward permits the
        // player, as its builder or as a permitted player.
        public static bool WardAllows(Vector3 point, long playerId)
        {
            var wards = new List<WardView>();
            foreach (PrivateArea area in PrivateArea.m_allAreas)
            {
                // A ward without a valid network view is left out, as if absent.
                if (area == null || area.m_nview == null || !area.m_nview.IsValid()) continue;
                bool enabled = area.IsEnabled();
                bool covers = enabled && area.IsInside(point, 0f);
                // Permission is worked out only for a ward that covers the point.
                bool permits = covers && ((area.m_piece != null && area.m_piece.GetCreator() == playerId)
                    || area.IsPermitted(playerId));
                wards.Add(new WardView { Enabled = enabled, Covers = covers, Permits = permits });
            }
            return PeerRules.WardAllows(wards);
        }
    }

    internal sealed class WardView
    {
        public bool Enabled;
        public bool Covers;
        public bool Permits;
    }

    // The pure rules behind the peer identity checks, so dotnet test can reach them without the
    // game: ward permission, claim matching, and the author fallback.
    internal static class PeerRules
    {
        /// <summary>
        /// Null, disabled and non-covering wards are ignored. One permitting ward is enough even
        /// when another covering ward refuses. With no covering ward, including an empty list, the
        /// point is allowed.
        /// </summary>
        public static bool WardAllows(System.Collections.Generic.IEnumerable<WardView> wards)
        {
            bool covered = false;
            foreach (WardView ward in wards)
            {
                if (ward == null || !ward.Enabled || !ward.Covers) continue;
                if (ward.Permits) return true;
                covered = true;
            }
            return !covered;
        }

        // A claimed player id matches only when it equals the derived one; a derived 0 never matches.
        public static bool ClaimMatches(long derivedPlayerId, long claimedPlayerId)
        {
            // A claimed 0 against a derived 0 still fails.
            return derivedPlayerId != 0L && derivedPlayerId == claimedPlayerId;
        }

        // An empty label has no author. Otherwise the peer's own user id is the author, and only
        // without one the claimed author is used.
        public static string ResolveAuthor(string text, string peerUserId, string claimedAuthor)
        {
            if (string.IsNullOrEmpty(text)) return "";
            if (!string.IsNullOrEmpty(peerUserId)) return peerUserId;
            return claimedAuthor ?? "";
        }
    }
}
