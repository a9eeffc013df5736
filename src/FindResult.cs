using System.Collections.Generic;
using UnityEngine;
using PeldeBex.Core;

namespace PeldeBex.ZoneStorage
{
    // What a chest holds and how near it is.
    internal sealed class FindContainer
    {
        /// <summary>
        /// Id is the chest's index in FindInZone's source list, not a ZDO id.
        /// </summary>
        public int Id;
        public float Distance;
        public string Label;             // the player's readable label; null for an unlabeled or hidden one
        public List<FindStack> Stacks = new List<FindStack>();
    }

    // One stack by its localized name.
    internal sealed class FindStack
    {
        public string Name;
        public int Count;

        public FindStack(string name, int count)
        {
            Name = name;
            Count = count;
        }
    }

    internal sealed class FindKind
    {
        public string Name;
        public int Count;
    }

    internal sealed class FindHit
    {
        /// <summary>
        /// The same index as FindContainer.Id, used to find the chest again for its marker.
        /// </summary>
        public int ContainerId;
        public float Distance;
        public string Label;
        public int Total;
        /// <summary>
        /// Matching kinds in this chest, with their counts.
        /// </summary>
        public List<FindKind> Kinds = new List<FindKind>();
    }

    internal sealed class FindResult
    {
        /// <summary>
        /// Units matched across all chests, marked or not.
        /// </summary>
        public int Total;
        public int Unmarked;             // matching chests over the cap
        public string Query = "";
        public List<FindHit> Hits = new List<FindHit>();        // every matching chest
        public List<FindHit> Marked = new List<FindHit>();     // the hits that get a world text
        public List<FindKind> Kinds = new List<FindKind>();    // kinds across all matching chests
        public string Message = "";
    }
}
