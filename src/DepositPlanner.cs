/*
 * Turns carried stacks and nearby containers, both as plain data, into a list of DepositMove
 * records. Build merges the eligible carried stacks into one demand total per kind, keeping the
 * order in which kinds were first seen. It then walks the containers nearest first, and each one
 * takes what it can of the kinds it already holds. With labels on, the empty slots each container
 * still has afterwards feed AddLabelMoves. Moves are appended container by container, in kind
 * order within each container.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using PeldeBex.Core;

namespace PeldeBex.ZoneStorage
{
    // Plans where carried stacks go, container by container, nearest first.
    //
    // Per container, for every kind it already holds:
    //   1. top up the stacks of that kind already in it;
    //   2. continue into its empty slots, counting whole stacks per slot.
    // With useLabels, kinds that no container holds at all go to a labeled chest whose label names them.
    internal static class DepositPlanner
    {
        public static List<DepositMove> Build(IEnumerable<CarriedStack> carried, IEnumerable<DepositContainer> containers, bool skipHotbar)
        {
            // Without useLabels, kinds that no container holds stay out of the plan.
            return Build(carried, containers, skipHotbar, false);
        }

        public static List<DepositMove> Build(IEnumerable<CarriedStack> carried, IEnumerable<DepositContainer> containers, bool skipHotbar, bool useLabels)
        {
            List<DepositMove> moves = new List<DepositMove>();

            List<string> kindOrder = new List<string>();
            Dictionary<string, int> demand = new Dictionary<string, int>();
            Dictionary<string, int> maxStack = new Dictionary<string, int>();
            Dictionary<string, string> prefab = new Dictionary<string, string>();
            Dictionary<string, string> shown = new Dictionary<string, string>();
            foreach (CarriedStack item in carried)
            {
                // Stacks that are empty, unnamed, unstackable (MaxStack of one or less), equipped,
                // locked or off the grid never enter the plan.
                if (item == null || string.IsNullOrEmpty(item.Kind) || item.Count <= 0 || item.MaxStack <= 1 || item.Equipped || item.Locked || item.OutsideGrid)
                {
                    continue;
                }
                if (skipHotbar && item.InHotbar)
                {
                    continue;
                }
                // The first stack of a kind fixes its MaxStack, Prefab and Shown, and later stacks
                // only add to its demand. kindOrder decides which kind claims a container's room
                // first.
                if (!demand.ContainsKey(item.Kind))
                {
                    kindOrder.Add(item.Kind);
                    demand[item.Kind] = 0;
                    maxStack[item.Kind] = item.MaxStack;
                    prefab[item.Kind] = item.Prefab;
                    shown[item.Kind] = item.Shown;
                }
                demand[item.Kind] += item.Count;
            }
            if (kindOrder.Count == 0)
            {
                return moves;
            }

            // Nearest first, id breaks ties.
            List<DepositContainer> sorted = containers.OrderBy(c => c.Distance).ThenBy(c => c.Id).ToList();

            // Empty slots per container still free after passes 1 and 2, so pass 3 only fills what
            // those passes left.
            Dictionary<DepositContainer, int> slotsLeft = new Dictionary<DepositContainer, int>();
            foreach (DepositContainer container in sorted)
            {
                int emptyLeft = container.EmptySlots < 0 ? 0 : container.EmptySlots;
                Dictionary<string, int> intoStacks = new Dictionary<string, int>();
                Dictionary<string, int> intoSlots = new Dictionary<string, int>();

                // PASS 1 - top up the stacks already here.
                foreach (string kind in kindOrder)
                {
                    if (demand[kind] <= 0 || !Holds(container, kind))
                    {
                        continue;
                    }
                    int free;
                    container.FreeStack.TryGetValue(kind, out free);
                    // This is min(room, demand), with a missing FreeStack entry read as zero and
                    // negative room clamped to zero. With free 12 and demand 30, 12 go here and 18
                    // remain.
                    int onHere = (free < 0 ? 0 : free) < demand[kind] ? (free < 0 ? 0 : free) : demand[kind];
                    if (onHere > 0)
                    {
                        intoStacks[kind] = onHere;
                        demand[kind] -= onHere;
                    }
                }

                // PASS 2 - empty slots. Capacity is measured in slots: every started stack takes a slot of its own.
                foreach (string kind in kindOrder)
                {
                    // Only kinds this container already holds may start new stacks here. A kind it
                    // lacks waits for a later container or for pass 3.
                    if (demand[kind] <= 0 || emptyLeft <= 0 || !Holds(container, kind))
                    {
                        continue;
                    }
                    int stackMax = maxStack[kind];
                    // This is long so that slots times stack size cannot overflow int. It is
                    // narrowed only after being compared with the int demand.
                    long roomSlots = (long)emptyLeft * stackMax;
                    int onSlots = roomSlots < demand[kind] ? (int)roomSlots : demand[kind];
                    // Slots used is onSlots divided by stackMax, rounded up. With 3 empty slots,
                    // stackMax 50 and 70 wanted, all 70 fit, two slots are used and one is left
                    // for the next kind.
                    emptyLeft -= (onSlots + stackMax - 1) / stackMax;
                    intoSlots[kind] = onSlots;
                    demand[kind] -= onSlots;
                }

                // One move per kind that goes into this container.
                foreach (string kind in kindOrder)
                {
                    int stacks;
                    int slots;
                    intoStacks.TryGetValue(kind, out stacks);
                    intoSlots.TryGetValue(kind, out slots);
                    if (stacks + slots > 0)
                    {
                        moves.Add(new DepositMove { ContainerId = container.Id, Kind = kind, Amount = stacks + slots, IntoStacks = stacks, IntoSlots = slots });
                    }
                }
                slotsLeft[container] = emptyLeft;
            }
            // PASS 3 - kinds that no container holds go to a labeled chest that names them.
            if (useLabels)
            {
                AddLabelMoves(moves, sorted, slotsLeft, kindOrder, demand, maxStack, prefab, shown);
            }
            return moves;
        }

        private static void AddLabelMoves(List<DepositMove> moves, List<DepositContainer> sorted, Dictionary<DepositContainer, int> slotsLeft, List<string> order, Dictionary<string, int> remaining, Dictionary<string, int> maxStack, Dictionary<string, string> prefab, Dictionary<string, string> shown)
        {
            List<string> leftover = new List<string>();
            foreach (string kind in order)
            {
                // Leftover means still wanted and held by no container at all. A kind that some
                // container holds but had no room for is not routed by label.
                if (remaining[kind] <= 0 || sorted.Any(c => Holds(c, kind)))
                {
                    continue;
                }
                leftover.Add(kind);
            }
            if (leftover.Count == 0)
            {
                return;
            }
            foreach (DepositContainer target in sorted)
            {
                // Labeled containers are tried nearest first, starting from the slots passes 1 and
                // 2 left, so one kind may spread over several matching chests.
                if (string.IsNullOrEmpty(target.Label))
                {
                    continue;
                }
                int emptyLeft = slotsLeft[target];
                foreach (string kind in leftover)
                {
                    // LabelRouter.Names decides whether the label covers the kind, given its
                    // prefab and localized name.
                    if (remaining[kind] <= 0 || emptyLeft <= 0 || !LabelRouter.Names(target.Label, prefab[kind], shown[kind]))
                    {
                        continue;
                    }
                    int stackMax = maxStack[kind];
                    long roomSlots = (long)emptyLeft * stackMax;
                    // This uses the same slot arithmetic as pass 2. A label move never tops up
                    // stacks, so all of it lands in empty slots.
                    int onSlots = roomSlots < remaining[kind] ? (int)roomSlots : remaining[kind];
                    emptyLeft -= (onSlots + stackMax - 1) / stackMax;
                    remaining[kind] -= onSlots;
                    moves.Add(new DepositMove { ContainerId = target.Id, Kind = kind, Amount = onSlots, IntoStacks = 0, IntoSlots = onSlots });
                }
                slotsLeft[target] = emptyLeft;
            }
        }

        private static bool Holds(DepositContainer container, string kind)
        {
            int on;
            // A missing entry and a zero or negative count both mean the container does not hold
            // the kind.
            return container.Holds.TryGetValue(kind, out on) && on > 0;
        }

        // What the center message reports afterwards.
        public static string Summary(int items, int containers)
        {
            // A zero or negative count on either side reports nothing stored. Otherwise singular
            // and plural follow the counts, as in "Stored 1 item in 2 containers".
            if (items <= 0 || containers <= 0)
            {
                return "Nothing to store here";
            }
            return "Stored " + items + (items == 1 ? " item" : " items") + " in " + containers + (containers == 1 ? " container" : " containers");
        }
    }
}
