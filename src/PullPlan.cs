/*
 * Plain data for a pull plan: each needed item with its amount and max stack size, each source's
 * id, distance and item counts, the receiver's empty slots and free stack space per item, and the
 * resulting status and steps.
 */
using System.Collections.Generic;

namespace PeldeBex.ZoneStorage
{
    internal struct Need
    {
        public string Item;
        public int Amount;
        public int MaxStack;
        public Need(string item, int amount, int maxStack) { Item = item; Amount = amount; MaxStack = maxStack; }
    }

    internal sealed class PlanSource
    {
        public int Id;
        public float Distance;
        public Dictionary<string, int> Counts = new Dictionary<string, int>();
    }

    internal sealed class Capacity
    {
        public int EmptySlots;
        public Dictionary<string, int> FreeStackSpace = new Dictionary<string, int>();
    }

    internal sealed class Plan
    {
        public PlanStatus Status;
        public List<PullStep> Steps = new List<PullStep>();
    }
}
