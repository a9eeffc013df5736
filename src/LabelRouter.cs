using System.Collections.Generic;
using System.Text;

namespace PeldeBex.ZoneStorage
{
    // Decides whether a chest label names an item: a label word matches the item's prefab name,
    // its shown name run together, or one word of the shown name.
    internal static class LabelRouter
    {
        public static bool Names(string label, string prefabName, string shownName)
        {
            // A label with no letters or digits names nothing.
            List<string> words = Words(label);
            if (words.Count == 0) return false;
            var accepted = new HashSet<string>();
            string prefab = Normalize(prefabName);
            if (prefab.Length > 0) accepted.Add(prefab);
            List<string> shown = Words(shownName);
            string shownNormal = Normalize(string.Concat(shown));
            if (shownNormal.Length > 0) accepted.Add(shownNormal);
            // Example: the shown name "Copper ore" gives copper, ore and copperore, so a label
            // "Ores" matches it. The prefab name is reduced the same way, so underscores drop out.
            foreach (string word in shown) accepted.Add(word);
            foreach (string word in words)
                if (accepted.Contains(word)) return true;
            // A whole-phrase fallback when the shown name has several words.
            if (shown.Count > 1)
                return string.Join(" ", words) == string.Join(" ", shown);
            return false;
        }

        // Lowercase alphanumeric runs, with a trailing s removed from anything longer than one
        // character, so "Ore" matches "Ores".
        public static List<string> Words(string text)
        {
            var result = new List<string>();
            if (string.IsNullOrEmpty(text)) return result;
            var current = new StringBuilder();
            foreach (char c in text)
            {
                if (char.IsLetterOrDigit(c)) current.Append(char.ToLowerInvariant(c));
                else Flush(current, result);
            }
            Flush(current, result);
            return result;
        }

        private static void Flush(StringBuilder current, List<string> result)
        {
            if (current.Length == 0) return;
            string word = Normalize(current.ToString());
            if (word.Length > 0) result.Add(word);
            // Clearing the builder lets it be reused for the next word.
            current.Length = 0;
        }

        private static string Normalize(string word)
        {
            if (string.IsNullOrEmpty(word)) return "";
            var bare = new StringBuilder(word.Length);
            foreach (char c in word)
                if (char.IsLetterOrDigit(c)) bare.Append(char.ToLowerInvariant(c));
            string text = bare.ToString();
            // A lone "s" is kept. Labels and item names both pass through here, so a trailing s is
            // removed the same way on both sides.
            return text.Length > 1 && text[text.Length - 1] == 's'
                ? text.Substring(0, text.Length - 1) : text;
        }
    }
}
