/*
 * Checks the planning and text rules directly, without a game world: plain inputs go in and plans,
 * counts or strings come out. Each test walks through the branches of one group: pull and deposit
 * plans, find results, label matching and cleaning, the pile map and drop filter, peer permission
 * rules and message throttling.
 */
using System.Collections.Generic;
using System.Linq;
using PeldeBex.ZoneStorage;
using Xunit;

namespace ZoneStorage.Tests
{
    // The pure rules the jobs rest on, each group by its documented branches.
    public class RulesTests
    {
        /// <summary>
        /// A source holding one item kind, at a distance used for nearest-first order.
        /// </summary>
        private static PlanSource Source(int id, float distance, string item, int count)
        {
            return new PlanSource { Id = id, Distance = distance, Counts = { [item] = count } };
        }

        [Fact]
        public void PullPlanner_drains_nearest_first_and_withholds_short_plans()
        {
            // Needs of 6 and 4 make 10; with 2 carried, 8 must be pulled. The nearer source 1 (at
            // 3) gives its 5, then source 2 (at 9) gives 3. Building the plan leaves the source
            // counts unchanged, so 40 is still there.
            var sources = new[] { Source(2, 9f, "Wood", 40), Source(1, 3f, "Wood", 5) };
            var plan = PullPlanner.Build(new[] { new Need("Wood", 6, 50), new Need("Wood", 4, 50) },
                new Dictionary<string, int> { ["Wood"] = 2 }, sources, null);
            Assert.Equal(PlanStatus.Ready, plan.Status);
            Assert.Equal(new[] { (1, 5), (2, 3) }, plan.Steps.Select(s => (s.SourceId, s.Amount)));
            Assert.Equal(40, sources[0].Counts["Wood"]);

            // 2 needed with 2 carried leaves nothing to pull.
            Assert.Equal(PlanStatus.NothingNeeded, PullPlanner.Build(new[] { new Need("Wood", 2, 50) },
                new Dictionary<string, int> { ["Wood"] = 2 }, sources, null).Status);
        }

        [Fact]
        public void DepositPlanner_tops_up_then_fills_slots_and_leaves_labels_alone_when_they_are_off()
        {
            var carried = new[]
            {
                new CarriedStack("Wood", 70, 50), new CarriedStack("Club", 1, 1),
                new CarriedStack("$item_tinore", 12, 30) { Prefab = "TinOre", Shown = "Tin ore" },
            };
            var near = new DepositContainer { Id = 1, Distance = 2, EmptySlots = 1, Holds = { ["Wood"] = 30 }, FreeStack = { ["Wood"] = 20 } };
            var labeled = new DepositContainer { Id = 2, Distance = 5, EmptySlots = 3, Label = "Ores" };
            // 70 wood goes to the container already holding wood: 20 tops up its stacks and 50
            // fills its one empty slot. The Club has no container holding it, and with labels off
            // the tin is not sent to "Ores".
            var moves = DepositPlanner.Build(carried, new[] { labeled, near }, true, false);
            Assert.Equal(new[] { "1 Wood 70 20 50" },
                moves.Select(m => m.ContainerId + " " + m.Kind + " " + m.Amount + " " + m.IntoStacks + " " + m.IntoSlots));
            Assert.Equal("Stored 1 item in 1 container", DepositPlanner.Summary(1, 1));
            // Singular words for one item and one container; no items gives the nothing-to-store
            // message.
            Assert.Equal("Nothing to store here", DepositPlanner.Summary(0, 3));
        }

        [Fact]
        public void FindPlanner_counts_every_hit_and_marks_the_nearest()
        {
            // Container i sits at distance 10 - i, so container 3 is nearest. Its "Copper" count
            // equals i, so container 0 has none.
            var containers = Enumerable.Range(0, 4).Select(i => new FindContainer
            {
                Id = i, Distance = 10 - i, Stacks = { new FindStack("CopperOre", 3), new FindStack("Copper", i), new FindStack("Wood", 9) },
            }).ToList();
            // The search is trimmed, and the two nearest hits, 3 then 2, get markers. Marker text
            // lists matches by name with counts.
            var result = FindPlanner.Run(" copper ", containers, 2);
            Assert.Equal(new[] { 3, 2 }, result.Marked.Select(h => h.ContainerId));
            Assert.Equal("Copper 3\nCopperOre 3", FindPlanner.MarkerText(result.Marked[0]));
            Assert.Equal("CopperOre: 3 in 1 container", FindPlanner.Run("ore", containers.Take(1), 5).Message);
            Assert.Equal("No tin in this zone", FindPlanner.Run("tin", containers, 5).Message);
            Assert.Equal("", FindPlanner.Run("  ", containers, 5).Message);
            // A negative marker limit marks nothing.
            Assert.Empty(FindPlanner.Run("wood", containers, -1).Marked);
        }

        [Fact]
        public void LabelRouter_matches_whole_words_plurals_and_the_prefab()
        {
            // Matching is by whole word: a plural or hyphenated word finds the item, a fragment
            // like "Cop" does not, and punctuation alone has no words.
            Assert.True(LabelRouter.Names("Ores", "CopperOre", "Copper ore"));
            Assert.True(LabelRouter.Names("copper-ore", "CopperOre", "Copper ore"));
            Assert.True(LabelRouter.Names("my woods", "Wood", "Wood"));
            Assert.False(LabelRouter.Names("Cop", "CopperOre", "Copper ore"));
            Assert.False(LabelRouter.Names("!!", "Wood", "Wood"));
        }

        [Fact]
        public void LabelText_cleans_whitespace_and_cuts_without_splitting_a_pair()
        {
            // Tab and the trailing space go. \r and \n each become a space, hence two spaces. Text
            // is cut to 24 characters, but 23 letters plus a two-character emoji would split the
            // pair at 24, so the cut falls at 23. Null gives an empty string.
            Assert.Equal("Ore  box", LabelText.Clean("\tOre\r\nbox "));
            Assert.Equal(new string('a', 24), LabelText.Clean(new string('a', 30)));
            Assert.Equal(new string('a', 23), LabelText.Clean(new string('a', 23) + "\U0001F600x"));
            Assert.Equal("", LabelText.Clean(null));
        }

        [Fact]
        public void ItemFilter_parses_the_map_and_checks_both_ends_of_a_swap()
        {
            var bad = new List<string>();
            // Entries are trimmed and empty ones skipped. Two colons or an empty prefab are
            // reported as bad. A repeated prefab keeps its last item, Flint.
            var map = ItemFilter.ParseMap(" wood_stack:Wood, a:b:c ,:Stone,stone_pile:Stone,stone_pile:Flint,,", bad.Add);
            Assert.Equal(new Dictionary<string, string> { ["wood_stack"] = "Wood", ["stone_pile"] = "Flint" }, map);
            Assert.Equal(new[] { "a:b:c", ":Stone" }, bad);
            var wood = new FilterRule("Wood", "$item_wood");
            // The Wood rule accepts by the $ token whatever the second name is. On a swap, the
            // stone coming back must pass the Wood rule at the other end, so it is refused. An
            // empty rule accepts nothing.
            Assert.True(ItemFilter.AllowsDrop(wood, "$item_wood", "x", null, false, null, null));
            Assert.False(ItemFilter.AllowsDrop(wood, "$item_stone", "Stone", null, false, null, null));
            Assert.False(ItemFilter.AllowsDrop(null, "$item_stone", "Stone", wood, true, "$item_stone", "Stone"));
            Assert.False(new FilterRule("", "").Accepts("", ""));
        }

        [Fact]
        public void PeerRules_wards_claims_and_authors()
        {
            // No ward, or only disabled or null ones, allows access. One enabled covering ward
            // blocks it unless another covering ward permits.
            Assert.True(PeerRules.WardAllows(new WardView[0]));
            Assert.True(PeerRules.WardAllows(new[] { new WardView { Enabled = false, Covers = true }, null }));
            Assert.False(PeerRules.WardAllows(new[] { new WardView { Enabled = true, Covers = true } }));
            Assert.True(PeerRules.WardAllows(new[] { new WardView { Enabled = true, Covers = true }, new WardView { Enabled = true, Covers = true, Permits = true } }));
            // A zero claim never matches, not even another zero.
            Assert.False(PeerRules.ClaimMatches(0L, 0L));
            Assert.True(PeerRules.ClaimMatches(7L, 7L));
            // Non-empty text takes the first non-empty author; empty text has no author.
            Assert.Equal("Steam_1", PeerRules.ResolveAuthor("box", "Steam_1", "Steam_2"));
            Assert.Equal("Steam_2", PeerRules.ResolveAuthor("box", "", "Steam_2"));
            Assert.Equal("", PeerRules.ResolveAuthor("", "Steam_1", "Steam_2"));
        }

        [Fact]
        public void MessageThrottle_reports_once_per_interval()
        {
            // With a 2-second interval: 10 is allowed, 11 falls within 2, 12 is allowed again, and
            // 13.5 is only 1.5 after 12.
            var throttle = new MessageThrottle(2f);
            Assert.Equal(new[] { true, false, true, false }, new[] { 10f, 11f, 12f, 13.5f }.Select(throttle.Allow));
        }
    }
}
