using System.Collections.Generic;
using System.Linq;

namespace PeldeBex.ZoneStorage
{
    /// <summary>
    /// Greedy planner that walks a closest-chest-first pull list and produces an ordered set of withdrawal
    /// steps fulfilling client needs. Pure logic — testable without Unity.
    ///
    /// Routing rule: each need is drained from the closest chests first, with one step per chest that
    /// contributes to that need.
    ///
    /// Capacity rule: for every need, the free stack space in existing inventory stacks plus the fresh
    /// stacks the remaining empty slots can hold must cover the amount pulled. If any need is short of
    /// items or space, the plan is withheld entirely instead of being truncated — a half-built plan would
    /// strand items at the storage box.
    /// </summary>
    internal static class PullPlanner
    {
        public static Plan Build(
            IEnumerable<Need> needs,
            IReadOnlyDictionary<string, int> inventory,
            IEnumerable<PlanSource> sources,
            Capacity capacity)
        {
            Plan plan = new Plan();

            // Ties in distance fall back to Id, so the step order stays the same across calls.
            List<PlanSource> pull = sources.OrderBy(s => s.Distance).ThenBy(s => s.Id).ToList();
            // Each chest's counts are copied, so draining during planning never alters the
            // caller's sources.
            Dictionary<int, Dictionary<string, int>> remaining = pull.ToDictionary(
                s => s.Id,
                s => new Dictionary<string, int>(s.Counts));

            // A null capacity means unlimited room, and every space check below is skipped.
            int emptySlots = capacity != null ? capacity.EmptySlots : int.MaxValue;
            Dictionary<string, int> freeStackSpace = capacity != null
                ? new Dictionary<string, int>(capacity.FreeStackSpace)
                : new Dictionary<string, int>();

            // Merge duplicate-item needs
            List<Need> merged = new List<Need>();
            foreach (Need need in needs)
            {
                // Needs with zero or negative amounts, or with no item name, are dropped.
                if (need.Amount <= 0 || string.IsNullOrEmpty(need.Item)) continue;
                int idx = merged.FindIndex(n => n.Item == need.Item);
                if (idx < 0) merged.Add(need);
                else merged[idx] = new Need(need.Item, merged[idx].Amount + need.Amount, need.MaxStack);
            }

            bool missing = false;
            bool noSpace = false;

            foreach (Need need in merged)
            {
                int have;
                inventory.TryGetValue(need.Item, out have);
                // Items already held reduce the pull. Needing 30 while holding 12 pulls 18.
                int toPull = need.Amount - have;
                if (toPull <= 0) continue;

                // Total available across all chests upfront — if not enough, mark missing and
                // skip this need entirely (no partial allocation; partial would be confusing UX)
                int totalAvailable = 0;
                foreach (PlanSource s in pull)
                {
                    int n;
                    if (remaining[s.Id].TryGetValue(need.Item, out n)) totalAvailable += n;
                }
                if (totalAvailable < toPull)
                {
                    missing = true;
                    continue;
                }

                // Item-specific capacity check: free stack space in existing inventory stacks plus
                // fresh stacks the remaining empty slots can hold must cover this need; otherwise
                // skip — withholding the whole plan happens after all needs are walked.
                if (capacity != null)
                {
                    int freeSpaceForItem;
                    freeStackSpace.TryGetValue(need.Item, out freeSpaceForItem);
                    int overflow = toPull - freeSpaceForItem;
                    if (overflow > 0)
                    {
                        // A MaxStack below 1 is treated as 1, which keeps the division below from
                        // dividing by zero.
                        int stackSize = need.MaxStack < 1 ? 1 : need.MaxStack;
                        // This is ceiling division. An overflow of 25 with stacks of 10 needs 3
                        // empty slots, and the third stack keeps 5 spare.
                        int requiredStacks = (overflow + stackSize - 1) / stackSize;
                        if (requiredStacks > emptySlots)
                        {
                            noSpace = true;
                            continue;
                        }
                        emptySlots -= requiredStacks;
                        freeStackSpace[need.Item] = requiredStacks * stackSize - overflow;
                    }
                    else
                    {
                        freeStackSpace[need.Item] = freeSpaceForItem - toPull;
                    }
                }

                // Walk the pull list closest-first, drain available, emit a step per chest loaded
                foreach (PlanSource src in pull)
                {
                    // The earlier availability check guarantees toPull reaches zero before the
                    // chests run out.
                    if (toPull <= 0) break;
                    Dictionary<string, int> rem = remaining[src.Id];
                    int available;
                    if (!rem.TryGetValue(need.Item, out available) || available <= 0) continue;

                    int take = available < toPull ? available : toPull;
                    rem[need.Item] = available - take;
                    toPull -= take;

                    plan.Steps.Add(new PullStep
                    {
                        SourceId = src.Id,
                        Item = need.Item,
                        Amount = take
                    });
                }
            }

            if (missing || noSpace)
            {
                plan.Steps.Clear();
                // When items are short and space is short at once, Missing is reported rather than
                // NoSpace.
                plan.Status = missing ? PlanStatus.Missing : PlanStatus.NoSpace;
                return plan;
            }

            // No steps here means the inventory already covered every need.
            plan.Status = plan.Steps.Count == 0 ? PlanStatus.NothingNeeded : PlanStatus.Ready;
            return plan;
        }
    }
}
