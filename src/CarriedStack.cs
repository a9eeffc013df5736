using System.Collections.Generic;
using UnityEngine;
using PeldeBex.Core;

namespace PeldeBex.ZoneStorage
{
    // What the player is carrying, in the form the deposit planner needs.
    // Plain data: the game stays out of the planner.
    internal sealed class CarriedStack
    {
        public string Kind;
        public int Count;
        public int MaxStack;
        /// <summary>
        /// Equipped, Locked and OutsideGrid stacks are never planned. InHotbar ones are skipped
        /// only with skipHotbar.
        /// </summary>
        public bool Equipped;
        public bool InHotbar;
        public bool Locked;
        public bool OutsideGrid;
        // Prefab name and localized display name, kept out of Kind on purpose. Labels match on these two fields.
        public string Prefab;
        public string Shown;

        /// <summary>
        /// Locked, OutsideGrid, Prefab and Shown are set after construction. Left unset they are
        /// false or null.
        /// </summary>
        public CarriedStack(string kind, int count, int maxStack, bool equipped = false, bool inHotbar = false)
        {
            Kind = kind;
            Count = count;
            MaxStack = maxStack;
            Equipped = equipped;
            InHotbar = inHotbar;
        }
    }

    // One destination for the deposit.
    internal sealed class DepositContainer
    {
        public int Id;
        public float Distance;
        /// <summary>
        /// A negative count is planned as zero.
        /// </summary>
        public int EmptySlots;                                          // slots a new stack could land in
        public Dictionary<string, int> Holds = new Dictionary<string, int>();      // units of each kind already in it
        public Dictionary<string, int> FreeStack = new Dictionary<string, int>();  // room in that kind's own stacks
        public string Label = "";                                      // empty: no label
    }
}
