using System;
using System.Collections.Generic;
using Splatform;
using UnityEngine;
using UserManagement;
using PeldeBex.Core;

namespace PeldeBex.ZoneStorage
{
    // Player-named storage. A player types a label, the chest's owner stores it on the container's ZDO, and every client decides whether to show it based on its own platform permissions and mute list.
    internal static class ChestLabels
    {
        public const string PromptTopic = "Chest label";
        public const string InUseMessage = "In use";
        /// <summary>
        /// The ZDO keys are built on first use, so Plugin.Mod is not read until a label is first
        /// read or written.
        /// </summary>
        private static string _labelKey;
        private static string _authorKey; // the author's platform user ID
        // The request payload's version byte, checked before anything else is read.
        private const byte Protocol = 1;

        // How often a shown label is re-checked against the author's current permission state.
        private const float RecheckSeconds = 10f;

        private static string LabelKey
        {
            get { return _labelKey ?? (_labelKey = Plugin.Mod.ZdoKey(Names.LabelKey)); }
        }

        private static string AuthorKey
        {
            get { return _authorKey ?? (_authorKey = Plugin.Mod.ZdoKey(Names.LabelAuthorKey)); }
        }

        public static bool FeatureOn { get { return Plugin.On(Plugin.Labels, Plugin.Cfg.Labels); } }

        public static bool HoverOn { get { return Plugin.Labels != null && Plugin.Labels.Applied; } }

        // A valid container that is not a wood pile.
        public static bool IsLabelable(Container container)
        {
            if (container == null || container.m_nview == null || !container.m_nview.IsValid())
            {
                return false;
            }
            Inventory inventory = container.GetInventory();
            // A container with wood-pile info is refused, so wood piles never carry a label.
            return inventory != null && WoodStackSetup.InfoFor(inventory) == null;
        }

        // CheckAccess and a guard-stone test with everything loud stripped out: no message, no flash. This is the check for looking at a chest, not using one.
        public static bool CanOpenQuietly(Container container, long playerId)
        {
            // Only the flash flag differs from CanOpen. The zero radius tests the chest's own
            // position.
            if (container.m_checkGuardStone && !PrivateArea.CheckAccess(container.transform.position, 0f, false, false))
            {
                return false;
            }
            // A private container needs a Piece. Without one it is refused before CheckAccess is
            // asked.
            if (container.m_privacy == Container.PrivacySetting.Private && container.m_piece == null)
            {
                return false;
            }
            return container.CheckAccess(playerId);
        }

        // For opening: the guard stone reacts and the player is told when refused.
        private static bool CanOpen(Container container, Humanoid character, long playerId)
        {
            if (container.m_checkGuardStone && !PrivateArea.CheckAccess(container.transform.position, 0f, true, false))
            {
                return false;
            }
            if ((container.m_privacy == Container.PrivacySetting.Private && container.m_piece == null) || !container.CheckAccess(playerId))
            {
                if (character != null)
                {
                    character.Message(MessageHud.MessageType.Center, "$msg_cantopen");
                }
                return false;
            }
            return true;
        }

        // A container someone else is using, or a wagon that is in use.
        private static bool Busy(Container container)
        {
            if (SourceFinder.InUseByOther(container))
            {
                return true;
            }

            return container.m_wagon != null && container.m_wagon.InUse();
        }

        private static long LocalPlayerId()
        {
            // Prefers the profile's ID, falls back to the live player, and gives 0 when neither
            // exists.
            PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            if (profile != null)
            {
                return profile.GetPlayerID();
            }
            return Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        }

        // The E-prompt path. Returns false when there is no text input or a prompt is already open, so the caller opens the chest normally instead of eating the keypress.
        public static bool OpenPrompt(Player player, Container container)
        {
            if (TextInput.instance == null || FindInZone.PromptOpen())
            {
                return false;
            }
            // From here on every return is true, because the keypress has been handled even when
            // the open is refused.
            if (!CanOpen(container, player, LocalPlayerId()))
            {
                return true;
            }
            if (Busy(container))
            {
                Tell(player, InUseMessage);
                return true;
            }
            // The label prompt accepts at most 24 characters. LabelText.Clean still runs on
            // whatever comes back.
            TextInput.instance.RequestText(new Prompt(container), PromptTopic, LabelText.MaxLength);
            return true;
        }

        // The local write path. Empty text clears. With tell, the player is told why a write did not happen.
        public static LabelResult Apply(Player player, Container container, string typed, bool tell)
        {
            if (!FeatureOn)
            {
                return LabelResult.Disabled;
            }
            if (container == null || container.m_nview == null || !container.m_nview.IsValid() || container.m_nview.GetZDO() == null)
            {
                if (tell)
                {
                    Tell(player, "That chest is gone");
                }
                return LabelResult.Gone;
            }
            if (!IsLabelable(container))
            {
                return LabelResult.NotLabelable;
            }
            // Loud checks when the player is to be told, quiet ones otherwise.
            if (!(tell ? CanOpen(container, player, LocalPlayerId()) : CanOpenQuietly(container, LocalPlayerId())))
            {
                return LabelResult.NoAccess;
            }

            if (Busy(container))
            {
                if (tell)
                {
                    Tell(player, InUseMessage);
                }
                return LabelResult.InUse;
            }

            string text = LabelText.Clean(typed);
            // A cleared label stores an empty author too, so no author is left behind on an
            // unlabeled chest.
            string authorTag = text.Length > 0 ? LocalAuthor() : "";
            ZNetView nview = container.m_nview;
            ZDO zdo = nview.GetZDO();

            // The owner writes straight to the ZDO. Anyone else has to route the request to it.
            if (nview.IsOwner())
            {
                Write(zdo, text, authorTag);
                return LabelResult.Ok;
            }
            // With no owner there is nobody to route to, so the label is dropped, not queued.
            if (!nview.HasOwner())
            {
                return LabelResult.NoOwner;
            }

            // Not the owner: ask the owner to write it. The author travels too, but the owner checks it.
            ZPackage package = new ZPackage();
            package.Write(Protocol);
            package.Write(zdo.m_uid);
            package.Write(LocalPlayerId());
            package.Write(text);
            package.Write(authorTag);
            // The field order must match the reads in RPC_SetLabel: protocol, ZDOID, player ID,
            // text, author.
            ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(), Plugin.Mod.RpcName(Names.SetLabelRpc), package);
            Log.Debug("Asked owner " + zdo.GetOwner() + " to label chest " + zdo.m_uid + ".");
            // Sent only means the request left. The owner may still refuse it, and no answer comes
            // back.
            return LabelResult.Sent;
        }

        // The signed-in platform user ID, or "host" when nobody is signed in.
        private static string LocalAuthor()
        {
            ILocalUser user = PlatformManager.DistributionPlatform.LocalUser;
            // Check shows a "host" label without asking the platform.
            return user.IsSignedIn ? user.PlatformUserID.ToString() : "host";
        }

        // OWNER ONLY.
        private static void Write(ZDO zdo, string text, string author)
        {
            zdo.Set(LabelKey, text);
            zdo.Set(AuthorKey, author);
            // This also forces a fresh permission check when the same text and author are written
            // again, which the cache alone would not do.
            Forget(zdo.m_uid);
        }

        // --- Over the wire --------------------------------------------------------
        // One routed RPC, handled by the chest's owner.
        public static void Register()
        {
            // While ZRoutedRpc.instance is null nothing registers, and this client then handles no
            // label requests.
            ZRoutedRpc routed = ZRoutedRpc.instance;
            if (routed != null)
            {
                routed.Register<ZPackage>(Plugin.Mod.RpcName(Names.SetLabelRpc), RPC_SetLabel);
            }
        }

        // The owner side: only from a connected peer whose claimed player ID is its own.
        private static void RPC_SetLabel(long sender, ZPackage pkg)
        {
            // The version byte is read first, so a payload with another layout is dropped before
            // its fields are misread.
            if (pkg.ReadByte() != Protocol)
            {
                Log.Warning("Ignored a label request with an unknown protocol version.");
                return;
            }
            ZDOID uid = pkg.ReadZDOID();
            long playerId = pkg.ReadLong();
            string rawText = pkg.ReadString();
            string claimedAuthor = pkg.ReadString();

            if (!PullTransaction.IsConnectedPeer(sender))
            {
                Log.Debug("Label for " + uid + ": sender " + sender + " is not a connected peer.");
                return;
            }
            PeerIdentity peer = PeerChecks.Identify(sender);
            // The player ID in the payload is only a claim. It must match the sender's own
            // character before any access is judged with it.
            if (peer == null || !PeerRules.ClaimMatches(peer.PlayerId, playerId))
            {
                Log.Warning("Refused a label request for " + uid + " from " + sender + ": the player ID " + playerId + " is not the sender's own (" + (peer != null ? peer.PlayerId.ToString() : "character not found") + ").");
                return;
            }
            // A sender with no known platform user ID may only pass an author that is well formed
            // as one.
            if (peer.UserId.Length == 0 && !PeerChecks.AuthorWellFormed(claimedAuthor))
            {
                Log.Warning("Refused a label request for " + uid + " from " + sender + ": the author is not a platform user ID.");
                return;
            }

            string text = LabelText.Clean(rawText);
            string author = PeerRules.ResolveAuthor(text, peer.UserId, claimedAuthor);
            // A null author drops the request without a log line.
            if (author == null)
            {
                return;
            }

            // FindContainer may give null, which ApplyFromPeer reports as Gone. The raw text is
            // cleaned again there.
            LabelResult result = ApplyFromPeer(PullTransaction.FindContainer(uid), rawText, author, peer.PlayerId);
            Log.Debug("Label for " + uid + " from " + sender + " (player " + peer.PlayerId + "): " + result + ".");
        }

        // OWNER ONLY, for a request from a peer. A refused write simply does not happen. `author` is already resolved by the caller.
        public static LabelResult ApplyFromPeer(Container container, string typed, string author, long playerId)
        {
            if (!FeatureOn)
            {
                return LabelResult.Disabled;
            }
            if (container == null || container.m_nview == null || !container.m_nview.IsValid() || container.m_nview.GetZDO() == null)
            {
                return LabelResult.Gone;
            }
            // Ownership may have moved since the request was routed. A non-owner refuses rather
            // than writing.
            if (!container.m_nview.IsOwner())
            {
                return LabelResult.NoOwner;
            }
            if (!IsLabelable(container))
            {
                return LabelResult.NotLabelable;
            }
            // Unlike CanOpen, every test here uses the requesting peer's ID, never the local
            // player's.
            if ((container.m_privacy == Container.PrivacySetting.Private && container.m_piece == null) || !container.CheckAccess(playerId))
            {
                return LabelResult.NoAccess;
            }
            if (container.m_checkGuardStone && !PeerChecks.WardAllows(container.transform.position, playerId))
            {
                return LabelResult.NoAccess;
            }
            if (container.IsInUse() || (container.m_wagon != null && container.m_wagon.InUse()))
            {
                return LabelResult.InUse;
            }
            string text = LabelText.Clean(typed);
            // An empty label stores an empty author, whatever the caller resolved.
            Write(container.m_nview.GetZDO(), text, text.Length > 0 ? author ?? "" : "");
            return LabelResult.Ok;
        }

        // The raw stored string, not the filtered one. Empty for a chest with no label.
        public static string Raw(Container container)
        {
            ZDO zdo = container != null && container.m_nview != null && container.m_nview.IsValid() ? container.m_nview.GetZDO() : null;
            return zdo != null ? zdo.GetString(LabelKey, "") : "";
        }

        // --- Rendering -------------------------------------------------------------
        // What this client decided about one label, keyed by the chest's ZDO id. A view is rebuilt when the stored text or author changes.
        internal sealed class ShownLabel
        {
            public string Text;
            public bool Hidden;
        }

        private sealed class View
        {
            public string Raw;
            public string Author;
            public float CheckedAt;
            public ShownLabel Shown;
        }

        private static readonly Dictionary<ZDOID, View> Views = new Dictionary<ZDOID, View>();

        // A written label is decided again on the next look.
        private static void Forget(ZDOID id)
        {
            Views.Remove(id);
        }

        // What this client may show for a chest's label, or null when there is no label.
        public static ShownLabel Shown(Container container)
        {
            ZDO zdo = container != null && container.m_nview != null && container.m_nview.IsValid() ? container.m_nview.GetZDO() : null;
            if (zdo == null)
            {
                return null;
            }

            string raw = zdo.GetString(LabelKey, "");
            if (raw.Length == 0)
            {
                return null;
            }
            string author = zdo.GetString(AuthorKey, "");

            // Unscaled time keeps the re-check schedule independent of the game's time scale.
            float now = Time.unscaledTime;
            View view;
            if (Views.TryGetValue(zdo.m_uid, out view) && view.Raw == raw && view.Author == author)
            {
                // With the same text and author, the cached answer stands and is asked again at
                // most every 10 seconds.
                if (now - view.CheckedAt >= RecheckSeconds)
                {
                    view.CheckedAt = now;
                    Check(view);
                }
                return view.Shown;
            }

            // Bound on the cache: past 512 views the whole dictionary is dropped, and every label
            // is re-checked on its next look.
            if (Views.Count > 512)
            {
                Views.Clear();
            }
            view = new View { Raw = raw, Author = author, CheckedAt = now, Shown = null };
            Views[zdo.m_uid] = view;
            // Shown can still be null here when the platform answers later. Every caller treats
            // null as nothing to show.
            Check(view);
            return view.Shown;
        }

        // Asks the platform whether the author's label may be shown; the answer may arrive later.
        private static void Check(View view)
        {
            // "host" is stored when there was no platform user behind the label: showing it is the same decision as showing a chest nobody labeled.
            if (view.Author.Length == 0 || view.Author == "host")
            {
                Complete(view, RelationsManagerPermissionResult.Granted);
                return;
            }

            PlatformUserID userId;
            try
            {
                userId = new PlatformUserID(view.Author);
            }
            catch (Exception)
            {
                // An author string that does not parse is hidden, not shown.
                Complete(view, RelationsManagerPermissionResult.Denied_Unspecified);
                return;
            }
            if (!userId.IsValid)
            {
                // A parsed but invalid ID is shown like a "host" label.
                Complete(view, RelationsManagerPermissionResult.Granted);
                return;
            }

            // The callback holds this view object. If the view was replaced meanwhile, the answer
            // lands on one no longer in Views.
            RelationsManager.CheckPermissionAsync(userId, Permission.DisplayUsernameToUser, false, delegate(RelationsManagerPermissionResult result)
            {
                Complete(view, result);
            });
        }

        private static void Complete(View view, RelationsManagerPermissionResult result)
        {
            // CheckedAt is reset on the answer too, so the 10-second wait counts from the
            // platform's reply.
            view.CheckedAt = Time.unscaledTime;
            if (result.IsGranted())
            {
                string shown = view.Raw;
                // Granted, but only with the word filter applied.
                if (result == RelationsManagerPermissionResult.ForceFilteredForAll)
                {
                    string filtered;
                    CensorShittyWords.Filter(shown, out filtered);
                    shown = filtered;
                }
                // Rich-text tags are stripped after filtering, so a label cannot style the text it
                // is shown in.
                view.Shown = new ShownLabel { Text = shown.RemoveRichTextTags(), Hidden = false };
                return;
            }

            // Muted versus UGC settings only changes the wording. Either way the label becomes a
            // bracketed notice with Hidden set.
            bool muted = view.Author.Length > 0 && view.Author != "host" && MutedAuthor(view.Author);
            string why = Localization.instance.Localize(muted ? "$text_hidden_notification_muted" : "$text_hidden_notification_ugc_settings");
            view.Shown = new ShownLabel { Text = "[" + why + "]", Hidden = true };
        }

        // The game's mute list, asked only to tell the player why a label is hidden.
        private static bool MutedAuthor(string author)
        {
            try
            {
                return MuteList.Instance.Contains(new PlatformUserID(author));
            }
            catch (Exception)
            {
                // A malformed author counts as not muted.
                return false;
            }
        }

        // For FindInZone: the name a found stack should read under. Null when there is nothing to show or the label is hidden.
        public static string ForFind(Container container)
        {
            ShownLabel shown = Shown(container);
            // An empty shown text also gives null.
            return shown != null && !shown.Hidden && shown.Text.Length > 0 ? shown.Text : null;
        }

        // The hover line: the label above the game's own text, for a chest this player could open.
        public static string Hover(Container container, string gameText)
        {
            // A player who could not open the chest sees only the game's text, and the label is
            // not even checked for them.
            if (!IsLabelable(container) || !CanOpenQuietly(container, LocalPlayerId()))
            {
                return gameText;
            }

            ShownLabel shown = Shown(container);
            return shown == null || shown.Text.Length == 0 ? gameText : shown.Text + "\n" + gameText;
        }

        private static void Tell(Player player, string text)
        {
            if (player != null)
            {
                player.Message(MessageHud.MessageType.Center, text);
            }
        }

        private sealed class Prompt : TextReceiver
        {
            private readonly Container _container;
            private readonly ZDOID _id;

            public Prompt(Container container)
            {
                _container = container;
                // The id is taken at creation so the log still names the chest after it is gone.
                _id = container.m_nview.GetZDO().m_uid;
            }

            // Pre-filled with the shown text, not the raw one; empty when the label is hidden.
            public string GetText()
            {
                ShownLabel shown = _container != null ? Shown(_container) : null;
                // A hidden label pre-fills as empty, so the bracketed notice is never typed back
                // as a label.
                return shown == null || shown.Hidden ? "" : shown.Text;
            }

            // Apply() does the write or the routed RPC.
            public void SetText(string text)
            {
                // tell is true: the player typed this, so refusals are shown to them.
                LabelResult result = Apply(Player.m_localPlayer, _container, text, true);
                Log.Debug("Label for " + _id + ": " + result + ".");
            }
        }
    }
}
