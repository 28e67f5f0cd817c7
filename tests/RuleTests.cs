/*
 * The rules the jobs rest on: the catalogue's draw and clash rules, tiers, add-ons and caps, field
 * changes and their undo, chat summaries and translations, the economy, loot and weight rules,
 * and the error paths of a landing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HostEventsChat;
using Xunit;
using static HostEventsTests.Game;

namespace HostEventsTests
{
    /// <summary>
    /// These tests work on the static catalogue alone, without Fresh or any landing.
    /// </summary>
    public class CatalogueRules
    {
        /// <summary>
        /// Single throws when an id is missing or duplicated, so a renamed id fails the test here.
        /// </summary>
        static EventDef Get(string id) => EventCatalog.All.Single(e => e.Id == id);

        [Fact]
        public void SelectIsSeededWithinBudgetCompatibleAndAvoidsRepeats()
        {
            var none = new HashSet<string>();
            for (int seed = 0; seed < 200; seed++)
            {
                // Across seeds, days cycle from 10 to 30, since seed % 21 ranges from 0 to 20.
                int days = 10 + seed % 21;
                var plan = EventCatalog.Select(seed, days, 30, e => true, none);
                Assert.Equal(plan.Select(e => e.Id), EventCatalog.Select(seed, days, 30, e => true, none).Select(e => e.Id));
                // The harmful risk budget is 3 plus floor(difficulty × 7). For example, a
                // difficulty of 0.5 allows a total risk of 3 + 3 = 6.
                Assert.InRange(plan.Where(e => e.Harmful).Sum(e => e.Risk), 0, 3 + (int)Math.Floor(EventCatalog.Difficulty(days, 30) * 7));
                // Base plans never include an event before its MinDay, and they contain no
                // add-ons.
                Assert.All(plan, e => Assert.True(e.MinDay <= days && !e.IsAddon));
                // Every ordered pair in the plan is checked, not just one direction.
                foreach (var a in plan) foreach (var b in plan.Where(b => b != a)) Assert.True(EventCatalog.CompatiblePair(a, b), a.Id + "+" + b.Id);
                var previous = new HashSet<string>(plan.Select(e => e.Id));
                // The next seed is drawn with the previous plan as its history. It may not repeat
                // any of that plan's ids, nor any of its families.
                var next = EventCatalog.Select(seed + 1, days, 30, e => true, previous);
                Assert.DoesNotContain(next, e => previous.Contains(e.Id) || plan.Any(p => p.Family == e.Family));
            }
        }

        [Fact]
        public void CompatibilityIsSymmetricAndFamiliesClash()
        {
            // All 143 × 143 ordered pairs are compared, so CompatiblePair must be symmetric
            // everywhere.
            foreach (var a in EventCatalog.All)
                foreach (var b in EventCatalog.All)
                    Assert.Equal(EventCatalog.CompatiblePair(a, b), EventCatalog.CompatiblePair(b, a));
            // Tiers of the same event share a family, so they must never be drawn together.
            Assert.False(EventCatalog.CompatiblePair(Get("only_bugs"), Get("only_bugs_3")));
            Assert.False(EventCatalog.CompatiblePair(Get("dark_start"), Get("voltage_dip")));
            Assert.True(EventCatalog.CompatiblePair(Get("only_bugs"), Get("hoarder_town")));
            Assert.False(EventCatalog.CompatiblePair(Get("only_bugs"), Get("all_fleas")));
            // Conflict is one-way: inside_less lists inside_rate, but not the reverse.
            // CompatiblePair must still treat the pair the same from either side.
            Assert.True(EventCatalog.Conflict("inside_less", "inside_rate"));
            Assert.False(EventCatalog.Conflict("inside_rate", "inside_less"));
            Assert.True(EventCatalog.CompatiblePair(Get("rich"), Get("abundance")));
        }

        [Fact]
        public void VariantsGiveTiersFamiliesAndColours()
        {
            Assert.Equal(143, EventCatalog.All.Length);
            Assert.Equal(EventCatalog.All.Length, EventCatalog.All.Select(e => e.Id).Distinct().Count());
            var bugs = Get("only_bugs_2");
            // The second tier of only_bugs has tier 2, MinDay 7, risk 3 and danger 2, and its
            // family is the base id.
            Assert.Equal((2, 7, 3, "only_bugs", 2), (bugs.Tier, bugs.MinDay, bugs.Risk, bugs.Family, bugs.Danger));
            Assert.Equal((22, 6), (Get("only_jesters_3").MinDay, Get("only_jesters_3").Risk));
            Assert.Equal((17, 4, 3), (Get("nesting_season_3").MinDay, Get("nesting_season_3").Risk, Get("nesting_season_3").Danger));
            // The power_grid family has exactly these three members, in catalogue order.
            Assert.Equal(new[] { "dark_start", "outage", "unstable" }, EventCatalog.All.Where(e => e.Family == "power_grid").Select(e => e.Id));
            Assert.Equal("rich", Get("rich").Family);
            Assert.Equal((0, 2), (Get("rich").Danger, Get("pressure_inside").Danger));
            // Add-on families carry the addon_ prefix. Eleven catalogue entries are add-ons.
            Assert.Equal("addon_purchase_coupon", Get("purchase_coupon").Family);
            Assert.Equal(11, EventCatalog.All.Count(e => e.IsAddon));
            Assert.True(Get("small_parcel").IsAddon);
            Assert.Equal("combat", Get("blood_contract").Need);
        }

        [Fact]
        public void AddonsComeAtTheirChanceCompatibleAndSeeded()
        {
            int one = 0, two = 0;
            // Each of the 600 seeds is drawn at day 20. Each call copies the base plan, so Attach
            // cannot change the plan being compared.
            for (int seed = 0; seed < 600; seed++)
            {
                var plan = EventCatalog.Select(seed, 20, 30, e => true, new HashSet<string>());
                int count = plan.Count;
                // A chance of 0 must return the plan unchanged.
                Assert.Equal(count, EventAddons.Attach(new List<EventDef>(plan), seed, 20, e => true, new HashSet<string>(), 0).Count);
                var full = EventAddons.Attach(new List<EventDef>(plan), seed, 20, e => true, new HashSet<string>(), 100);
                Assert.Equal(full.Select(e => e.Id), EventAddons.Attach(new List<EventDef>(plan), seed, 20, e => true, new HashSet<string>(), 100).Select(e => e.Id));
                // Add-ons are appended after the base events. Each must be compatible with every
                // base event.
                Assert.All(full.Skip(count), e => Assert.True(e.IsAddon && plan.All(p => EventCatalog.CompatiblePair(p, e))));
                // A chance of 100 adds one or two add-ons.
                Assert.InRange(full.Count - count, 1, 2);
                // At a chance of 30, about 180 of the 600 seeds are expected to gain one add-on,
                // hence the 130–230 range; fewer gain a second.
                int added = EventAddons.Attach(new List<EventDef>(plan), seed, 20, e => true, new HashSet<string>(), 30).Count - count;
                if (added >= 1) one++;
                if (added == 2) two++;
            }
            Assert.InRange(one, 130, 230);
            Assert.InRange(two, 20, 100);
        }

        [Fact]
        public void OnlyCapsAndIntervalsFollowTierAndSpawnRate()
        {
            // The base caps for tiers 1–3 are 3, 6 and 10. Setting the second argument to 1 adds 2
            // to each.
            Assert.Equal((3, 5), (EventBalance.OnlyCap(1, 0, 0, 1), EventBalance.OnlyCap(1, 1, 0, 1)));
            Assert.Equal((6, 8), (EventBalance.OnlyCap(2, 0, 0, 1), EventBalance.OnlyCap(2, 1, 0, 1)));
            Assert.Equal((10, 12), (EventBalance.OnlyCap(3, 0, 0, 1), EventBalance.OnlyCap(3, 1, 0, 1)));
            // With these third and fourth arguments, tier 1's cap rises from 3 to 5.
            Assert.Equal(5, EventBalance.OnlyCap(1, 0, 4, 2));
            Assert.True(EventBalance.OnlyInterval(1, 1, 1) > EventBalance.OnlyInterval(2, 1, 1));
            Assert.True(EventBalance.OnlyInterval(2, 1, 1) > EventBalance.OnlyInterval(3, 1, 1));
            // A higher spawn rate shortens the interval and a lower one lengthens it. A rate of
            // 100 gives the same interval as 2, so the rate is held at 2.
            Assert.True(EventBalance.OnlyInterval(2, 2, 1) < EventBalance.OnlyInterval(2, 1, 1));
            Assert.True(EventBalance.OnlyInterval(2, 0.5f, 1) > EventBalance.OnlyInterval(2, 1, 1));
            Assert.Equal(EventBalance.OnlyInterval(2, 100, 1), EventBalance.OnlyInterval(2, 2, 1));
        }
    }

    public class RoundRules
    {
        [Fact]
        public void ChangesRestoreNewestFirstAndLeaveForeignEdits()
        {
            // The lambdas capture these locals, so Set and Restore read and write them directly.
            int a = 1, b = 5;
            var changes = new Changes();
            changes.Set("a", () => a, v => a = v, 2);
            // The second Set on a is counted in the same field as the first, so there are two
            // changed fields, and a restores to 1, its value before the first Set.
            changes.Set("a", () => a, v => a = v, 3);
            changes.Set("b", () => b, v => b = v, 5);
            Assert.Equal(2, changes.ChangedFields);
            Assert.True(changes.Valid());
            // An edit made outside Changes makes Valid fail. Restore then leaves that field at 9
            // rather than overwriting it, while a still goes back.
            b = 9;
            Assert.False(changes.Valid());
            changes.Restore();
            Assert.Equal((1, 9), (a, b));
            Assert.True(changes.Valid());
        }

        [Fact]
        public void SummaryPacksTwoLinesAndCountsTheRest()
        {
            // Entries that are blank, or blank once markup is removed, give no lines at all.
            Assert.Empty(CompactSummary.Format(new[] { " ", "<b></b>" }));
            // Markup is stripped and case-insensitive duplicates are dropped, so the four entries
            // collapse to two. With round 2 and the third argument set, the prefix is [Events 2].
            Assert.Equal(new[] { "[Events 2] One; two" }, CompactSummary.Format(new[] { "One", "two", "<color=red>Two</color>", "Two" }, 2, true));
            // Twenty entries must fit in two lines within Limit. The second line ends with "; +N",
            // counting the entries left out.
            var lines = CompactSummary.Format(Enumerable.Range(0, 20).Select(i => "Event number " + i), 1);
            Assert.Equal(2, lines.Length);
            Assert.All(lines, l => Assert.True(l.Length <= CompactSummary.Limit));
            Assert.Matches(@"; \+\d+$", lines[1]);
            // With no round, the prefix is unnumbered and Russian. The 26-letter name is cut to 21
            // letters plus an ellipsis.
            Assert.Equal("[Ивенты] ABCDEFGHIJKLMNOPQRSTU…", CompactSummary.Format(new[] { "ABCDEFGHIJKLMNOPQRSTUVWXYZ" })[0]);
            var colours = CompactSummary.FormatEvents(new[] { EventCatalog.All.Single(e => e.Id == "rich"), EventCatalog.All.Single(e => e.Id == "nesting_season_3") }, 1, ModLanguage.English)[0];
            Assert.Contains("<color=#78DF86>Precious scrap</color>", colours);
            // nesting_season_3, which has danger 3, gets a highlight mark around its coloured
            // name; rich has only a colour.
            Assert.Contains("<mark=#D6C7E0C0><color=#17121C>Nesting season III</color></mark>", colours);
        }

        [Fact]
        public void TextTranslatesLongestKeysFirst()
        {
            // "Десант" and "ожидание" are both replaced, and the units inside the numbers are also
            // translated. Russian output returns the text unchanged.
            Assert.Equal("Swarm: 1/4; waiting 5 s", Localization.Text("Десант: 1/4; ожидание 5 с", ModLanguage.English));
            Assert.Equal("Десант: 1/4", Localization.Text("Десант: 1/4", ModLanguage.Russian));
            Assert.Equal("Precious scrap", Localization.Name(EventCatalog.All[0], ModLanguage.English));
            Assert.True(EventCatalog.All.All(e => Localization.HasEnglish(e.Id)));
        }

        [Fact]
        public void ContractsEconomyAndTrophiesKeepTheirLimits()
        {
            // Name matching ignores case. A true third argument makes any enemy ineligible, and
            // Jester is never eligible.
            Assert.True(ContractRules.Eligible("hoarding BUG", true, false));
            Assert.False(ContractRules.Eligible("Hoarding bug", true, true));
            Assert.False(ContractRules.Eligible("Jester", true, false));
            Assert.True(ContractRules.Killed(false, true, true, 0));
            Assert.False(ContractRules.Killed(false, true, false, 0));
            Assert.False(ContractRules.Killed(false, true, true, 1));
            // Cashback on 301 gives 150. A negative price gives 0.
            Assert.Equal((150, 0), (EconomyRules.Cashback(301), EconomyRules.Cashback(-5)));
            // A fraction below 0 pays 120, one above 1 pays 240, and 0.5 pays 180.
            Assert.Equal((120, 180, 240), (EconomyRules.Bounty(-1), EconomyRules.Bounty(0.5f), EconomyRules.Bounty(2)));
            var budget = new TrophyBudget();
            // A death is marked only once per id, and it is refused when the third argument is
            // false.
            Assert.True(budget.MarkDeath(7, true, true));
            Assert.False(budget.MarkDeath(7, true, true));
            Assert.False(budget.MarkDeath(8, true, false));
            // After 150 has been recorded, a 30-credit drop still fits, but 31 does not, and a
            // zero value is refused.
            budget.Record(150);
            Assert.True(budget.CanDrop(1, 30));
            Assert.False(budget.CanDrop(1, 31));
            Assert.False(budget.CanDrop(1, 0));
            // After six drops in total, the first argument 1 leaves no items and 2 leaves two.
            for (int i = 0; i < 5; i++) budget.Record(1);
            Assert.Equal((0, 2), (budget.RemainingItems(1), budget.RemainingItems(2)));
        }

        [Fact]
        public void VentsRestSixtySecondsAndAreUsedEvenly()
        {
            var vents = new VentRotation();
            vents.Record(1, 0);
            // Vent 1 was used at time 0, so at 10 s it is still resting and vent 2 is chosen.
            Assert.Equal(2, vents.Pick(new[] { 1, 2 }, 10, new Random(1)));
            // At 59.9 s, only vent 1 is offered, and it is still inside its 60-second rest, so
            // nothing is returned.
            Assert.Null(vents.Pick(new[] { 1, 1 }, 59.9f, new Random(1)));
            vents.Record(2, 10);
            vents.Record(2, 70);
            // By 200 s both vents have rested. Vent 1 has been used once and vent 2 twice, so vent
            // 1 is picked.
            Assert.Equal(1, vents.Pick(new[] { 1, 2 }, 200, new Random(1)));
        }

        [Fact]
        public void PocketPairsAvoidTheLastPairAndPricesFall()
        {
            var schedule = new PocketSchedule();
            var rng = new Random(5);
            // Two copies of the same id do not form a pair.
            Assert.Null(schedule.Pair(new ulong[] { 4, 4 }, rng));
            (ulong, ulong)? last = null;
            int repeats = 0;
            // Three players give three pairs, so a uniform draw would repeat the last pair about
            // 1000 times in 3000. The 200–700 range shows repeats are avoided but not forbidden.
            for (int i = 0; i < 3000; i++)
            {
                var pair = schedule.Pair(new ulong[] { 3, 1, 2 }, rng);
                Assert.True(pair.Value.Item1 < pair.Value.Item2);
                if (pair == last) repeats++;
                last = pair;
            }
            Assert.InRange(repeats, 200, 700);
            // Delays between pairs stay between 30 and 200.
            Assert.All(Enumerable.Range(0, 100).Select(_ => schedule.Delay(rng)), d => Assert.InRange(d, 30, 200));
            // A value of 200 falls to 140 after two impacts and to 0 after seven. A negative value
            // gives 0.
            Assert.Equal((140, 0, 0), (FragilePrice.AfterImpacts(200, 2), FragilePrice.AfterImpacts(200, 7), FragilePrice.AfterImpacts(-3, 1)));
        }

        [Fact]
        public void WeightLandingAndLoadoutRules()
        {
            // 1.2 converts to (1.2 − 1) × 105 = 21 lb. A weight below 1 counts as 0.
            Assert.Equal(21f, WeightMath.Pounds(1.2f), 3);
            Assert.Equal(0f, WeightMath.Pounds(0.5f));
            // Each weight adds only its excess over 1: 1 + 0.2 + 0.5 + 0 = 1.7.
            Assert.Equal(1.7f, WeightMath.InventoryCarry(new[] { 1.2f, 1.5f, 0.9f }), 3);
            // Five weights of 5 would give 21 by that sum, but the result is held at 10.
            Assert.Equal(10f, WeightMath.InventoryCarry(Enumerable.Repeat(5f, 5)));
            // Of these three cases, only true, false, false counts as ended.
            Assert.False(LandingLifecycle.Ended(false, true, false));
            Assert.False(LandingLifecycle.Ended(true, false, true));
            Assert.True(LandingLifecycle.Ended(true, false, false));
            var loadout = new TeamLoadout();
            // An empty need is always supported. Combat and jetpack needs fail until the team can
            // buy weapons or has the terminal.
            Assert.True(loadout.Supports(""));
            Assert.False(loadout.Supports("combat"));
            Assert.False(loadout.Supports("jetpack"));
            loadout.CanBuyWeapon = true; loadout.Terminal = true;
            Assert.True(loadout.Supports("combat") && loadout.Supports("terminal"));
        }
    }

    /// <summary>
    /// These tests change shared level data and put it back in finally, so later tests see the
    /// original game.
    /// </summary>
    public class ErrorPaths
    {
        [Fact]
        public void AnApplyThatThrowsRollsBackEveryField()
        {
            Fresh();
            var level = Round.currentLevel;
            var scrap = level.spawnableScrap;
            // An empty scrap list makes the scrap_roulette apply throw, which is logged as
            // APPLY_FAILED.
            level.spawnableScrap = new List<SpawnableItemWithRarity>();
            try
            {
                string log = Land("rich,scrap_roulette");
                Assert.Contains("APPLY_FAILED scrap_roulette", log);
                // The landing's other event is rolled back too. Nothing stays active, and rich's
                // scrap value change is undone.
                Assert.Empty(Active);
                Assert.Equal(1f, Manager.scrapValueMultiplier);
            }
            finally { Run("leave"); level.spawnableScrap = scrap; }
        }

        [Fact]
        public void AFailingRuntimeEventFinishesAlone()
        {
            Fresh(12);
            var hazards = Round.levels.Select(l => l.indoorMapHazards).ToArray();
            try
            {
                // The landing happens first, and the hazards are emptied only afterwards, so the
                // landing itself goes through and only warzone's later work fails.
                Land("warzone,locksmith", "wait 1");
                foreach (var level in Round.levels) level.indoorMapHazards = Array.Empty<IndoorMapHazard>();
                string log = Run("wait 12");
                Assert.Contains("RUNTIME_FAILED warzone", log);
                // Locksmith still opens its three doors, so one failing runtime event does not
                // stop the others.
                Assert.Contains("RUNTIME locksmith doors=3", log);
                var warzone = LoadedPlugin.Director.Active.Single(a => a.Definition.Id == "warzone");
                // The failed event stays in the active list but is marked finished.
                Assert.True(warzone.Finished);
                Assert.All(UnityEngine.Object.FindObjectsOfType<DoorLock>(), d => Assert.False(d.isLocked));
            }
            finally { Run("leave"); for (int i = 0; i < hazards.Length; i++) Round.levels[i].indoorMapHazards = hazards[i]; }
        }
    }
}
