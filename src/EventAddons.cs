/*
 * Attaches add-ons to an automatic plan. With the set chance one add-on is drawn, then with a third
 * of that chance a second; both come from the catalogue's add-ons unlocked by the day, available on
 * the moon and compatible with everything already planned. Add-ons used last round are avoided
 * while others remain. The draw is seeded from the plan seed, so the same inputs give the same plan.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace HostEventsChat
{
    internal static class EventAddons
    {
        public static List<EventDef> Attach(List<EventDef> plan, int seed, int day, Func<EventDef, bool> available, ISet<string> previous, int chance)
        {
            Random rng = new Random(unchecked(seed * 31 + 0x41444F));
            var families = new HashSet<string>(EventCatalog.All.Where(e => previous.Contains(e.Id)).Select(e => e.Family));
            // Chance 25 attaches a first add-on on 25 of 100 draws and a second on 25 of 300.
            for (int slot = 0; slot < 2 && rng.Next(slot == 0 ? 100 : 300) < chance; slot++)
            {
                var candidates = EventCatalog.All.Where(e => e.IsAddon && e.MinDay <= day && available(e) && plan.All(p => EventCatalog.CompatiblePair(p, e))).ToList();
                var fresh = candidates.Where(e => !previous.Contains(e.Id) && !families.Contains(e.Family)).ToList();
                if (fresh.Count > 0) candidates = fresh;
                if (candidates.Count == 0) break;
                plan.Add(candidates[rng.Next(candidates.Count)]);
            }
            return plan;
        }
    }

    /// <summary>
    /// Caps and pacing of the "only" events, by tier: sparse patrols, frequent reinforcements and
    /// an assault.
    /// </summary>
    internal static class EventBalance
    {
        /// <summary>
        /// Living indoor enemies allowed: 3–5, 6–8 or 10–12 by tier as intensity goes from 0 to 1,
        /// plus the power budget other events added divided by the enemy's power level.
        /// </summary>
        public static int OnlyCap(int tier, float intensity, int extraBudget, float powerLevel)
        {
            int low = tier >= 3 ? 10 : tier == 2 ? 6 : 3;
            int extra = extraBudget > 0 ? (int)(extraBudget / Math.Max(1f, powerLevel)) : 0;
            return low + (int)Math.Round(2 * Math.Min(1f, Math.Max(0f, intensity))) + extra;
        }
        /// <summary>
        /// Seconds to the next spawn: 40, 20 or 10 by tier, shortened when the live spawn curve is
        /// above the level's baseline and lengthened when below, at most by half or double.
        /// </summary>
        public static float OnlyInterval(int tier, float rate, float baselineRate)
        {
            float pace = tier >= 3 ? 10f : tier == 2 ? 20f : 40f;
            float ratio = baselineRate > 0 ? rate / baselineRate : 1f;
            return pace / Math.Min(2f, Math.Max(0.5f, ratio));
        }
    }
}
