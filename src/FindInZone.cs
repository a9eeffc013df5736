/*
 * Runs a player's item search over the containers in the zones around them and shows the result as
 * a center message and as world texts above chests. Find gathers containers through SourceFinder
 * and turns them into FindContainer data whose Id is the index in the source list. It hands that
 * data to FindPlanner.Run, and ShowMarkers maps each marked hit back to its chest through that
 * index. Static state holds the last search's totals and marked chests. Every Find clears the
 * previous markers first, so only one search's markers are shown at a time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using PeldeBex.Core;

namespace PeldeBex.ZoneStorage
{
    // Named stack search across the zones near the player.
    //
    // Reads the containers in the player's zones, counts matching stacks by their localized
    // names, and marks the nearest matching chests with the game's world texts
    // (Chat.SetNpcText), which ClearMarkers removes again.
    internal static class FindInZone
    {
        public const string PromptTopic = "Find in zone";

        // Longest query the prompt accepts.
        public const int PromptLimit = 40;

        public const string NotInZone = "Not in a station zone";

        private const float MarkerHeight = 1.4f;
        private const float MarkerCullDistance = 60f;

        /// <summary>
        /// Objects that got a world text, kept so ClearMarkers can remove them. LastMarked holds
        /// the same chests as containers.
        /// </summary>
        private static readonly List<GameObject> Marked = new List<GameObject>();
        public static int LastTotal { get; private set; }
        public static int LastContainers { get; private set; }
        public static int MarkersShown { get; private set; }
        public static string LastMessage { get; private set; } = "";
        public static readonly List<Container> LastMarked = new List<Container>();

        public static bool FeatureOn
        {
            get { return Plugin.PullNetwork != null && Plugin.PullNetwork.Applied; }
        }

        /// <summary>
        /// Returns silently when there is no player or no text input, or when another prompt is
        /// open.
        /// </summary>
        public static void OpenPrompt(Player player)
        {
            if (player == null || TextInput.instance == null || PromptOpen())
            {
                return;
            }
            // Nothing to search is no reason to open the prompt.
            if (ZoneResolver.ForInputPiece(player.transform.position).IsEmpty)
            {
                Tell(player, NotInZone);
                return;
            }
            TextInput.instance.RequestText(new Prompt(), PromptTopic, PromptLimit);
        }

        // True while a text prompt is already open.
        public static bool PromptOpen()
        {
            TextInput input = TextInput.instance;
            // Either the game's own visibility check or an active prompt panel counts as open.
            return TextInput.IsVisible() || (input != null && input.m_panel != null && input.m_panel.activeSelf);
        }

        public static int Find(Player player, string query)
        {
            // Results are reset before any early return. An empty query or a missing player
            // therefore leaves zero totals, an empty message and no markers.
            ClearMarkers();
            LastTotal = 0;
            LastContainers = 0;
            LastMessage = "";
            if (player == null)
            {
                return 0;
            }
            query = (query ?? "").Trim();
            if (query.Length == 0)
            {
                return 0;
            }

            ZoneSet zones = ZoneResolver.ForInputPiece(player.transform.position);
            if (zones.IsEmpty)
            {
                LastMessage = NotInZone;
                Tell(player, NotInZone);
                return 0;
            }

            List<SourceInfo> sources = SourceFinder.Find(player, zones, true);
            // Wood piles are left out while the wood pile feature is off.
            sources.RemoveAll(s => WoodStackSetup.InfoFor(s.Container.GetInventory()) != null && !WoodStackSetup.FeatureOn);
            List<FindContainer> containers = new List<FindContainer>();
            // Each entry's Id is its index in sources, and ShowMarkers indexes sources with it.
            // The sources list must not be reordered or filtered between here and there.
            for (int i = 0; i < sources.Count; i++)
            {
                Container chest = sources[i].Container;
                FindContainer entry = new FindContainer { Id = i, Distance = sources[i].Distance, Label = ChestLabels.ForFind(chest) };
                foreach (ItemDrop.ItemData item in chest.GetInventory().GetAllItems())
                {
                    if (item != null && item.m_shared != null)
                    {
                        // Names are localized so the query matches what the player sees. Each
                        // stack goes in separately, and the planner sums stacks of the same name.
                        entry.Stacks.Add(new FindStack(Localization.instance.Localize(item.m_shared.m_name), item.m_stack));
                    }
                }
                containers.Add(entry);
            }

            FindResult result = FindPlanner.Run(query, containers, Plugin.Cfg.FindMaxMarkers.Value);
            LastTotal = result.Total;
            // Counts every matching chest, including those beyond the marker cap.
            LastContainers = result.Hits.Count;
            LastMessage = result.Message;

            ShowMarkers(result, sources);
            Tell(player, result.Message);
            Log.Debug("Find '" + query + "': " + result.Message + "; " + MarkersShown + " marked.");
            return result.Total;
        }

        private static void ShowMarkers(FindResult result, List<SourceInfo> sources)
        {
            Chat chat = Chat.instance;
            // With no chat, or a HUD the player hid, no markers appear and MarkersShown stays at
            // the zero that ClearMarkers set.
            if (chat == null || (Hud.instance != null && Hud.instance.m_userHidden))
            {
                return;
            }

            // How long a marker stays, at least one second.
            float life = Mathf.Max(1f, Plugin.Cfg.FindMarkerSeconds.Value);
            foreach (FindHit hit in result.Marked)
            {
                Container chest = sources[hit.ContainerId].Container;
                if (chest == null)
                {
                    continue;
                }
                // Each $ becomes a full-width look-alike, so label text does not start a game
                // localization token. A hit with no label gets an empty heading.
                string name = hit.Label != null ? hit.Label.Replace("$", "＄") : "";
                chat.SetNpcText(chest.gameObject, Vector3.up * MarkerHeight, MarkerCullDistance, life, name, FindPlanner.MarkerText(hit), false);
                Marked.Add(chest.gameObject);
                LastMarked.Add(chest);
            }
            MarkersShown = Marked.Count;
        }

        public static void ClearMarkers()
        {
            Chat chat = Chat.instance;
            if (chat != null)
            {
                // Destroyed chests are skipped. The lists are emptied even when there is no chat
                // to clear texts from.
                foreach (GameObject go in Marked)
                {
                    if (go != null)
                    {
                        chat.ClearNpcText(go);
                    }
                }
            }
            Marked.Clear();
            LastMarked.Clear();
            MarkersShown = 0;
        }

        private static void Tell(Player player, string text)
        {
            // An empty message, such as the one left by an empty query, is not shown.
            if (player != null && !string.IsNullOrEmpty(text))
            {
                player.Message(MessageHud.MessageType.Center, text);
            }
        }

        private sealed class Prompt : TextReceiver
        {
            /// <summary>
            /// The prompt opens blank, and submitting it runs a search for the local player.
            /// </summary>
            public string GetText() { return ""; }
            public void SetText(string text) { FindInZone.Find(Player.m_localPlayer, text); }
        }
    }
}
