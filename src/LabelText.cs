using System;

namespace PeldeBex.ZoneStorage
{
    // The pure part of a chest name: cleaning what a player typed. No Unity, no game call, so
    // dotnet test can reach it.
    internal static class LabelText
    {
        public const int MaxLength = 24;

        // Newlines and tabs become spaces, the text is trimmed, and it is cut at MaxLength characters.
        public static string Clean(string typed)
        {
            if (string.IsNullOrEmpty(typed)) return "";
            string cleaned = typed.Replace("\r", " ").Replace("\n", " ").Replace("\t", " ").Trim();
            if (cleaned.Length > MaxLength)
            {
                // Never split a surrogate pair.
                int cut = char.IsHighSurrogate(cleaned[23]) ? 23 : MaxLength;
                // Trimming after the cut can leave the result shorter than MaxLength.
                cleaned = cleaned.Substring(0, cut).TrimEnd();
            }
            return cleaned;
        }
    }
}
