/*
 * Chooses a set of events for each moon landing on the host and applies each event's parameter
 * changes to the level, the round manager and the time of day through one Changes record. After
 * landing it drives the timed effects every frame until the landing ends, and then every change is
 * restored. Begin resets the director, takes a queued plan or builds one, applies each event, adds
 * scrap value compensation when any event is harmful, and verifies the result. Tick runs on the
 * host each frame: it updates the subsystems, announces the visible events after a delay and calls
 * TickRuntime for events with timed behaviour. Reset is the single teardown path, and
 * RecheckContext and ReplaceRuntime swap out events whose targets turn out to be missing on the
 * real map.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using Random = System.Random;

namespace HostEventsChat
{
    /// <summary>
    /// Holds the state of one landing at a time. level and manager are non-null only between a
    /// Begin that got past its early return and the next Reset, and most methods do nothing while
    /// they are null.
    /// </summary>
    public sealed class EventDirector
    {
        private readonly Plugin plugin;
        private SelectableLevel level;
        private RoundManager manager;
        /// <summary>
        /// Counts the landings since Disconnect. It appears in the logs and is passed as the
        /// announcement key to PublishEvents.
        /// </summary>
        private int round;
        /// <summary>
        /// Set once the summary has been published, or skipped because it is hidden. It stops
        /// repeat announcements and limits which add-ons ReplaceRuntime may pick.
        /// </summary>
        private bool announced;
        /// <summary>
        /// Records every field changed this round so Reset can restore it. After restoring, Reset
        /// replaces it with a fresh instance.
        /// </summary>
        private Changes changes = new Changes();
        /// <summary>
        /// Ids of the events used this round. BuildPlan passes them to the catalog, so the next
        /// plan still sees the previous round's ids because Begin clears the set only after the
        /// plan is built.
        /// </summary>
        private readonly HashSet<string> previous = new HashSet<string>();
        public readonly List<ActiveEvent> Active = new();
        public string State { get; private set; } = "Ожидание высадки";
        public string Verification { get; private set; } = "Проверка ещё не выполнена";
        /// <summary>
        /// Time.time of the first tick after the ship lands, or -1 before that. Every elapsed time
        /// in Tick is measured from it.
        /// </summary>
        private float landedAt = -1;
        /// <summary>
        /// outages is a count, shared by the whole director, of the power cuts started this round.
        /// warnedOutage holds the outage index already warned about, so the 8-second notice fires
        /// once per outage.
        /// </summary>
        private int outages, warnedOutage = -1;
        internal ScrapLedger Ledger { get; } = new();
        int seed;
        internal TeamLoadout Loadout { get; private set; } = new();
        readonly RoundEncounters encounters;
        readonly EventScenarios scenarios;
        /// <summary>
        /// Makes RecheckContext run only once per landing, 2 seconds after touchdown.
        /// </summary>
        bool contextChecked;
        /// <summary>
        /// The next Time.time at which day-length events resend the clock, which limits the sync
        /// RPC to once a second.
        /// </summary>
        float nextTimeSync;
        /// <summary>
        /// Recaptures the team loadout that Available and RecheckContext read.
        /// </summary>
        public void RefreshContext() { Loadout = EventContext.Capture(); plugin.LogInfo("CONTEXT " + Loadout.Summary); }
        internal void RewardEvacuation() => scenarios.RewardEvacuation();
        /// <summary>
        /// Stays at -1 until Begin freezes the compensation. After that Compensation returns the
        /// frozen value, so risk changes from later replacements do not alter it.
        /// </summary>
        float appliedCompensation = -1;
        public int Days { get; private set; }
        public double Intensity { get; private set; }
        /// <summary>
        /// Recomputed on every read, so it follows replaced and removed events.
        /// </summary>
        public int Risk { get { return Active.Sum(e => e.Definition.Risk); } }
        public int ObservedEnemySpawns { get; private set; }
        public bool ScrapGenerationSeen { get; private set; }
        public bool HazardGenerationSeen { get; private set; }
        internal EscapeSystem Escapes { get; }
        internal EventEconomy Economy { get; }
        internal PowerFailure Power { get; }
        internal ShipFailure ShipPower { get; }
        internal InfectionEvent Infection { get; }
        internal CrossZoneEnemies CrossZones { get; }
        internal LootEvents Loot { get; }
        internal FragileCargo Fragile { get; }

        /// <summary>
        /// These add-on flags are derived from Active on each read, so they follow replacements
        /// immediately.
        /// </summary>
        public bool NoWarnings { get { return Active.Any(e => e.Definition.Kind == "addon_no_warnings"); } }
        public bool PartialBriefing { get { return Active.Any(e => e.Definition.Kind == "addon_partial"); } }
        /// <summary>
        /// The hidden add-on always hides the summary. The late add-on hides it before landing,
        /// because landedAt is -1 then, and for the first 90 seconds after landing.
        /// </summary>
        public bool SummaryHidden { get { return Active.Any(e => e.Definition.Kind == "addon_hidden") ||
            (Active.Any(e => e.Definition.Kind == "addon_late") && (landedAt < 0 || Time.time - landedAt < 90)); } }
        /// <summary>
        /// With the partial add-on only the first non-add-on event is listed, followed by every
        /// add-on. For example, three main events and one add-on give the first main event plus the
        /// add-on.
        /// </summary>
        public IEnumerable<ActiveEvent> VisibleEvents
        {
            get
            {
                if (SummaryHidden) return Enumerable.Empty<ActiveEvent>();
                return Active.Where(e => !e.Definition.IsAddon)
                    .Take(Active.Any(e => e.Definition.Kind == "addon_partial") ? 1 : int.MaxValue)
                    .Concat(Active.Where(e => e.Definition.IsAddon));
            }
        }
        public bool OnlyMode { get { return encounters.OnlyActive; } }

        /// <summary>
        /// Every subsystem gets the same plugin. scenarios, CrossZones and Loot share the one
        /// RoundEncounters instance, so they work against the same encounter state.
        /// </summary>
        public EventDirector(Plugin owner)
        {
            plugin = owner;
            encounters = new RoundEncounters(owner);
            Escapes = new EscapeSystem(owner);
            Economy = new EventEconomy(owner);
            Power = new PowerFailure(owner);
            ShipPower = new ShipFailure(owner);
            Infection = new InfectionEvent(owner);
            scenarios = new EventScenarios(owner, encounters);
            CrossZones = new CrossZoneEnemies(owner, encounters);
            Loot = new LootEvents(owner, encounters);
            Fragile = new FragileCargo(owner);
        }
        /// <summary>
        /// Decides whether an event can run on level l. Kinds are checked in order and the first
        /// match returns, so outdoor_loot, fragile, swap, insurance, cashback and infection never
        /// reach the loadout Need check further down. Any kind not listed is available once that
        /// Need check passes.
        /// </summary>
        public bool Available(EventDef e, SelectableLevel l)
        {
            if (!plugin.EventEnabled(e.Id)) return false;
            // Counts only entries that can really spawn: rarity above zero, an item marked as
            // scrap and a prefab.
            bool scrapExists = l.spawnableScrap.Any(x => x.rarity > 0 && x.spawnableItem != null && x.spawnableItem.isScrap && x.spawnableItem.spawnPrefab != null);
            if (e.Kind == "outdoor_loot" || e.Kind == "fragile") return scrapExists;
            if (e.Kind == "swap")
            {
                // Swap needs the experimental switch, an indoor enemy that may go outside and an
                // outdoor enemy that may go into the facility.
                if (!plugin.ExperimentalSwap.Value || !l.Enemies.Any(x => x.rarity > 0 && x.enemyType != null && !x.enemyType.spawningDisabled && SwapRules.IntoOutside(x.enemyType.enemyName))) return false;
                return l.OutsideEnemies.Any(x => x.rarity > 0 && x.enemyType != null && !x.enemyType.spawningDisabled && SwapRules.IntoFacility(x.enemyType.enemyName));
            }
            if (e.Kind == "trophies" && !scrapExists) return false;
            if (e.Kind == "addon_insurance") return Loadout.Players >= 2;
            if (e.Kind == "addon_cashback")
            {
                Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
                return terminal != null && terminal.buyableItemsList.Any(i => i != null && i.creditsWorth > 0 && terminal.groupCredits >= i.creditsWorth);
            }
            if (e.Kind == "infection") return plugin.ExperimentalInfection.Value && Loadout.Players >= 3 && RoundEncounters.FindEnemy("Masked") != null;
            // While in orbit, a combat event is still allowed when the moon's scrap pool holds
            // shovels or melee-named items, even if the team lacks weapons.
            bool melee = e.Need == "combat" && StartOfRound.Instance.inShipPhase &&
                l.spawnableScrap.Any(x => x.rarity > 0 && x.spawnableItem != null && x.spawnableItem.spawnPrefab != null &&
                    (x.spawnableItem.spawnPrefab.GetComponent<Shovel>() != null || WeaponRules.MeleeName(x.spawnableItem.itemName)));
            if (!Loadout.Supports(e.Need) && !melee) return false;
            // Tier 1 ship failure is always allowed. Higher tiers need at least one teleporter.
            if (e.Kind == "ship_failure") return e.Tier == 1 || Loadout.Teleporters > 0;
            if (e.Kind == "delivery")
            {
                Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
                // Delivery needs a buyable item with a prefab that costs between 1 and 200
                // credits.
                return terminal != null && terminal.buyableItemsList.Any(i => i != null && i.spawnPrefab != null && i.creditsWorth > 0 && i.creditsWorth <= 200);
            }
            if (e.Kind == "cache" || e.Kind == "crossfire")
            {
                // Cache and crossfire both need landmine and turret prefabs, and cache also needs
                // a non-empty scrap list.
                return RoundEncounters.FindTrap("Landmine") != null && RoundEncounters.FindTrap("Turret") != null &&
                    (e.Kind != "cache" || l.spawnableScrap.Count > 0);
            }
            if (e.Kind == "nesting" || e.Kind == "forest" || e.Kind == "early_hunt" ||
                e.Kind == "old_masters" || e.Kind == "last_push")
            {
                bool exists = l.OutsideEnemies.Any(x => x.rarity > 0 && x.enemyType != null &&
                    !x.enemyType.spawningDisabled && string.Equals(x.enemyType.enemyName, e.Target,
                        StringComparison.OrdinalIgnoreCase));
                // Tier 3 last_push also needs ForestGiant among the outdoor enemies. This name
                // check is case-sensitive, unlike the target check above.
                if (e.Kind == "last_push" && e.Tier == 3) exists &= l.OutsideEnemies.Any(x => x.rarity > 0 && x.enemyType != null && x.enemyType.enemyName == "ForestGiant");
                return exists;
            }
            if (e.Kind == "warzone")
                return l.indoorMapHazards != null && l.indoorMapHazards.Length > 0 && RoundEncounters.FindTrap("Landmine") != null && RoundEncounters.FindTrap("Turret") != null;
            if (e.Kind == "bounty" || e.Kind == "trophies")
                return l.Enemies.Concat(l.OutsideEnemies).Any(x => x.rarity > 0 && x.enemyType != null && !x.enemyType.spawningDisabled &&
                    ContractRules.Eligible(x.enemyType.enemyName, x.enemyType.canDie, false));
            if (e.Kind == "escape") return plugin.ExperimentalEscape.Value;
            if (e.Kind == "only") return RoundEncounters.FindEnemy(e.Target) != null;
            if (e.Kind == "outdoor_mines") return RoundEncounters.FindTrap("Landmine") != null;
            if (e.Kind == "outdoor_turrets") return RoundEncounters.FindTrap("Turret") != null;
            if (e.Kind == "mobile_turrets") return plugin.ExperimentalMobile.Value && RoundEncounters.FindTrap("Turret") != null &&
                RoundEncounters.FindEnemy("Spring") != null;
            // Route needs more than one level that spawns enemies and scrap and is not locked for
            // the demo.
            if (e.Kind == "route")
                return StartOfRound.Instance.levels.Count(x => x != null && x.spawnEnemiesAndScrap && !x.lockedForDemo) > 1;
            if (e.Kind == "enemy" || e.Kind == "wave")
                return l.Enemies.Any(x => x.enemyType != null && !x.enemyType.spawningDisabled && x.rarity > 0 &&
                    string.Equals(x.enemyType.enemyName, e.Target, StringComparison.OrdinalIgnoreCase));
            if (e.Kind == "trap_focus")
                return l.indoorMapHazards != null && l.indoorMapHazards.Any(x => x.hazardType != null && x.hazardType.prefabToSpawn != null &&
                    x.hazardType.prefabToSpawn.name.IndexOf(e.Target, StringComparison.OrdinalIgnoreCase) >= 0);
            // These prefix checks come after the exact kinds, so kinds such as inside_rate or
            // traps_more land here and only need a non-zero budget or a hazard list.
            if (e.Kind.StartsWith("inside")) return l.maxEnemyPowerCount > 0 && l.Enemies.Count > 0;
            if (e.Kind.StartsWith("outside")) return l.maxOutsideEnemyPowerCount > 0 && l.OutsideEnemies.Count > 0;
            if (e.Kind.StartsWith("traps")) return l.indoorMapHazards != null && l.indoorMapHazards.Length > 0;
            // small and large need a scrap entry whose two-handed flag matches, that is two-handed
            // for large and one-handed for small.
            return (e.Kind != "small" && e.Kind != "large") || l.spawnableScrap.Any(x => x.spawnableItem != null && x.rarity > 0 && x.spawnableItem.twoHanded == (e.Kind == "large"));
        }
        /// <summary>
        /// Reset runs first so the previous landing's changes are restored before new ones.
        /// Clients, disabled events and levels that do not spawn enemies and scrap return with
        /// level still null, so Tick then does nothing.
        /// </summary>
        public void Begin(RoundManager rm, SelectableLevel newLevel, int seed)
        {
            plugin.EnsureSession();
            Reset("Ожидание высадки");
            if (!Plugin.IsHost || !plugin.EventsEnabled.Value || !newLevel.spawnEnemiesAndScrap) return;
            manager = rm; level = newLevel; round++;
            encounters.Prepare(newLevel.maxEnemyPowerCount, newLevel.enemySpawnChanceThroughoutDay);
            this.seed = seed;
            Days = Math.Max(0, StartOfRound.Instance.gameStats.daysSpent);
            RefreshContext(); Intensity = EventCatalog.Difficulty(Days, plugin.RampDays.Value);
            // A plan queued by Launch is used once instead of building one. ForceNext is cleared
            // so forced ids apply to one landing only.
            List<EventDef> chosen = plugin.Launch.ConsumePlan() ?? BuildPlan(newLevel, seed);
            plugin.ForceNext.Value = "";
            // Cleared after the plan is built, so BuildPlan could still avoid last round's ids.
            // From here the set collects this round's ids.
            previous.Clear();
            foreach (EventDef e in chosen)
            {
                try
                {
                    // If Apply throws, Reset restores every field changed so far, including those
                    // changed by earlier events in this loop, and the landing runs with no events.
                    Apply(e);
                    // Bounty and sale get fixed status texts. Events with runtime behaviour wait
                    // for landing, and all the rest are complete once Apply has run.
                    Active.Add(new ActiveEvent { Definition = e, Status =
                        e.Kind == "bounty" ? "Ожидание цели" :
                        e.Kind == "sale" ? "Кэшбэк 50%" :
                        Runtime(e) ? "Ожидание посадки" : "Параметры применены" });
                    previous.Add(e.Id); plugin.LogInfo("APPLY round=" + round + " event=" + e.Id + " day=" + Days + " intensity=" + Intensity.ToString("F2") + " moon=" + newLevel.PlanetName);
                }
                catch (Exception err) { plugin.LogWarning("APPLY_FAILED " + e.Id + " " + err); plugin.Audit.Error(e.Id, "APPLY_FAILED: " + err.Message); Reset("Ошибка применения; эффекты отменены"); return; }
            }
            // When any event is harmful, the scrap value multiplier is raised by Compensation,
            // frozen at this moment. For example, Risk 5 with Intensity 0.5 gives 0.3 + 0.02 =
            // 0.32, so a multiplier of 1.0 becomes 1.32.
            if (chosen.Any(e => e.Harmful))
            {
                appliedCompensation = Compensation;
                changes.Set("scrapValueMultiplier", () => rm.scrapValueMultiplier, v => rm.scrapValueMultiplier = v, rm.scrapValueMultiplier * (1 + Compensation));
            }
            State = "Подготовка высадки"; plugin.Audit.Started(chosen);
            Verify("apply");
        }
        /// <summary>
        /// Turns one event kind into field changes. Each change goes through changes.Set with a
        /// getter and a setter so that Reset, or a probe, can restore it. Kinds missing from the
        /// switch change no fields here and act only through Tick or their subsystem. Current
        /// values are read each time, so stacked events compound: for example, single and value
        /// both multiply scrapValueMultiplier.
        /// </summary>
        void Apply(EventDef e)
        {
            SelectableLevel l = level;
            var m = manager;
            float x = (float)Intensity;
            switch (e.Kind)
            {
                case "swap": CrossZones.Begin(l, e.Tier, seed); break;
                case "bounty": Economy.Contract = true; break;
                // Adds 5% scrap amount per tier step. Tier 2 gives ×1.15.
                case "nesting": changes.Set("scrapAmountMultiplier", () => m.scrapAmountMultiplier, v => m.scrapAmountMultiplier = v, m.scrapAmountMultiplier * (1 + 0.05f * (e.Tier + 1))); break;
                case "sale":
                    Economy.Sale = true;
                    // Sale also multiplies the whole indoor spawn chance curve by 1.5.
                    changes.Set("enemySpawnChanceThroughoutDay", () => l.enemySpawnChanceThroughoutDay, v => l.enemySpawnChanceThroughoutDay = v,
                        Scale(l.enemySpawnChanceThroughoutDay, 1.5f)); break;
                case "escape": Escapes.Active = true; break;
                case "wave":
                {
                    EnemyType w = RoundEncounters.FindEnemy(e.Target);
                    // Raises the target's cap to at least 8 + floor(8x), so x = 0.5 gives 12. The
                    // enemy name is part of the key, so caps for different targets are recorded
                    // apart.
                    changes.Set("enemy.MaxCount." + w.enemyName, () => w.MaxCount, v => w.MaxCount = v,
                        Math.Max(w.MaxCount, 8 + (int)(8 * x)));
                    break;
                }
                case "only": encounters.SetOnly(RoundEncounters.FindEnemy(e.Target), changes, x, e.Tier); break;
                case "short_day": case "long_day":
                {
                    TimeOfDay time = TimeOfDay.Instance;
                    // short_day speeds the clock by 1.5 and long_day slows it to 0.75. Tick pushes
                    // the host clock to clients while either is active.
                    changes.Set("timeSpeed", () => time.globalTimeSpeedMultiplier, v => time.globalTimeSpeedMultiplier = v,
                        time.globalTimeSpeedMultiplier * (e.Kind == "short_day" ? 1.5f : 0.75f));
                    break;
                }
                case "single":
                {
                    SpawnableItemWithRarity[] items = l.spawnableScrap.Where(s => s.spawnableItem != null && s.rarity > 0).ToArray();
                    // An empty pool throws, which makes Begin cancel every event of the round.
                    if (items.Length == 0) throw new InvalidOperationException("No scrap candidates");
                    // seed ^ 7919 makes the pick repeatable for the same round seed. The pool
                    // becomes a one-item list with rarity 100, and scrap value rises by 25%.
                    SpawnableItemWithRarity selected = items[new Random(seed ^ 7919).Next(items.Length)];
                    changes.Set("spawnableScrap", () => l.spawnableScrap, v => l.spawnableScrap = v,
                        new List<SpawnableItemWithRarity> { new SpawnableItemWithRarity(selected.spawnableItem, 100) });
                    changes.Set("scrapValueMultiplier", () => m.scrapValueMultiplier, v => m.scrapValueMultiplier = v, m.scrapValueMultiplier * 1.25f);
                    break;
                }
                case "trap_focus":
                {
                    // Builds new hazard entries instead of editing the level's own. Only curves
                    // whose prefab name contains the target are scaled by 3 + 2x.
                    IndoorMapHazard[] hazards = l.indoorMapHazards.Select(h => new IndoorMapHazard
                    { hazardType = h.hazardType, numberToSpawn = h.hazardType.prefabToSpawn.name.IndexOf(e.Target, StringComparison.OrdinalIgnoreCase) >= 0 ? Scale(h.numberToSpawn, 3f + 2f * x) : h.numberToSpawn }).ToArray();
                    changes.Set("indoorMapHazards", () => l.indoorMapHazards, v => l.indoorMapHazards = v, hazards);
                    break;
                }
                case "value":
                    changes.Set("scrapValueMultiplier", () => m.scrapValueMultiplier, v => m.scrapValueMultiplier = v, m.scrapValueMultiplier * (1.15f + 0.1f * x)); break;
                case "amount":
                    changes.Set("scrapAmountMultiplier", () => m.scrapAmountMultiplier, v => m.scrapAmountMultiplier = v, m.scrapAmountMultiplier * (1.15f + 0.1f * x)); break;
                case "small": case "large":
                {
                    // Copies every entry before changing rarity, so the original list stays intact
                    // for restore. Matching entries are tripled up to a cap of 10000: a rarity of
                    // 40 becomes 120.
                    List<SpawnableItemWithRarity> scrap = l.spawnableScrap.Select(s => new SpawnableItemWithRarity(s.spawnableItem, s.rarity)).ToList();
                    foreach (var s in scrap) if (s.spawnableItem != null && s.spawnableItem.twoHanded == (e.Kind == "large")) s.rarity = Math.Min(10000, s.rarity * 3);
                    changes.Set("spawnableScrap", () => l.spawnableScrap, v => l.spawnableScrap = v, scrap);
                    changes.Set("scrapValueMultiplier", () => m.scrapValueMultiplier, v => m.scrapValueMultiplier = v, m.scrapValueMultiplier * (e.Kind == "large" ? 1.2f : 1.1f));
                    break;
                }
                // Cuts the budget to 80%, floored, with at least 1 left: a budget of 7 becomes 5.
                case "inside_less": changes.Set("maxEnemyPowerCount", () => l.maxEnemyPowerCount, v => l.maxEnemyPowerCount = v, Math.Max(1, (int)Math.Floor(l.maxEnemyPowerCount * 0.8))); break;
                case "outside_less": changes.Set("maxOutsideEnemyPowerCount", () => l.maxOutsideEnemyPowerCount, v => l.maxOutsideEnemyPowerCount = v, Math.Max(1, (int)Math.Floor(l.maxOutsideEnemyPowerCount * 0.8))); break;
                // Adds 1 + floor(2x) to the budget: x = 0.7 adds 2.
                case "inside_more": changes.Set("maxEnemyPowerCount", () => l.maxEnemyPowerCount, v => l.maxEnemyPowerCount = v, l.maxEnemyPowerCount + 1 + (int)(2 * x)); break;
                case "outside_more": changes.Set("maxOutsideEnemyPowerCount", () => l.maxOutsideEnemyPowerCount, v => l.maxOutsideEnemyPowerCount = v, l.maxOutsideEnemyPowerCount + 1 + (int)(2 * x)); break;
                // The spawn chance curve is scaled by 1.15 + 0.2x, for example ×1.25 at x = 0.5.
                case "inside_rate": changes.Set("enemySpawnChanceThroughoutDay", () => l.enemySpawnChanceThroughoutDay, v => l.enemySpawnChanceThroughoutDay = v,
                    Scale(l.enemySpawnChanceThroughoutDay, 1.15f + 0.2f * x)); break;
                case "outside_rate": changes.Set("outsideEnemySpawnChanceThroughDay", () => l.outsideEnemySpawnChanceThroughDay, v => l.outsideEnemySpawnChanceThroughDay = v,
                    Scale(l.outsideEnemySpawnChanceThroughDay, 1.15f + 0.2f * x)); break;
                // Every hazard curve is scaled: warzone by 3 + 2x, traps_less by 0.6, traps_more
                // by 1.2 + 0.2x. Warzone also places outdoor props later in TickRuntime.
                case "warzone": case "traps_less": case "traps_more":
                {
                    IndoorMapHazard[] hazards = l.indoorMapHazards.Select(h => new IndoorMapHazard
                    {
                        hazardType = h.hazardType,
                        numberToSpawn = Scale(h.numberToSpawn, e.Kind == "warzone" ? 3f + 2f * x : e.Kind == "traps_less" ? 0.6f : 1.2f + 0.2f * x)
                    }).ToArray();
                    changes.Set("indoorMapHazards", () => l.indoorMapHazards, v => l.indoorMapHazards = v, hazards);
                    break;
                }
                case "enemy":
                {
                    // Copies the enemy list, then multiplies the target's rarity by 2 + x up to
                    // 10000: 30 at x = 0.5 becomes 75.
                    List<SpawnableEnemyWithRarity> enemies = l.Enemies.Select(s => new SpawnableEnemyWithRarity(s.enemyType, s.rarity)).ToList();
                    foreach (var target in enemies)
                        if (string.Equals(target.enemyType.enemyName, e.Target, StringComparison.OrdinalIgnoreCase))
                            target.rarity = Math.Min(10000, (int)(target.rarity * (2f + x)));
                    changes.Set("Enemies", () => l.Enemies, v => l.Enemies = v, enemies); break;
                }
            }
        }

        /// <summary>
        /// Multiplies each key's value and both tangents by the same factor, so the curve keeps its
        /// shape and is scaled vertically. The edited keys go into a new curve with the source's
        /// wrap modes.
        /// </summary>
        static AnimationCurve Scale(AnimationCurve source, float factor)
        {
            Keyframe[] keys = source.keys;
            for (int i = 0; i < keys.Length; i++)
            {
                keys[i].value *= factor;
                keys[i].inTangent *= factor;
                keys[i].outTangent *= factor;
            }
            return new AnimationCurve(keys) { preWrapMode = source.preWrapMode, postWrapMode = source.postWrapMode };
        }
        /// <summary>
        /// Before Begin freezes it, the value is an estimate of 0.06 per risk point plus 0.04 ×
        /// Intensity, capped at 0.6. Risk 12 would give 0.72, which is capped to 0.6.
        /// </summary>
        public float Compensation { get { return appliedCompensation >= 0 ? appliedCompensation
            : Math.Min(0.6f, 0.06f * Risk + 0.04f * (float)Intensity); } }
        /// <summary>
        /// Lists the kinds that need per-frame work after landing. It sets their initial status and
        /// selects the events Tick passes to TickRuntime.
        /// </summary>
        static bool Runtime(EventDef e)
        {
            return e.Kind == "swap" || e.Kind == "outdoor_loot" || e.Kind == "trophies" || EventScenarios.Handles(e.Kind) ||
                e.Kind == "warzone" || e.Kind == "security_close" ||
                e.Kind == "only" || e.Kind == "mobile_turrets" || e.Kind == "outdoor_mines" ||
                e.Kind == "outdoor_turrets" || e.Kind == "tools" || e.Kind == "meteors" || e.Kind == "wave" ||
                e.Kind == "unlock" || e.Kind == "security" || e.Kind == "dark" || e.Kind == "outage" || e.Kind == "unstable";
        }
        /// <summary>
        /// Per-frame driver on the host. The ending checks come first, then the subsystems, then
        /// the delayed announcement, and last the runtime events.
        /// </summary>
        public void Tick()
        {
            // A client that still holds a round resets, so any recorded changes are restored.
            if (!Plugin.IsHost) { if (level != null) Reset("Работает только у хоста"); return; }
            if (level == null || manager == null || Active.Count == 0) return;
            StartOfRound s = StartOfRound.Instance;
            if (s == null) return;
            if (!plugin.EventsEnabled.Value) { Reset("События отключены"); return; }
            // Once LandingLifecycle.Ended reports the landing over, using whether the ship had
            // landed, everything is restored.
            if (LandingLifecycle.Ended(wasLanded, s.inShipPhase, s.shipHasLanded)) { Reset("Высадка завершена"); return; }
            if (!s.shipHasLanded) return;
            wasLanded = true;
            if (landedAt < 0) landedAt = Time.time;
            State = "События активны";
            Power.Tick();
            ShipPower.Tick();
            // Rechecks the targets 2 seconds after landing, when the real map is in place.
            if (!contextChecked && Time.time - landedAt >= 2) { contextChecked = true; RecheckContext(); }
            Economy.Tick(manager, Time.time - landedAt);
            // Fragile and loot failures are logged against their own events, and the rest of the
            // tick still runs.
            try { Fragile.Tick(); }
            catch (Exception err) { foreach (ActiveEvent e in Active.Where(e => e.Definition.Kind == "fragile")) plugin.Audit.Error(e.Definition.Id, err.Message); plugin.LogWarning("FRAGILE_FAILED " + err); }
            try { Loot.Tick(); }
            catch (Exception err) { foreach (ActiveEvent e in Active.Where(e => e.Definition.Kind == "trophies")) plugin.Audit.Error(e.Definition.Id, err.Message); plugin.LogWarning("TROPHY_FAILED " + err); }
            Escapes.Tick(manager, Time.time - landedAt, (float)Intensity);
            if (Active.Any(e => e.Definition.Kind == "infection")) Infection.Tick(Time.time - landedAt);
            // The speed multiplier is changed only on the host, so the current global time and
            // deadline are sent to clients once a second.
            if (Active.Any(e => e.Definition.Kind == "short_day" || e.Definition.Kind == "long_day") && Time.time >= nextTimeSync)
            {
                nextTimeSync = Time.time + 1; var time = TimeOfDay.Instance;
                time.SyncTimeClientRpc(time.globalTime, (int)time.timeUntilDeadline);
                foreach (var e in Active.Where(e => e.Definition.Kind == "short_day" || e.Definition.Kind == "long_day"))
                    plugin.Audit.Signal(e.Definition.Id, "host_speed=" + TimeOfDay.Instance.globalTimeSpeedMultiplier, true);
            }
            // Announces 4 seconds after landing, or 90 with the late add-on. A hidden summary is
            // marked as announced without publishing. If PublishEvents returns false, it is tried
            // again on the next frame.
            if (!announced && Time.time - landedAt >= (Active.Any(e => e.Definition.Kind == "addon_late") ? 90 : 4))
            {
                if (SummaryHidden) announced = true;
                else if (plugin.PublishEvents(round.ToString(), VisibleEvents.Where(x => !x.Definition.IsAddon).Select(x => x.Definition)))
                {
                    announced = true;
                    Verify("landed");
                }
            }
            // Iterates a snapshot, so Active may change while the events are ticked.
            foreach (ActiveEvent active in Active.Where(e => Runtime(e.Definition)).ToArray())
            {
                try
                {
                    TickRuntime(active, Time.time - landedAt);
                    // A skipped status is reported to the audit on every tick while it lasts.
                    if (active.Status.StartsWith("Пропущено")) plugin.Audit.Signal(active.Definition.Id, active.Status, false);
                }
                catch (Exception err)
                {
                    // An exception finishes only the event that threw. The others keep running.
                    active.Finished = true; active.Status = "Ошибка эффекта (см. журнал)";
                    plugin.Audit.Error(active.Definition.Id, err.Message);
                    plugin.LogWarning("RUNTIME_FAILED " + active.Definition.Id + " " + err);
                }
            }
        }
        /// <summary>
        /// Dispatches by kind, with elapsed in seconds since landing. swap, outdoor_loot, trophies,
        /// only and mobile_turrets run even after Finished. Other kinds stop once finished, and
        /// scenarios get the first chance at them with a seed of their own for each event.
        /// </summary>
        void TickRuntime(ActiveEvent active, float elapsed)
        {
            string kind = active.Definition.Kind;
            if (kind == "swap")
            {
                CrossZones.Tick(elapsed);
                active.Status = plugin.T("Эксперимент: обмен зон", "Experimental: swapped zones");
                return;
            }
            if (kind == "outdoor_loot") { Loot.Outdoor(active, manager, elapsed, seed); return; }
            if (kind == "trophies")
            {
                if (active.Status == "Ожидание посадки") active.Status = plugin.T("Ожидание охоты", "Waiting for a kill");
                return;
            }
            if (kind == "only") { encounters.TickOnly(manager, elapsed, (float)Intensity); active.Status = "Активно"; return; }
            if (kind == "mobile_turrets") { encounters.TickArmed(manager, elapsed); active.Status = "Эксперимент: активен"; return; }
            if (active.Finished) return;
            // Combining the round seed with StableHash of the id gives each event a distinct seed
            // that stays the same for that round seed.
            if (scenarios.Tick(active, manager, elapsed, seed ^ StableHash(active.Definition.Id))) return;
            if (kind == "warzone")
            {
                // Spawns once, 12 seconds in: 12 + floor(12I) mines and 2 + floor(2I) turrets, so
                // I = 0.5 gives 18 mines and 3 turrets. seed + 811 places the turrets apart from
                // the mines.
                if (elapsed < 12) return;
                active.Finished = true;
                int mines = encounters.SpawnOutdoor(manager, RoundEncounters.FindTrap("Landmine"), 12 + (int)(12 * Intensity), seed);
                int turrets = encounters.SpawnOutdoor(manager, RoundEncounters.FindTrap("Turret"), 2 + (int)(2 * Intensity), seed + 811);
                active.Status = "Мины " + mines + " · турели " + turrets;
                plugin.Audit.Signal(active.Definition.Id, "mines=" + mines + "; turrets=" + turrets, mines > 0 && turrets > 0);
                return;
            }
            if (kind == "security_close")
            {
                // Closes every spawned big door at 20 seconds and then every 60 seconds after (80,
                // 140 and so on). It ends only when a cycle finds no doors.
                if (elapsed < 20 + active.Spawned * 60) return;
                int closed = 0;
                foreach (TerminalAccessibleObject door in UnityEngine.Object.FindObjectsOfType<TerminalAccessibleObject>().Where(d => d.isBigDoor && d.IsSpawned))
                {
                    door.SetDoorOpenServerRpc(false);
                    closed++;
                }
                // The expectation reads the private isDoorOpen field by reflection to confirm that
                // every door is closed.
                if (closed > 0) plugin.Audit.Expect(active.Definition.Id, () =>
                    UnityEngine.Object.FindObjectsOfType<TerminalAccessibleObject>().Where(d => d.isBigDoor && d.IsSpawned)
                                        .All(d => !(bool)AccessTools.Field(typeof(TerminalAccessibleObject), "isDoorOpen").GetValue(d)));
                active.Spawned++;
                active.Status = "Закрытий: " + active.Spawned;
                if (closed == 0) { active.Finished = true; active.Status = "Пропущено: нет больших дверей"; }
                plugin.LogInfo("SECURITY_CLOSE doors=" + closed + " cycle=" + active.Spawned);
                return;
            }
            if (kind == "outdoor_mines" || kind == "outdoor_turrets" || kind == "tools")
            {
                if (elapsed < 12) return;
                int tier = active.Definition.Tier;
                // Tools and tier 1 spawn once, tier 2 twice and tier 3 three times. The first
                // spawn is at 12 seconds. The next is at 180 for tier 2, and at 150 and then 270
                // for tier 3.
                int cycles = kind == "tools" || tier == 1 ? 1 : (tier == 2 ? 2 : 3);
                if (active.Spawned >= cycles) { active.Finished = true; return; }
                if (active.Spawned > 0)
                {
                    float next = tier == 2 ? 180 : 150 + (active.Spawned - 1) * 120;
                    if (elapsed < next) return;
                }
                // Tools spawn 4 + floor(4I). Mines spawn 10 + floor(4I) at tier 1, or 16 first and
                // then 10 for tier 2 or 12 for tier 3. Turrets spawn 2 + floor(I) at tier 1, or 4
                // first and then 2 or 3. Tier 3 mines therefore come as 16, 12 and 12.
                int amount = kind == "tools" ? 4 + (int)(4 * Intensity) :
                    (kind == "outdoor_mines" ? (tier == 1 ? 10 + (int)(4 * Intensity) : active.Spawned == 0 ? 16 : tier == 2 ? 10 : 12) :
                     tier == 1 ? 2 + (int)Intensity : active.Spawned == 0 ? 4 : tier == 2 ? 2 : 3);
                int spawned = kind == "tools" ? encounters.SpawnTools(manager, amount, seed) :
                    encounters.SpawnOutdoor(manager, RoundEncounters.FindTrap(kind == "outdoor_mines" ? "Landmine" : "Turret"), amount, seed);
                active.Spawned++;
                active.Status = "Выполнено: " + spawned;
                plugin.Audit.Signal(active.Definition.Id, "network_props=" + spawned, spawned > 0);
                plugin.LogInfo("PROP_SPAWN event=" + active.Definition.Id + " requested=" + amount + " spawned=" + spawned);
                return;
            }
            if (kind == "meteors")
            {
                // Starts a meteor shower once, 90 seconds in. The event finishes even when the
                // moon has no meteor weather.
                if (elapsed < 90) return;
                active.Finished = true;
                MeteorShowers weather = TimeOfDay.Instance.MeteorWeather;
                if (weather == null) { active.Status = "Пропущено: нет метеоров"; return; }
                weather.gameObject.SetActive(true);
                weather.SetStartMeteorShower();
                active.Status = "Выполнено";
                plugin.Audit.Expect(active.Definition.Id, () => weather != null && weather.meteorsEnabled);
                plugin.LogInfo("METEORS started");
                return;
            }
            if (kind == "wave")
            {
                TickWave(active, elapsed);
                return;
            }
            // Door and power kinds never set Finished when they succeed or are skipped, so these
            // status prefixes for error, skipped, done and complete are what stop them from
            // repeating.
            if (active.Status.StartsWith("Ошибка") || active.Status.StartsWith("Пропущено") || active.Status.StartsWith("Выполнено") || active.Status.StartsWith("Завершено")) return;
            if (kind == "unlock" || kind == "security")
            {
                // Runs once, 5 seconds in: unlock unlocks every spawned locked door and security
                // opens every spawned big door.
                if (elapsed < 5) return;
                int count = 0;
                if (kind == "unlock")
                    foreach (var door in UnityEngine.Object.FindObjectsOfType<DoorLock>())
                        if (door.isLocked && door.IsSpawned) { door.UnlockDoorSyncWithServer(); count++; }
                if (kind == "security")
                    foreach (var door in UnityEngine.Object.FindObjectsOfType<TerminalAccessibleObject>())
                        if (door.isBigDoor && door.IsSpawned) { door.SetDoorOpenServerRpc(true); count++; }
                active.Status = count > 0 ? "Выполнено: дверей " + count : "Пропущено: подходящих дверей нет";
                if (count > 0) plugin.Audit.Expect(active.Definition.Id, () => kind == "unlock" ?
                    UnityEngine.Object.FindObjectsOfType<DoorLock>().All(d => !d.isLocked) :
                    UnityEngine.Object.FindObjectsOfType<TerminalAccessibleObject>().Where(d => d.isBigDoor && d.IsSpawned)
                                        .All(d => (bool)AccessTools.Field(typeof(TerminalAccessibleObject), "isDoorOpen").GetValue(d)));
                plugin.LogInfo("RUNTIME " + active.Definition.Id + " doors=" + count);
                return;
            }
            // While this event's own cut is in progress, it only reports the seconds left.
            if (Power.Locked && Power.EventId == active.Definition.Id) { active.Status = "Сбой питания: ещё " + Power.Remaining + " с"; return; }
            // unstable makes four cuts and dark and outage one each. The due times are dark at 45
            // s, outage at 120 s and unstable at 75, 135, 195 and 255 s. The cuts last 60, 120 and
            // 30 seconds.
            int totalOutages = kind == "unstable" ? 4 : 1;
            if (outages >= totalOutages) { active.Finished = true; active.Status = "Завершено: щиток доступен"; return; }
            float interval = kind == "dark" ? 45 : kind == "unstable" ? 75 + outages * 60 : 120;
            active.Status = "Отключений: " + outages + "/" + totalOutages + "; след. " + Math.Max(0, (int)(interval - elapsed)) + " с";
            // Warns in the 8 seconds before the due time, once per outage index.
            if (elapsed >= interval - 8 && elapsed < interval && warnedOutage != outages)
            {
                warnedOutage = outages;
                plugin.PublishNotice(plugin.T("[Ивент " + (outages + 1) + "] Свет отключится через 8 с",
                    "[Event " + (outages + 1) + "] Lights out in 8 seconds"));
            }
            if (elapsed < interval || outages >= totalOutages) return;
            BreakerBox breaker = UnityEngine.Object.FindObjectOfType<BreakerBox>();
            // No breaker or no powered lights gives a skipped status, which ends the event through
            // the prefix check. The late-day skip at 0.8 works the same way.
            if (breaker == null || manager.allPoweredLightsAnimators.Count == 0) { active.Status = "Пропущено: нет щитка/освещения"; return; }
            if (TimeOfDay.Instance != null && TimeOfDay.Instance.normalizedTimeOfDay > 0.8f) { active.Status = "Пропущено: слишком поздно"; return; }
            Power.Begin(active.Definition.Id, kind == "outage" ? 120 : kind == "unstable" ? 30 : 60, manager, breaker);
            outages++;
            active.Status = "Сбой питания: ещё " + Power.Remaining + " с";
            plugin.Audit.Expect(active.Definition.Id, () => breaker != null && !breaker.isPowerOn && Power.Locked);
        }
        public void Verify(string stage)
        {
            if (level == null || manager == null) { Verification = "Нет активной высадки"; return; }
            bool ok = changes.Valid();
            Verification = ok ? "Параметры: OK; клиентская проверка нужна" : "Параметры изменены другим модом/игрой";
            plugin.LogInfo("VERIFY stage=" + stage + " fields=" + (ok ? "OK" : "CHANGED") + " events=" + string.Join(",", Active.Select(x => x.Definition.Id)) +
                " scrapValue=" + manager.scrapValueMultiplier.ToString("F3") + " scrapAmount=" + manager.scrapAmountMultiplier.ToString("F3") +
                " insideBudget=" + level.maxEnemyPowerCount + " outsideBudget=" + level.maxOutsideEnemyPowerCount);
        }
        /// <summary>
        /// Tier 1 spawns up to 2 + floor(I) enemies, starting at 60 s, 25 s apart. Tier 2 spawns up
        /// to 4 + floor(2I), starting at 45 s, 18 s apart. Tier 3 spawns up to 6 + floor(2I),
        /// starting at 150 s, 12 s apart. For example, tier 2 at I = 0.5 spawns 5 enemies at 45,
        /// 63, 81, 99 and 117 seconds.
        /// </summary>
        void TickWave(ActiveEvent active, float elapsed)
        {
            if (active.Finished) return;
            int max = active.Definition.Tier == 2 ? 4 + (int)(Intensity * 2) : (active.Definition.Tier == 1 ? 2 + (int)Intensity : 6 + (int)(Intensity * 2));
            float firstDelay = active.Definition.Tier == 2 ? 45 : (active.Definition.Tier == 1 ? 60 : 150);
            float delay = firstDelay + active.Spawned * (active.Definition.Tier == 2 ? 18 : (active.Definition.Tier == 1 ? 25 : 12));
            active.Status = "Десант: " + active.Spawned + "/" + max + "; ожидание " + Math.Max(0, (int)(delay - elapsed)) + " с";
            // Warns 8 seconds before each spawn. Warned is cleared after every spawn so the next
            // one is warned as well.
            if (elapsed >= delay - 8 && !active.Warned)
            {
                active.Warned = true;
                plugin.PublishNotice(plugin.T("[Ивент] " + active.Definition.Name + ": скоро десант",
                    "[Event] " + Localization.Name(active.Definition, ModLanguage.English) + ": swarm soon"));
            }
            if (elapsed < delay) return;
            if (TimeOfDay.Instance != null && TimeOfDay.Instance.normalizedTimeOfDay > 0.75f) { active.Finished = true; active.Status = "Пропущено: позднее время"; return; }
            bool playersInside = StartOfRound.Instance.allPlayerScripts.Where(p => p != null && p.isPlayerControlled && !p.isPlayerDead).Any(p => p.isInsideFactory);
            // Waits for a living player inside the facility and gives up 45 seconds after the due
            // time. A missing vent gives up after 60 seconds.
            if (!playersInside) { if (elapsed > delay + 45) { active.Finished = true; active.Status = "Пропущено: внутри нет игроков"; } return; }
            EnemyVent vent = encounters.SafeVent(manager, 18);
            if (vent == null) { if (elapsed > delay + 60) { active.Finished = true; active.Status = "Пропущено: нет безопасной вентиляции"; } return; }
            // The index into level.Enemies is what SpawnEnemyGameObject takes.
            int enemyIndex = level.Enemies.FindIndex(e => string.Equals(e.enemyType.enemyName, active.Definition.Target, StringComparison.OrdinalIgnoreCase));
            if (enemyIndex < 0) { active.Finished = true; active.Status = "Пропущено: враг недоступен"; return; }
            EnemyType type = level.Enemies[enemyIndex].enemyType;
            // Respects the cap, which Apply raised for wave events.
            if (type.spawningDisabled || type.numberSpawned >= type.MaxCount) { active.Finished = true; active.Status = "Пропущено: лимит этого врага"; return; }
            var spawned = manager.SpawnEnemyGameObject(vent.floorNode.position, vent.floorNode.eulerAngles.y, enemyIndex);
            if (!spawned.TryGet(out var netObj)) { active.Finished = true; active.Status = "Ошибка: спавн не подтверждён"; return; }
            // Counts the enemy and records the vent in the shared encounter state, then opens the
            // vent on clients.
            RoundEncounters.CountEnemy(manager, type);
            encounters.RecordVent(vent);
            vent.OpenVentClientRpc();
            active.Spawned++; active.Warned = false;
            plugin.Audit.Signal(active.Definition.Id, "wave_spawns=" + active.Spawned, true);
            plugin.LogInfo("OBSERVED_WAVE event=" + active.Definition.Id + " spawned=" + active.Spawned + " object=" + netObj.NetworkObjectId);
            if (active.Spawned >= max) { active.Finished = true; active.Status = "Выполнено: спавнов " + active.Spawned; }
        }
        /// <summary>
        /// Reports that level generation ran, during an active round only. It sets the matching
        /// flag, verifies the fields and sends an informational signal for every active event.
        /// </summary>
        public void Generated(string kind)
        {
            if (level != null)
            {
                if (kind == "scrap") ScrapGenerationSeen = true; else HazardGenerationSeen = true;
                plugin.LogInfo("GENERATED " + kind + " totalScrapValue=" + manager.totalScrapValueInLevel);
                Verify("generated_" + kind);
                foreach (var e in Active) plugin.Audit.Signal(e.Definition.Id, "generation_called=" + kind, false);
            }
        }
        public void EnemySpawned(string name)
        {
            if (level == null) return;
            ObservedEnemySpawns++;
            plugin.LogInfo("OBSERVED enemy=" + name + " count=" + ObservedEnemySpawns);
        }
        bool wasLanded;
        /// <summary>
        /// Resets every subsystem and counter. Fields are restored only when a round was applied,
        /// that is when level is set. previous and round survive, so the next plan still avoids
        /// repeats.
        /// </summary>
        public void Reset(string state)
        {
            plugin.Weights?.Reset();
            plugin.Audit?.EndRound();
            plugin.Audit?.CancelPendingObservations();
            Economy.Reset(); Fragile.Reset(); Loot.Reset(); CrossZones.Reset(); Power.Reset(); ShipPower.Reset(); Ledger.Reset();
            scenarios.Reset(); Infection.Reset(); contextChecked = false; appliedCompensation = -1; Escapes.Reset(); encounters.Reset();
            if (level != null) { changes.Restore(); plugin.LogInfo("RESET restored round=" + round + " reason=" + state); }
            changes = new Changes(); Active.Clear(); level = null; manager = null;
            landedAt = -1; announced = false; wasLanded = false; outages = 0; warnedOutage = -1; State = state;
            Verification = "Нет активной высадки"; plugin.CancelPending(); ObservedEnemySpawns = 0;
            ScrapGenerationSeen = false; HazardGenerationSeen = false;
        }
        /// <summary>
        /// Also forgets the used ids and restarts round numbering for a new session.
        /// </summary>
        public void Disconnect()
        {
            Reset("Ожидание лобби хоста");
            previous.Clear(); round = 0;
        }
        /// <summary>
        /// With required set, the catalog selection is returned as is, with no forcing and no
        /// add-ons. Otherwise the forced ids come from ForceNext or from the audit's pick for this
        /// moon. With none, add-ons are attached to the automatic plan by chance.
        /// </summary>
        internal List<EventDef> BuildPlan(SelectableLevel target, int planSeed, EventDef required = null)
        {
            RefreshContext();
            int day = Math.Max(0, StartOfRound.Instance.gameStats.daysSpent);
            List<EventDef> auto = EventCatalog.Select(planSeed, day, plugin.RampDays.Value, e => Available(e, target), previous, required);
            if (required != null) return auto;
            string forced = plugin.ForceNext.Value;
            if (string.IsNullOrWhiteSpace(forced)) forced = plugin.Audit.ForMoon(target)?.Id ?? "";
            if (string.IsNullOrWhiteSpace(forced)) return EventAddons.Attach(auto, planSeed, day, e => Available(e, target), previous, plugin.AddonChance.Value);
            List<EventDef> forcedEvents = new();
            foreach (string id in forced.Split(','))
            {
                EventDef e = EventCatalog.All.FirstOrDefault(x => x.Id == id.Trim());
                // A forced id is kept only if it exists, is available, is not a duplicate and is
                // compatible with the ids kept before it. Otherwise it is logged and skipped.
                if (e != null && Available(e, target) && forcedEvents.All(x => x.Id != e.Id && EventCatalog.CompatiblePair(x, e))) forcedEvents.Add(e);
                else plugin.LogWarning("TEST_SKIPPED " + id);
            }
            // If every forced id was skipped, the automatic plan is returned without add-ons.
            if (forcedEvents.Count == 0) return auto;
            // When only add-ons are forced, base events compatible with all of them are selected
            // and the add-ons are appended.
            if (forcedEvents.All(e => e.IsAddon))
            {
                List<EventDef> baseEvents = EventCatalog.Select(planSeed, day, plugin.RampDays.Value,
                    e => Available(e, target) && forcedEvents.All(a => EventCatalog.CompatiblePair(a, e)), previous);
                baseEvents.AddRange(forcedEvents);
                return baseEvents;
            }
            // When every forced event is harmful, the first available compatible non-harmful event
            // in the catalog is added to offset them.
            if (forcedEvents.All(e => e.Harmful))
            {
                EventDef opportunity = EventCatalog.All.FirstOrDefault(e => !e.Harmful && Available(e, target) &&
                    forcedEvents.All(x => EventCatalog.CompatiblePair(x, e)));
                if (opportunity != null) forcedEvents.Add(opportunity);
            }
            return forcedEvents;
        }
        /// <summary>
        /// Hashes the characters with 17 and 31, letting overflow wrap, so the same id always gives
        /// the same value.
        /// </summary>
        static int StableHash(string value)
        {
            unchecked { int h = 17; foreach (char c in value) h = h * 31 + c; return h; }
        }
        /// <summary>
        /// Once the map exists, each event whose targets are missing is replaced or removed. A
        /// later check on the same event overrides an earlier one.
        /// </summary>
        void RecheckContext()
        {
            RefreshContext();
            foreach (ActiveEvent active in Active.ToArray())
            {
                EventDef e = active.Definition;
                bool valid = true;
                if (e.Kind == "bounty" || e.Kind == "trophies") valid = Loadout.Supports("combat");
                if (e.Kind == "unlock" || e.Kind == "addon_unlock") valid = UnityEngine.Object.FindObjectsOfType<DoorLock>().Any(d => d.IsSpawned && d.isLocked);
                if (e.Kind == "security" || e.Kind == "security_close") valid = UnityEngine.Object.FindObjectsOfType<TerminalAccessibleObject>().Any(d => d.IsSpawned && d.isBigDoor);
                if (e.Kind == "dark" || e.Kind == "outage" || e.Kind == "unstable" || e.Kind == "addon_flicker")
                    valid = UnityEngine.Object.FindObjectOfType<BreakerBox>() != null && manager.allPoweredLightsAnimators.Count > 0;
                if (e.Kind == "old_masters") valid = manager.enemyNestSpawnObjects.Any(n => n != null && n.enemyType.enemyName == "RadMech");
                // old_masters with fewer RadMech nests than its tier is switched to the same
                // family's event whose tier equals the nest count. Tier 3 with 2 nests becomes the
                // tier 2 event; if no such event is available, it is replaced.
                if (e.Kind == "old_masters" && valid)
                {
                    int nests = manager.enemyNestSpawnObjects.Count(n => n != null && n.enemyType.enemyName == "RadMech");
                    if (nests < e.Tier)
                    {
                        EventDef lower = EventCatalog.All.FirstOrDefault(x => x.Family == e.Family && x.Tier == nests && Available(x, level));
                        if (lower != null) { active.Definition = lower; plugin.LogInfo("CONTEXT_DOWNGRADED from=" + e.Id + " to=" + lower.Id + " nests=" + nests); }
                        else valid = false;
                    }
                }
                if (!valid) ReplaceRuntime(active, "missing actual targets");
            }
        }
        /// <summary>
        /// The replacement may be harmful only while the day is at or before 0.55 and the old event
        /// was harmful. Candidates must be unlocked by the day count, share the add-on flag, carry
        /// no more risk, come from another family and fit the other active events. They are limited
        /// to scenario kinds other than old_masters and nesting, plain add-ons other than route,
        /// flicker and unlock, and wave and tools.
        /// </summary>
        internal void ReplaceRuntime(ActiveEvent active, string reason)
        {
            EventDef e = active.Definition;
            bool harmful = TimeOfDay.Instance.normalizedTimeOfDay <= 0.55f && e.Harmful;
            EventDef replacement = EventCatalog.All
                .Where(x => x.MinDay <= Days && x.IsAddon == e.IsAddon && x.Harmful == harmful && x.Risk <= e.Risk &&
                    x.Family != e.Family && (!announced || (x.Kind != "addon_hidden" && x.Kind != "addon_late" && x.Kind != "addon_partial")) &&
                    (EventScenarios.Handles(x.Kind) && x.Kind != "old_masters" && x.Kind != "nesting" || (x.IsAddon && x.Kind != "route" && x.Kind != "addon_flicker" && x.Kind != "addon_unlock") ||
                     x.Kind == "wave" || x.Kind == "tools") &&
                    Available(x, level) && Active.All(a => a == active || EventCatalog.CompatiblePair(a.Definition, x)))
                .OrderBy(x => StableHash(x.Id) ^ seed).FirstOrDefault();
            plugin.Audit.Signal(e.Id, "CONTEXT_REPLACED: " + reason, false);
            // Switches off state the old event turned on before it is swapped out.
            if (e.Kind == "bounty") Economy.Contract = false;
            if (e.Kind == "swap") CrossZones.Reset();
            if (replacement != null)
            {
                // Apply records the replacement's field changes in the same changes, so Reset
                // restores them. The counters are cleared so the new kind starts fresh.
                Apply(replacement);
                active.Definition = replacement;
                active.Status = "Ожидание посадки";
                active.Spawned = 0; active.NextAttempt = 0; active.Finished = false;
                previous.Add(replacement.Id);
                plugin.LogInfo("CONTEXT_REPLACED from=" + e.Id + " to=" + replacement.Id + " reason=" + reason);
                if (announced) plugin.PublishNotice(plugin.T("[Ивент] ", "[Event] ") + Localization.Name(replacement, plugin.Language.Value));
            }
            else
            {
                // With no candidate the event is dropped, which also lowers Risk and the add-on
                // flags.
                Active.Remove(active);
                plugin.LogInfo("CONTEXT_REMOVED no meaningful replacement=" + e.Id);
            }
        }
        /// <summary>
        /// Tests parameter-only kinds while in orbit with no active events. A throwaway director
        /// works on an instantiated copy of the level but shares the real RoundManager and
        /// TimeOfDay, so those fields really change and are restored in finally.
        /// </summary>
        internal bool ProbeParameters(EventDef e, SelectableLevel source, out string detail)
        {
            detail = "NEEDS_GAMEPLAY";
            if (!new[]{"value","amount","small","large","single","inside_less","outside_less","inside_more","outside_more",
                "inside_rate","outside_rate","traps_less","traps_more","enemy","trap_focus","short_day","long_day",
                "warzone","sale"}.Contains(e.Kind)) return false;
            StartOfRound start = StartOfRound.Instance;
            RoundManager rm = RoundManager.Instance;
            if (start == null || rm == null || !start.inShipPhase || start.beganLoadingNewLevel || Active.Count > 0)
            { detail = "PARAMETER_PROBE_REQUIRES_ORBIT"; return false; }
            SelectableLevel copy = UnityEngine.Object.Instantiate(source);
            // The probe builds its own subsystems, so kinds such as sale switch flags only on the
            // probe's objects.
            EventDirector probe = new EventDirector(plugin) { level = copy, manager = rm, Intensity = EventCatalog.Difficulty(start.gameStats.daysSpent, plugin.RampDays.Value), seed = start.randomMapSeed };
            float scrapAmount = rm.scrapAmountMultiplier, scrapValue = rm.scrapValueMultiplier, speed = TimeOfDay.Instance.globalTimeSpeedMultiplier;
            bool changed = false;
            try
            {
                probe.Apply(e);
                // True only when at least one recorded field still holds its new value, meaning
                // the event changes something at the current baseline.
                changed = probe.changes.Valid() && probe.changes.ChangedFields > 0;
                detail = changed ? "HOST_FIELDS_APPLIED; GAMEPLAY_PENDING" : "NO_FIELD_DELTA_AT_THIS_BASELINE";
            }
            finally { probe.changes.Restore(); UnityEngine.Object.Destroy(copy); }
            // Compares the three host values captured before the probe and throws if any was not
            // put back.
            if (rm.scrapAmountMultiplier != scrapAmount || rm.scrapValueMultiplier != scrapValue ||
                TimeOfDay.Instance.globalTimeSpeedMultiplier != speed) throw new InvalidOperationException("Probe rollback did not restore host fields");
            return changed;
        }
    }
}
