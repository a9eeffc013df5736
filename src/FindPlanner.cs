/*
 * Pure matching for the zone search. Run takes FindContainer snapshots and a query and returns a
 * FindResult with per-chest hits, totals per kind, the marked subset and a ready-made message.
 * Matches decides which stacks count, Sorted orders kinds, and Message and MarkerText turn the
 * result into text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PeldeBex.ZoneStorage
{
    // Finds a wanted item inside a zone. Matching is an OrdinalIgnoreCase Contains on the item's
    // name, so "Copper" finds Copper, CopperOre and CopperScrap. Kinds are grouped per name.
    // Nearest containers come first, and at most maxMarkers of them are marked.
    internal static class FindPlanner
    {
        public static bool Matches(string name, string query)
        {
            // A null or empty name never matches, and neither does a query that is empty after
            // trimming.
            if (string.IsNullOrEmpty(name) || query == null) return false;
            string q = query.Trim();
            return q.Length > 0 && name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static FindResult Run(string query, IEnumerable<FindContainer> containers, int maxMarkers)
        {
            var result = new FindResult { Query = (query ?? "").Trim() };
            if (result.Query.Length == 0) { result.Message = ""; return result; }
            var overall = new Dictionary<string, int>();
            // Null containers are dropped. Hits come out nearest first with Id breaking ties,
            // which is why the Take below marks the nearest chests.
            var ordered = containers.Where(c => c != null).OrderBy(c => c.Distance).ThenBy(c => c.Id);
            foreach (FindContainer c in ordered)
            {
                var counts = new Dictionary<string, int>();
                foreach (FindStack s in c.Stacks)
                {
                    if (s == null || s.Count <= 0 || !Matches(s.Name, result.Query)) continue;
                    // Stacks with the same name add up: two Copper stacks of 20 and 30 give one
                    // Copper kind of 50.
                    int had; counts.TryGetValue(s.Name, out had); counts[s.Name] = had + s.Count;
                }
                if (counts.Count == 0) continue;
                var hit = new FindHit { ContainerId = c.Id, Distance = c.Distance,
                    Label = string.IsNullOrEmpty(c.Label) ? null : c.Label, Kinds = Sorted(counts) };
                foreach (FindKind k in hit.Kinds)
                {
                    hit.Total += k.Count;
                    int before; overall.TryGetValue(k.Name, out before); overall[k.Name] = before + k.Count;
                }
                result.Total += hit.Total;
                result.Hits.Add(hit);
            }
            // A negative cap marks nothing, but the hits and totals still count.
            int limit = maxMarkers < 0 ? 0 : maxMarkers;
            result.Marked = result.Hits.Take(limit).ToList();
            result.Unmarked = result.Hits.Count - result.Marked.Count;
            result.Kinds = Sorted(overall);
            result.Message = Message(result);
            return result;
        }

        // "CopperOre: 13 in 4 containers" when one kind matched, "Wood: 40 in 3 containers"
        // with the capitalized query when several did.
        public static string Message(FindResult result)
        {
            if (result.Query.Length == 0) return "";
            if (result.Hits.Count == 0) return "No " + result.Query + " in this zone";
            // With one kind, its exact name heads the message. With several, the capitalized query
            // does: "copper" matching Copper and CopperOre gives "Copper".
            string label = result.Kinds.Count == 1 ? result.Kinds[0].Name : Capitalize(result.Query);
            int n = result.Hits.Count;
            string text = label + ": " + result.Total + " in " + n + (n == 1 ? " container" : " containers");
            if (result.Unmarked > 0) text += ", " + result.Unmarked + " more not marked";
            return text;
        }

        // The marker text above one container: one line per kind, with its count.
        public static string MarkerText(FindHit hit)
        {
            return string.Join("\n", hit.Kinds.Select(k => k.Name + " " + k.Count).ToArray());
        }

        public static string Capitalize(string text)
        {
            // Null becomes empty, and only the first character is changed.
            if (string.IsNullOrEmpty(text)) return text ?? "";
            return char.ToUpperInvariant(text[0]) + text.Substring(1);
        }

        /// <summary>
        /// Largest count comes first, with ties ordered by ordinal name, so CopperOre 13 precedes
        /// Copper 5 and equal counts always come out in the same order.
        /// </summary>
        private static List<FindKind> Sorted(Dictionary<string, int> counts)
        {
            return counts.Select(p => new FindKind { Name = p.Key, Count = p.Value })
                .OrderByDescending(k => k.Count).ThenBy(k => k.Name, StringComparer.Ordinal).ToList();
        }
    }
}
