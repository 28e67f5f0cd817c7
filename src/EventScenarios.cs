/*
 * Runs a fixed set of host-side scenario kinds through repeated Tick calls, given the elapsed
 * seconds and a seed. Each call first throttles itself to one attempt every three seconds. It then
 * checks a timing condition, based either on elapsed time or on the ship clock's normalized time
 * of day, and performs a single step: applying an add-on, ordering a free drop, starting a
 * blackout, placing trap clusters with loot, or spawning an outdoor enemy wave. Progress lives on
 * the ActiveEvent (NextAttempt, Spawned, Finished, Status). The evacuation reward set by a
 * last_push wave is kept here until RewardEvacuation pays it and Reset clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = System.Random;

namespace HostEventsChat
{
    internal sealed class EventScenarios
    {
        readonly Plugin plugin;
        readonly RoundEncounters encounters;
        /// <summary>
        /// Guards RewardEvacuation so the reward is paid at most once between Reset calls.
        /// </summary>
        bool evacuationPaid;
        /// <summary>
        /// Set only after a successful last_push wave; zero means there is nothing to pay on
        /// evacuation.
        /// </summary>
        int evacuationReward;

        public EventScenarios(Plugin owner, RoundEncounters spawns) { plugin = owner; encounters = spawns; }
        /// <summary>
        /// True for any kind beginning with addon_ and for nine named kinds; Tick returns false for
        /// everything else.
        /// </summary>
        public static bool Handles(string kind)
        {
            return kind.StartsWith("addon_", StringComparison.Ordinal) ||
                new[] { "delivery", "nesting", "forest", "early_hunt", "cache", "old_masters", "crossfire", "last_push", "ship_failure" }.Contains(kind);
        }

        /// <summary>
        /// Returns false only for unhandled kinds, and true otherwise, even when this attempt did
        /// nothing and will simply be retried later.
        /// </summary>
        public bool Tick(ActiveEvent active, RoundManager rm, float elapsed, int seed)
        {
            EventDef d = active.Definition;
            if (!Handles(d.Kind)) return false;
            if (active.Finished || elapsed < active.NextAttempt) return true;
            // The next attempt is scheduled before any check, so every early return below still
            // waits three seconds.
            active.NextAttempt = elapsed + 3f;
            int tier = d.Tier;
            float timeOfDay = TimeOfDay.Instance.normalizedTimeOfDay;
            if (d.Kind.StartsWith("addon_", StringComparison.Ordinal))
            {
                // addon_flicker waits until 90 s have elapsed, and every other add-on waits until
                // 12 s.
                if (elapsed < (d.Kind == "addon_flicker" ? 90 : 12))
                    return true;
                if (d.Kind == "addon_forecast" && !plugin.CanPublishNotice) return true;
                // If the credit fails, the add-on is not marked finished and is tried again on the
                // next attempt.
                if (d.Kind == "addon_bonus" && !EventEconomy.Credit(30)) return true;
                if (d.Kind == "addon_forecast") plugin.PublishNotice(plugin.T("[Сводка] Риск: ", "[Briefing] Risk: ") + plugin.Director.Risk);
                if (d.Kind == "addon_unlock")
                {
                    // Unlocks only the first spawned locked door found, so one add-on opens
                    // exactly one door.
                    DoorLock door = Object.FindObjectsOfType<DoorLock>().FirstOrDefault(x => x.IsSpawned && x.isLocked);
                    if (door == null)
                    {
                        plugin.Director.ReplaceRuntime(active, "no locked doors remain");
                        return true;
                    }
                    door.UnlockDoorSyncWithServer();
                }
                if (d.Kind == "addon_flicker")
                {
                    BreakerBox box = Object.FindObjectOfType<BreakerBox>();
                    if (box == null)
                    {
                        plugin.Director.ReplaceRuntime(active, "no breaker");
                        return true;
                    }
                    plugin.Director.Power.Begin(d.Id, 8f, rm, box);
                }
                active.Finished = true;
                active.Status = plugin.T("Дополнение активно", "Addon active");
                // Passes false as the third argument for addon_insurance and addon_cashback, whose
                // effect is not applied at this point; insurance is paid later in
                // RewardEvacuation.
                plugin.Audit.Signal(d.Id, "addon_applied=" + d.Kind, d.Kind != "addon_insurance" && d.Kind != "addon_cashback");
                return true;
            }
            if (d.Kind == "delivery")
            {
                if (elapsed < 12f) return true;
                Terminal t = Object.FindObjectOfType<Terminal>();
                if (t == null) return true;
                // The dropship takes at most 12 items, so free is the number of slots left,
                // clamped at zero.
                int free = Math.Max(0, 12 - t.numberOfItemsInDropship);
                if (free == 0)
                {
                    active.Status = plugin.T("Ожидание места в доставке", "Waiting for delivery space");
                    return true;
                }
                Random random = new Random(seed ^ 7919);
                // Item count by tier: tier 0 orders 1, tier 1 orders 2–3, tier 2 orders 4–6, and
                // any other tier orders 7–9, because Next's upper bound is exclusive. The count is
                // never more than the free slots.
                int count = Math.Min(free, tier == 2 ? random.Next(4, 7) : tier == 1 ? random.Next(2, 4) : tier == 0 ? 1 : random.Next(7, 10));
                int budget = tier == 2 ? 220 : tier == 1 ? 100 : tier == 0 ? 35 : 400;
                // Each candidate keeps its index in buyableItemsList, because the order is sent as
                // a list of indices.
                var candidates = t.buyableItemsList.Select((item, index) => new { item, index })
                    .Where(x => x.item != null && x.item.spawnPrefab != null && x.item.creditsWorth > 0 && x.item.creditsWorth <= 200 &&
                        x.item.spawnPrefab.GetComponent<GrabbableObject>() != null).ToArray();
                if (candidates.Length == 0) return true;
                int cheapest = candidates.Min(x => x.item.creditsWorth);
                // Caps count so that even all-cheapest picks fit the budget; for example, a budget
                // of 100 with the cheapest item at 15 allows at most 6.
                count = Math.Min(count, budget / cheapest);
                var order = new List<int>();
                for (int i = 0; i < count; i++)
                {
                    // An item is allowed only if the remaining budget still covers the cheapest
                    // item for every slot left after it. For example, with budget 100, count 3 and
                    // cheapest 15, the first pick may cost up to 70.
                    var allowed = candidates.Where(x => x.item.creditsWorth <= budget - cheapest * (count - i - 1)).ToArray();
                    if (allowed.Length == 0) break;
                    // Tier 2 and above prefer items not yet ordered, and repeat an item only when
                    // every allowed item is already in the order.
                    if (tier >= 2 && allowed.Any(x => !order.Contains(x.index)))
                        allowed = allowed.Where(x => !order.Contains(x.index)).ToArray();
                    // Tier 3 takes the most expensive allowed item first; all other picks are
                    // random.
                    var selected = tier == 3 && i == 0 ? allowed.OrderByDescending(x => x.item.creditsWorth).First() : allowed[random.Next(allowed.Length)];
                    order.Add(selected.index); budget -= selected.item.creditsWorth;
                }
                if (order.Count == 0) return true;
                int before = t.orderedItemsFromTerminal.Count;
                // Sends the current groupCredits as the balance argument, so the order is made
                // without spending the crew's credits.
                t.BuyItemsServerRpc(order.ToArray(), t.groupCredits, t.numberOfItemsInDropship + order.Count);
                active.Finished = true; active.Status = plugin.T("Заказано: ", "Ordered: ") + order.Count;
                // Reported as successful only if the terminal's ordered list actually grew.
                plugin.Audit.Signal(d.Id, "free_order=" + order.Count, t.orderedItemsFromTerminal.Count > before);
                plugin.LogInfo("FREE_ORDER count=" + order.Count + " ids=" + string.Join(",", order) + " credits=" + t.groupCredits);
                return true;
            }
            if (d.Kind == "ship_failure")
            {
                // Tier 3 gets two blackouts and every other tier gets one.
                int blackouts = tier == 3 ? 2 : 1;
                if (plugin.Director.ShipPower.Active)
                {
                    active.Status = plugin.T("Питание: ещё ", "Power fault: ") + plugin.Director.ShipPower.Remaining + " s";
                    return true;
                }
                if (active.Spawned >= blackouts)
                {
                    active.Finished = true;
                    active.Status = plugin.T("Питание восстановлено", "Power restored");
                    return true;
                }
                // Tier 2 waits for time of day 0.45, and tier 1 waits for 60 s elapsed. Other
                // tiers wait for 0.3 for the first blackout and 0.65 for the second.
                bool eligible = tier == 2 ? timeOfDay >= 0.45f : tier == 1 ? elapsed >= 60f : timeOfDay >= (active.Spawned == 0 ? 0.3f : 0.65f);
                if (!eligible) return true;
                plugin.Director.ShipPower.Begin(tier, tier == 1 ? 60 : 90);
                active.Spawned++;
                plugin.Audit.Signal(d.Id, "ship_blackouts=" + active.Spawned, true);
                return true;
            }
            if (d.Kind == "cache" || d.Kind == "crossfire")
            {
                if (elapsed < 12f) return true;
                if (d.Kind == "cache" && !plugin.Director.Ledger.Ready) return true;
                // Only crossfire above tier 1 runs a second round.
                int rounds = d.Kind == "crossfire" && tier > 1 ? 2 : 1;
                if (active.Spawned >= rounds) { active.Finished = true; return true; }
                // The second round waits until 180 s have elapsed at tier 2 and 150 s otherwise.
                if (active.Spawned == 1 && elapsed < (tier == 2 ? 180 : 150)) return true;
                // The seed changes per round, so a retried attempt within the same round replays
                // the same random sequence.
                Random random = new Random(seed + active.Spawned * 331);
                // A cache places one cluster per tier. Crossfire places 3 clusters then 1 at tier
                // 2, and 2 then 2 at other tiers.
                int clusters = d.Kind == "cache" ? tier : (active.Spawned == 0 ? (tier == 2 ? 3 : 2) : (tier == 2 ? 1 : 2));
                int props = 0, loot = 0;
                for (int p = 0; p < clusters; p++)
                {
                    // Clusters whose outdoor point cannot be found are skipped without retrying.
                    if (!encounters.OutdoorPoint(random, out var center, 28f)) continue;
                    int before = props;
                    // A cache rings 4 mines at tier 1, 6 at tier 2 and 8 at tier 3; crossfire uses
                    // 2.
                    int count = d.Kind == "cache" ? 4 + (tier - 1) * 2 : 2;
                    GameObject mine = RoundEncounters.FindTrap("Landmine"), turret = RoundEncounters.FindTrap("Turret");
                    for (int i = 0; i < count; i++)
                    {
                        // Mines are spaced evenly on a circle of radius 4 around the cluster
                        // centre.
                        float ang = i * Mathf.PI * 2 / count;
                        if (mine != null && encounters.PropAt(mine, center + new Vector3(Mathf.Cos(ang) * 4f, 0f, Mathf.Sin(ang) * 4f), 0)) props++;
                    }
                    if ((d.Kind == "crossfire" || tier > 1) && turret != null &&
                        encounters.PropAt(turret, center + Vector3.forward * 6f, random.Next(360))) props++;
                    // Loot is spawned only if this particular cluster placed at least one prop,
                    // since props is compared with its value before the cluster.
                    if (d.Kind == "cache" && props > before)
                    {
                        var pool = rm.currentLevel.spawnableScrap.Where(x => x.rarity > 0 && x.spawnableItem != null && x.spawnableItem.spawnPrefab != null).ToArray();
                        // Spawns 2 + tier items, offset 0.5 apart along the x axis.
                        for (int i = 0; i < 2 + tier && pool.Length > 0; i++)
                        {
                            var origin = pool[random.Next(pool.Length)].spawnableItem;
                            var item = Object.Instantiate(origin.spawnPrefab, center + new Vector3(i * 0.5f, 0.5f, 0f), Quaternion.Euler(origin.restingRotation));
                            var netObject = item.GetComponent<NetworkObject>();
                            // An instance without a NetworkObject cannot be spawned over the
                            // network, so it is destroyed and skipped.
                            if (netObject == null) { Object.Destroy(item); continue; }
                            netObject.Spawn();
                            var grabbable = item.GetComponent<GrabbableObject>();
                            plugin.Weights.Extra(grabbable, "danger_cache");
                            // The value is 35–60 plus tier × 10; for example, tier 2 gives 55–80.
                            grabbable.SetScrapValue(random.Next(35, 61) + tier * 10);
                            plugin.Director.Ledger.Add(grabbable); loot++;
                        }
                    }
                }
                // The ledger is synced once, after all clusters have been placed.
                if (loot > 0) plugin.Director.Ledger.Sync(rm);
                if (props > 0)
                {
                    active.Spawned++;
                    active.Status = plugin.T("Точки созданы: ", "Strongpoints created: ") + active.Spawned;
                    plugin.Audit.Signal(d.Id, "props=" + props + "; loot=" + loot, true);
                }
                else if (elapsed > 90f)
                {
                    // With no props placed, attempts keep retrying until 90 s have elapsed, and
                    // only then is the event dropped.
                    active.Finished = true;
                    active.Status = plugin.T("Пропущено: нет безопасных точек", "Skipped: no safe positions");
                }
                return true;
            }
            // Defaults for the enemy-wave kinds below: a single wave of one enemy, and not yet
            // due.
            int target = 1, size = 1;
            bool due = false;
            if (d.Kind == "nesting")
            {
                // At tier 2 the size is 2 or 3 depending on the seed's parity; the uint cast keeps
                // the remainder non-negative for negative seeds.
                target = tier; size = tier == 2 ? 2 + (int)((uint)seed % 2) : tier == 1 ? 2 : 3;
                // For example, tier 2 waves are due at 90 s and 210 s.
                due = elapsed >= 90 + active.Spawned * (tier == 2 ? 120 : 90);
            }
            if (d.Kind == "forest")
            {
                // The threshold rises by 0.25 per wave; for example, tier 2 waves come at 0.3 and
                // 0.55.
                target = tier; due = timeOfDay >= (tier == 2 ? 0.3f : tier == 1 ? 0.5f : 0.2f) + active.Spawned * 0.25f;
            }
            if (d.Kind == "early_hunt")
            {
                target = tier; size = tier == 2 ? (active.Spawned == 0 ? 2 : 1) : tier == 1 ? 1 : 2;
                // Tier 3's third wave waits for time of day 0.65. Other waves wait for 60 s (tier
                // 3) or 75 s, plus 120 s per earlier wave.
                due = tier == 3 && active.Spawned == 2 ? timeOfDay >= 0.65f : elapsed >= (tier == 3 ? 60 : 75) + active.Spawned * 120;
            }
            if (d.Kind == "old_masters")
            {
                target = tier; due = elapsed >= (tier == 2 ? 75 : tier == 1 ? 120 : 60) + active.Spawned * 105;
            }
            if (d.Kind == "last_push")
            {
                target = tier == 1 ? 1 : 2; size = 2; due = timeOfDay >= (tier == 2 ? 0.58f : tier == 1 ? 0.68f : 0.55f) + active.Spawned * 0.18f;
            }
            if (active.Spawned >= target) { active.Finished = true; return true; }
            // No wave is spawned once the time of day passes 0.92.
            if (!due || timeOfDay > 0.92f) return true;
            if (d.Kind == "old_masters" && !rm.enemyNestSpawnObjects.Any(n => n != null && n.enemyType.enemyName == "RadMech"))
            {
                // Another birth path may have acquired every nest earlier. A declared completion must
                // still prove that its promised encounter occurred.
                if (active.Spawned == 0) plugin.Director.ReplaceRuntime(active, "no dormant Old Birds remain"); else active.Finished = true;
                return true;
            }
            EnemyType enemy = RoundEncounters.FindEnemy(d.Target);
            if (enemy == null) return true;
            int spawned = encounters.SpawnOutsideEnemy(rm, enemy, size, seed + active.Spawned * 997, tier == 2 ? 5 : tier == 1 ? 3 : 7);
            // A failed spawn leaves Spawned unchanged, so the same wave is tried again.
            if (spawned == 0) return true;
            if (d.Kind == "last_push")
            {
                // The reward is 100 at tier 1, 180 at tier 2 and 260 at tier 3, and it is
                // overwritten by each successful wave.
                evacuationReward = 100 + (tier - 1) * 80;
                // Tier 3's second wave also adds one ForestGiant, using a fixed seed offset.
                if (tier == 3 && active.Spawned == 1)
                {
                    var giant = RoundEncounters.FindEnemy("ForestGiant");
                    if (giant != null) encounters.SpawnOutsideEnemy(rm, giant, 1, seed + 37, 3);
                }
            }
            active.Spawned++; active.Status = plugin.T("Волны: ", "Waves: ") + active.Spawned + "/" + target;
            plugin.Audit.Signal(d.Id, "waves=" + active.Spawned + "; spawned=" + spawned, true);
            return true;
        }

        public void RewardEvacuation()
        {
            // Does nothing unless at least one living, controlled player is inside the ship room.
            if (evacuationPaid || !StartOfRound.Instance.allPlayerScripts.Any(p => p != null && p.isPlayerControlled && !p.isPlayerDead && p.isInHangarShipRoom))
                return;
            // Pays 40 when an addon_insurance event is active and at least one controlled player
            // is dead.
            if (plugin.Director.Active.Any(e => e.Definition.Kind == "addon_insurance") &&
                StartOfRound.Instance.allPlayerScripts.Any(p => p != null && p.isPlayerControlled && p.isPlayerDead) &&
                EventEconomy.Credit(40)) plugin.Audit.Signal("minor_insurance", "insurance_paid=40", true);
            // With no evacuation reward set, the payout is simply marked done.
            if (evacuationReward == 0) { evacuationPaid = true; return; }
            // If the credit fails, evacuationPaid stays false, so a later call tries again.
            if (EventEconomy.Credit(evacuationReward)) { evacuationPaid = true; plugin.LogInfo("EVACUATION_REWARD credits=" + evacuationReward); }
        }

        /// <summary>
        /// Clears the payout state before the next round.
        /// </summary>
        public void Reset() { evacuationPaid = false; evacuationReward = 0; }
    }
}
