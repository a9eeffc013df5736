using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using PeldeBex.Core;

namespace PeldeBex.ZoneStorage
{
    // Whole-zone storage: construction cost and crafting draw from every
    // eligible container within a station's build range.
    //
    // Eligible containers are those the player already has access to:
    //   * Public (2) - anyone.
    //   * Private (0) - only when this player built the container's piece.
    //   * Group (1) - never touched.
    // Guard-stone access is honoured on top: PrivateArea.CheckAccess must pass
    // where the container sits.
    internal static class ZoneStorageControl
    {
        public const int StorageLookupVersion = 1;

        /// <summary>Containers eligible as zone storage, nearest first, and the
        /// stored item of those that are wood stacks (null for chests).
        /// Returns -1 when the lookup is not answering.</summary>
        public static int StorageAt(Vector3 position, List<Container> containers, List<string> pileItems)
        {
            return StorageLookup.At(position, containers, pileItems);
        }

        // Test hook: bind the lock-check target a test names.
        public static bool BindLockCheckForTest(System.Type type)
        {
            return BaggiLink.BindForTest(type);
        }

        // Whether a foreign lock check is present.
        public static bool LockCheckPresent { get { return BaggiLink.Present; } }

        public static bool DepositUsesLabels { get { return Plugin.Cfg.DepositUseLabels.Value; } }

        // Deposits into the eligible containers of the player's zone.
        public static int Deposit(Player player)
        {
            if (player == null) return 0;
            // With deposit off or its patches unapplied, nothing is deposited and 0 is returned.
            if (!Plugin.On(Plugin.PullNetwork, Plugin.Cfg.Deposit)) { NoticeIfBroken(player); return 0; }
            return PullTransaction.StartDeposit(player);
        }

        // Deposit's key doing nothing reads as a bug when the patches failed, so
        // this is said when the key is pressed where it would have worked:
        // configured on, zone present. Throttled, since the key can be held.
        private static readonly MessageThrottle BrokenNotice = new MessageThrottle(5f);
        public const string DepositBrokenMessage = "Zone Storage could not patch the game, so quick deposit is off";
        private static void NoticeIfBroken(Player player)
        {
            PatchGroup network = Plugin.PullNetwork;
            // Spoken only when the patch group exists but failed to apply and deposit is
            // configured on; a player who turned deposit off hears nothing.
            if (network == null || network.Applied || !Plugin.Cfg.Deposit.Value) return;
            // With no station zone around the player, the key would have done nothing anyway.
            if (ZoneResolver.ForInputPiece(player.transform.position).IsEmpty) return;
            // At most one notice per 5 seconds while the key is held.
            if (BrokenNotice.Allow(UnityEngine.Time.unscaledTime))
                player.Message(MessageHud.MessageType.Center, DepositBrokenMessage);
        }

        public static bool DepositPending { get { return PullTransaction.DepositPending; } }
        public static int LastDeposited { get { return PullTransaction.LastDeposited; } }
        public static int LastDepositContainers { get { return PullTransaction.LastDepositContainers; } }

        // Station zones on the ground.
        public static bool ShowZones { get { return ZoneMarkers.On; } }
        public static void SetShowZones(bool on) { ZoneMarkers.Set(on); }
        public static int ZonesShown { get { return ZoneMarkers.Count; } }

        // One zone-wide search for an item. Returns the number of markers.
        public static int Find(Player player, string query)
        {
            if (player == null || !FindInZone.FeatureOn) return 0;
            return FindInZone.Find(player, query);
        }

        public static int LastFindTotal { get { return FindInZone.LastTotal; } }
        public static int LastFindContainers { get { return FindInZone.LastContainers; } }
        public static string LastFindMessage { get { return FindInZone.LastMessage; } }
        public static int MarkersShown { get { return FindInZone.MarkersShown; } }

        // The containers the last search marked.
        public static List<Container> LastFindMarked { get { return FindInZone.LastMarked; } }

        // ---- Container labels ----

        public static string SetLabel(Player player, Container container, string text)
        {
            return ChestLabels.Apply(player, container, text, true).ToString();
        }

        public static string LabelFromPeer(Container container, string text, long playerId)
        {
            return ChestLabels.ApplyFromPeer(container, text, "", playerId).ToString();
        }

        public static string GetLabel(Container container)
        {
            return ChestLabels.Raw(container);
        }

        // Whether the label feature is configured on.
        public static bool LabelsOn { get { return ChestLabels.FeatureOn; } }

        /// <summary>The per-frame pass: the deposit, zone and find keys while
        /// the player takes input and the piece selection is closed, then the
        /// zone markers' refresh.</summary>
        public static void Tick()
        {
            Player player = Player.m_localPlayer;
            // With no local player the markers still tick, so a shown set is hidden.
            if (player == null) { ZoneMarkers.Tick(null); return; }
            // Keys are ignored while the player takes no input or the piece selection is open.
            if (player.TakeInput() && !Hud.IsPieceSelectionVisible())
            {
                UnityEngine.KeyCode depositKey = Plugin.Cfg.DepositKey.Value;
                // KeyCode.None turns a key off.
                if (depositKey != UnityEngine.KeyCode.None && ZInput.GetKeyDown(depositKey))
                    Deposit(player);
                UnityEngine.KeyCode zonesKey = Plugin.Cfg.ShowZonesKey.Value;
                if (zonesKey != UnityEngine.KeyCode.None && ZInput.GetKeyDown(zonesKey))
                {
                    SetShowZones(!ShowZones);
                    player.Message(MessageHud.MessageType.Center, ShowZones ? "Station zones shown" : "Station zones hidden");
                }
                UnityEngine.KeyCode findKey = Plugin.Cfg.FindKey.Value;
                // The open-prompt check keeps a repeated press from opening a second prompt.
                if (findKey != UnityEngine.KeyCode.None && FindInZone.FeatureOn
                    && !FindInZone.PromptOpen() && ZInput.GetKeyDown(findKey))
                    FindInZone.OpenPrompt(player);
            }
            // Runs whether or not input was taken, so the markers keep refreshing and hiding with
            // a menu open.
            ZoneMarkers.Tick(player);
        }
    }
}
