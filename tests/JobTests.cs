/*
 * One test for each job of the plug-in, run as the host joins it: settings as a user edits them,
 * the game's own calls, and assertions on what the plug-in did to the game's state.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using HostEventsChat;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static HostEventsTests.Game;

namespace HostEventsTests
{
    /// <summary>
    /// Each test first calls Fresh, because all tests share the one loaded game (test
    /// parallelisation is off), and every test then reads the state that its own commands left
    /// behind.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Lists every live object of type T in the loaded scenes. Tests use it to count objects
        /// before and after an event, or to check each one.
        /// </summary>
        static T[] All<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectsOfType<T>();
        /// <summary>
        /// The door's open state is read through AccessTools reflection, so the field value comes
        /// back boxed and is cast to bool.
        /// </summary>
        static bool DoorOpen(TerminalAccessibleObject door) => (bool)AccessTools.Field(typeof(TerminalAccessibleObject), "isDoorOpen").GetValue(door);

        [Fact]
        public void LoadsReadyWithConfigAndPatches()
        {
            // StartLog was captured once, when the game loaded, so the start lines below hold
            // whichever test runs first; Fresh only puts the shared game into a known state.
            Fresh();
            Assert.Contains("0.5.0; catalog=143", StartLog);
            Assert.Contains("RUNTIME_CREATED", StartLog);
            // The config sits under the temporary Folder, which the static host also made the
            // current directory, so the plug-in's relative BepInEx path lands there.
            string config = File.ReadAllText(Path.Combine(Folder, "BepInEx", "config", "local.hostevents.chat.cfg"));
            foreach (string key in new[] { "MobileTurrets", "Escapes", "Infection", "ZoneSwap", "Language", "Enabled", "RampDays", "ForceNextEvent", "Chance", "PausePanel", "PanelX", "PanelY", "MessageInterval" })
                Assert.Contains(key + " = ", config);
            // The leading newline anchors each id at the start of a config line, so the check
            // cannot pass just because a longer id ends with the same text.
            Assert.All(EventCatalog.All, e => Assert.Contains("\n" + e.Id + " = true", config));
            // Owners lists the Harmony ids that patch LoadNewLevel; the plug-in's id must be among
            // them.
            Assert.Contains("local.hostevents.chat", Harmony.GetPatchInfo(AccessTools.Method(typeof(RoundManager), "LoadNewLevel")).Owners);
        }

        [Fact]
        public void PlansTheSameEventsForTheSameSeedAndDayAndHonoursSwitches()
        {
            // The seed is set after Fresh, because Fresh resets randomMapSeed to 1234; both runs
            // use day 4 and seed 777.
            Fresh(4);
            Round.randomMapSeed = 777;
            // The four-second wait lets the landing's plan be applied before Active is read.
            Run("land", "wait 4");
            string[] first = Active;
            Fresh(4); Round.randomMapSeed = 777;
            Run("land", "wait 4");
            Assert.Equal(first, Active);
            // This check comes after the equality check, so the comparison is not met by two empty
            // plans.
            Assert.NotEmpty(first);
            Fresh(4); Round.randomMapSeed = 777;
            // Every event drawn in the first run is switched off. Other events may then fill the
            // plan, so the check below only requires that none of the first ones come back.
            foreach (string id in first) Switch(id).Value = false;
            Run("land", "wait 4");
            Assert.Empty(Active.Intersect(first));
            // The seed is back to 1234 here. An add-on chance of 100 must attach at least one
            // add-on to the drawn plan.
            Fresh(4); LoadedPlugin.AddonChance.Value = 100;
            Run("land");
            Assert.Contains(LoadedPlugin.Director.Active, a => a.Definition.IsAddon);
            Fresh(4); LoadedPlugin.EventsEnabled.Value = false;
            Run("land");
            Assert.Empty(Active);
        }

        [Fact]
        public void ForcedEventsApplyOnceAndUnknownOnesAreSkipped()
        {
            Fresh();
            // The forced list holds a real id and an unknown one. Only rich may become active, and
            // the unknown id is only logged.
            string log = Land("rich,nonsense");
            Assert.Equal(new[] { "rich" }, Active);
            Assert.Contains("TEST_SKIPPED nonsense", log);
            // ForceNext is emptied once it is used, so the next landing draws its plan normally.
            Assert.Equal("", LoadedPlugin.ForceNext.Value);
        }

        [Fact]
        public void ParameterEventsChangeTheLevelAndAreRestoredOnLeave()
        {
            Fresh();
            // The level and its scrap list object are captured before landing, so the restore can
            // be checked by reference and not just by contents.
            var level = Round.currentLevel;
            var scrap = level.spawnableScrap;
            string log = Land("freight,abundance,calm_inside");
            Assert.Contains("VERIFY stage=apply fields=OK", log);
            Assert.Equal(1.2f, Manager.scrapValueMultiplier, 3);
            Assert.Equal(1.15f, Manager.scrapAmountMultiplier, 3);
            Assert.Equal(6, level.maxEnemyPowerCount);
            // Only two-handed entries are checked. Each must have its rarity raised to 60 while
            // the events are active.
            Assert.All(level.spawnableScrap.Where(s => s.spawnableItem.twoHanded), s => Assert.Equal(60, s.rarity));
            log = Run("leave");
            Assert.Contains("RESET restored", log);
            // Same, not Equal: leaving must put back the original list object, not a copy with the
            // same entries.
            Assert.Same(scrap, level.spawnableScrap);
            Assert.Equal(1f, Manager.scrapValueMultiplier);
            Assert.Equal(1f, Manager.scrapAmountMultiplier);
            // The multipliers return to 1, and the power cap returns from 6 to 8.
            Assert.Equal(8, level.maxEnemyPowerCount);
        }

        [Fact]
        public void AnnouncesTheRoundInChatOneLineAnInterval()
        {
            Fresh();
            var chat = HUDManager.Instance.ChatMessageHistory;
            int before = chat.Count;
            // After 3.5 s the chat must still be unchanged, so the round line is not posted
            // straight after landing.
            Land("rich,abundance", "wait 3.5");
            Assert.Equal(before, chat.Count);
            // One more second queues and posts the line, so it arrives between 3.5 and 4.5 s after
            // landing. It is numbered round 1 because Fresh hosts a new lobby, and it is in
            // Russian because Fresh sets that language.
            Assert.Contains("CHAT_QUEUED round=", Run("wait 1"));
            Assert.Contains("[Ивенты 1]", chat.Last());
            Assert.Contains("Ценный лом", chat.Last());
        }

        [Fact]
        public void PowerEventLocksTheBreakerThenReleasesIt()
        {
            Fresh();
            // Player 0 is moved inside before the wait. By 38.5 s the chat must carry the warning
            // that the lights go off in 8 s.
            Land("dark_start", "player 0 inside", "wait 38.5");
            Assert.Contains(HUDManager.Instance.ChatMessageHistory, m => m.Contains("Свет отключится через 8 с"));
            // After those 8 s, the breaker command tries to switch the power back on. The log must
            // show both the lock and the refused repair.
            string log = Run("wait 8", "breaker");
            var breaker = All<BreakerBox>().Single();
            Assert.Contains("POWER_LOCK event=dark_start", log);
            Assert.Contains("POWER_REPAIR_BLOCKED", log);
            Assert.False(breaker.isPowerOn);
            // A further 60 s and leaving must release the lock and leave the breaker on.
            log = Run("wait 60", "leave");
            Assert.Contains("POWER_UNLOCK event=dark_start", log);
            Assert.True(breaker.isPowerOn);
            // The audit file accumulates across tests, so the check only needs one confirmed
            // dark_start line anywhere in it.
            Assert.Contains("  dark_start: CONFIRMED", File.ReadAllText(Path.Combine(Folder, "BepInEx", "HostEvents-audit.txt")));
        }

        [Fact]
        public void DoorEventsUnlockAndCloseTheFacilityDoors()
        {
            Fresh(3);
            // Day 3 is used, and after 21 s both door events have acted. Three locked doors were
            // opened and two security doors were closed in the first cycle.
            string log = Land("locksmith,security_close", "wait 21");
            Assert.Contains("RUNTIME locksmith doors=3", log);
            Assert.Contains("SECURITY_CLOSE doors=2 cycle=1", log);
            Assert.All(All<DoorLock>(), d => Assert.False(d.isLocked));
            // Every lock must be open while every terminal door is shut, so the two events act on
            // different kinds of door.
            Assert.All(All<TerminalAccessibleObject>(), d => Assert.False(DoorOpen(d)));
        }

        [Fact]
        public void OutdoorMinesAreSpawnedAwayFromTheShip()
        {
            Fresh(4);
            string log = Land("outside_mines", "wait 13");
            // Only mines more than 200 units from GameContent.Facility are counted. This is meant
            // to pick the outdoor ones that the event placed.
            var mines = All<NetworkObject>().Where(n => n.name.StartsWith("Landmine") && Vector3.Distance(n.transform.position, GameContent.Facility) > 200).ToArray();
            // Ten mines are requested, but the log's spawned count may be lower; it must equal the
            // number actually found outside.
            Assert.Contains("PROP_SPAWN event=outside_mines requested=10 spawned=" + mines.Length, log);
            Assert.NotEmpty(mines);
            // Each mine counted must be at least 24 units from the world origin.
            Assert.All(mines, m => Assert.True(Vector3.Distance(m.transform.position, Vector3.zero) >= 24));
            Run("leave");
            // Leaving must remove every object named Landmine, not only the counted ones.
            Assert.DoesNotContain(All<NetworkObject>(), n => n.name.StartsWith("Landmine"));
        }

        [Fact]
        public void OnlyEventReplacesTheIndoorSchedule()
        {
            Fresh(3);
            // Player 0 goes inside, and the test waits 50 s so that the event's own schedule has
            // spawned its first enemy.
            string log = Land("zombie_apocalypse", "player 0 inside", "wait 50");
            Assert.Contains("ONLY_INDOOR_SCHEDULE", log);
            Assert.Contains("ONLY_SPAWN type=Masked count=1", log);
            // The game's own indoor spawn times must be empty, because the event's schedule
            // replaces them.
            Assert.Empty(Manager.enemySpawnTimes);
            // Outside enemies are excluded. Every indoor enemy that has spawned must be a Masked.
            Assert.All(Manager.SpawnedEnemies.Where(e => !e.enemyType.isOutsideEnemy), e => Assert.Equal("Masked", e.enemyType.enemyName));
        }

        [Fact]
        public void MeteorsStartAfterNinetySeconds()
        {
            Fresh(6);
            // The two waits straddle 90 s: meteors must be off at 89 s and on by 91 s.
            Land("meteors", "wait 89");
            Assert.False(TimeOfDay.Instance.MeteorWeather.meteorsEnabled);
            string log = Run("wait 2");
            Assert.Contains("METEORS started", log);
            Assert.True(TimeOfDay.Instance.MeteorWeather.meteorsEnabled);
        }

        [Fact]
        public void BountyAndCashbackPayCredits()
        {
            Fresh(5);
            Land("blood_contract,black_friday", "wait 46");
            // The first living enemy that the contract rules accept is chosen, with false as the
            // third argument, which the rule tests show is required for eligibility.
            var target = Manager.SpawnedEnemies.First(e => !e.isEnemyDead && ContractRules.Eligible(e.enemyType.enemyName, e.enemyType.canDie, false));
            // The expected bounty is computed with the same rule rather than written as a number.
            // 5f / 30 is day 5 from Fresh(5) over a 30-day span.
            int bounty = EconomyRules.Bounty(5f / 30);
            string log = Run("kill " + target.enemyType.enemyName);
            Assert.Contains("BOUNTY_PAID credits=" + bounty, log);
            // Credits start at 60 from Fresh, so the bounty must be added to exactly that.
            Assert.Equal(60 + bounty, ShipTerminal.groupCredits);
            log = Run("buy Shovel");
            Assert.Contains("CASHBACK paid=30 returned=15", log);
            // The 30-credit shovel is paid and 15 is returned: 60 + bounty − 30 + 15 = 45 +
            // bounty.
            Assert.Equal(45 + bounty, ShipTerminal.groupCredits);
        }

        [Fact]
        public void FragileCargoLosesValueOnAHighFallAndTrophiesDropLoot()
        {
            Fresh(5);
            Land("fragile_cargo,hunting_trophies", "wait 2", "grab");
            var item = Round.allPlayerScripts[0].ItemSlots.First(i => i != null);
            // The value is read before the fall, so the expected price after one impact can be
            // computed from it.
            int value = item.scrapValue;
            string log = Run("drop 5", "wait 2");
            Assert.Contains("FRAGILE_IMPACT", log);
            // FragilePrice.AfterImpacts gives the price after one impact; the rule tests trace it,
            // for example 200 after two impacts gives 140.
            Assert.Equal(FragilePrice.AfterImpacts(value, 1), item.scrapValue);
            var prey = Manager.SpawnedEnemies.First(e => !e.isEnemyDead && ContractRules.Eligible(e.enemyType.enemyName, e.enemyType.canDie, false));
            // All grabbable objects are counted before the kill, so exactly one new item must
            // appear after the trophy drop.
            int scrap = All<GrabbableObject>().Length;
            log = Run("kill " + prey.enemyType.enemyName, "wait 1");
            Assert.Contains("TROPHY_DROP items=1", log);
            Assert.Equal(scrap + 1, All<GrabbableObject>().Length);
        }

        [Fact]
        public void FreeOrderGrowsTheOrdersWithoutSpending()
        {
            Fresh();
            int orders = ShipTerminal.orderedItemsFromTerminal.Count;
            string log = Land("free_order", "wait 13");
            Assert.Contains("FREE_ORDER count=", log);
            // Two or three orders are added. Credits stay at the 60 set by Fresh, so nothing was
            // charged.
            Assert.InRange(ShipTerminal.orderedItemsFromTerminal.Count - orders, 2, 3);
            Assert.Equal(60, ShipTerminal.groupCredits);
        }

        [Fact]
        public void ShipBlackoutRefusesLightsTerminalAndPurchases()
        {
            Fresh(2);
            int orders = ShipTerminal.orderedItemsFromTerminal.Count;
            // On day 2 the ship loses power at 61 s. The lights, terminal and purchase that follow
            // must all be refused, and the order count must stay the same.
            string log = Land("ship_blackout", "wait 61", "lights", "terminal", "buy Shovel");
            Assert.Contains("SHIP_POWER_OFF tier=1", log);
            Assert.Contains("LIGHTS on=False", log);
            Assert.Contains("TERMINAL in_use=False", log);
            Assert.Equal(orders, ShipTerminal.orderedItemsFromTerminal.Count);
            // A further 60 s brings the power back, and the lights can then be switched on.
            log = Run("wait 60", "lights");
            Assert.Contains("SHIP_POWER_RESTORED", log);
            Assert.Contains("LIGHTS on=True", log);
        }

        [Fact]
        public void LostCourseLandsOnAnotherMoonWithThePlan()
        {
            Fresh(3);
            string log = Land("lost_course", "wait 4");
            // Fresh selects levels[1], so the route must start at Experimentation and end at
            // Assurance, which is levels[2].
            Assert.Contains("ROUTE from=41 Experimentation to=220 Assurance", log);
            Assert.Same(Round.levels[2], Round.currentLevel);
            Assert.True(Round.shipHasLanded);
            // The ship has landed on the other moon and the plan is kept, so lost_course is still
            // active there.
            Assert.Contains("lost_course", Active);
        }

        [Fact]
        public void ExperimentalEventsWarpAnEnemyOutAndInfectALonePlayer()
        {
            Fresh(12);
            // Fresh switches all experimental events off, so these two are enabled after it.
            LoadedPlugin.ExperimentalInfection.Value = LoadedPlugin.ExperimentalEscape.Value = true;
            // Player 1 is the only one inside. After 170 s, that lone player must have been
            // infected, and an enemy must have escaped.
            string log = Land("infection,escape", "player 1 inside", "player 0 outside", "player 2 outside", "player 3 outside", "wait 170");
            Assert.Contains("ESCAPED", log);
            Assert.Contains("INFECTION_START player=1", log);
            Assert.True(Round.allPlayerScripts[1].isPlayerDead);
            // Exactly one Masked must mimic player 1, with 8 HP, and owned by the host.
            var mimic = All<MaskedPlayerEnemy>().Single(m => m.mimickingPlayer == Round.allPlayerScripts[1]);
            Assert.Equal(8, mimic.enemyHP);
            Assert.True(mimic.IsOwner);
        }

        [Fact]
        public void EventWithoutTargetsOnTheMapIsReplacedOrRemoved()
        {
            Fresh(12);
            Run("moon Assurance");
            string log = Land("old_masters", "wait 3");
            // Either outcome is allowed: the event is replaced by another, or it is dropped when
            // no meaningful replacement exists. In both cases it must not stay active.
            Assert.Matches("CONTEXT_(REPLACED from=old_masters|REMOVED no meaningful replacement=old_masters)", log);
            Assert.DoesNotContain("old_masters", Active);
            string[] landing = Active;
            Run("leave");
            string report = File.ReadAllText(Path.Combine(Folder, "BepInEx", "HostEvents-audit.txt"));
            // The report is cut at its last LANDING heading, so lines from landings in earlier
            // tests cannot satisfy the check. Each event active at this landing must have a line
            // there.
            Assert.All(landing, id => Assert.Contains("  " + id + ": ", report[report.LastIndexOf("LANDING")..]));
        }

        [Fact]
        public void PausePanelSwitchesLanguageQueuesTestsAndSavesItsPosition()
        {
            Fresh();
            // The heading is in Russian, because Fresh sets that language.
            string panel = Run("menu");
            Assert.Contains("| СОБЫТИЯ", panel);
            // Once RU / en has switched to English, the later clicks use English labels. After one
            // > step, the queued event is EventCatalog.All[1].
            panel = Run("click RU / en", "click [+] DIAGNOSTICS", "click >", "click QUEUE EVENT");
            Assert.Equal(ModLanguage.English, LoadedPlugin.Language.Value);
            Assert.Equal(EventCatalog.All[1].Id, LoadedPlugin.ForceNext.Value);
            Assert.Contains("Queued: " + EventCatalog.All[1].Id, panel);
            Run("click CANCEL TEST", "drag -300 40");
            Assert.Equal("", LoadedPlugin.ForceNext.Value);
            // Dragging 300 pixels left moves the panel's X setting from 1 down into 0.7–0.9.
            Assert.InRange(LoadedPlugin.PanelX.Value, 0.7f, 0.9f);
            // The invariant culture gives the number a decimal point regardless of the machine's
            // locale, which matches how it must be written to the config file.
            Assert.Contains("PanelX = " + LoadedPlugin.PanelX.Value.ToString(System.Globalization.CultureInfo.InvariantCulture), File.ReadAllText(Path.Combine(Folder, "BepInEx", "config", "local.hostevents.chat.cfg")));
            Run("click RESET WINDOW POSITION", "click [-] DIAGNOSTICS");
            Assert.Equal(1f, LoadedPlugin.PanelX.Value);
            // The pause menu is closed so that it is not left open in the shared game for later
            // tests.
            UnityEngine.Object.FindObjectOfType<QuickMenuManager>().isMenuOpen = false;
        }

        [Fact]
        public void AuditChecksEveryEventAndTestsOneEventPerLanding()
        {
            Fresh();
            // The button label is Russian, because Fresh set Russian. The audit must count all 143
            // catalogue events.
            Run("menu", "click ПРОВЕРИТЬ ВСЕ ИВЕНТЫ");
            Assert.StartsWith("Ивентов 143", LoadedPlugin.Audit.Summary);
            // The test-by-landings run tests one event per landing, in catalogue order.
            // EventCatalog.All[0] is rich and the next is abundance.
            Run("click [+] ДИАГНОСТИКА", "click ПРОГОН ПО ВЫСАДКАМ");
            Run("land", "wait 3");
            Assert.Equal(new[] { "rich" }, Active);
            Run("leave", "land", "wait 3");
            Assert.Equal(new[] { "abundance" }, Active);
            // Parameters are checked while abundance is landed, before leaving. The run is then
            // stopped and diagnostics collapsed.
            string log = Run("click ПРОВЕРИТЬ ПАРАМЕТРЫ", "leave", "click ОСТАНОВИТЬ ПРОГОН", "click [-] ДИАГНОСТИКА");
            // The menu is closed before the assertions, so a failing assertion cannot leave it
            // open for later tests.
            UnityEngine.Object.FindObjectOfType<QuickMenuManager>().isMenuOpen = false;
            Assert.Contains("VERIFY stage=manual fields=OK events=abundance", log);
            string report = File.ReadAllText(Path.Combine(Folder, "BepInEx", "HostEvents-audit.txt"));
            Assert.Contains("  rich: english=yes available=yes HOST_FIELDS_APPLIED", report);
            Assert.Contains("  abundance: NO_EVIDENCE", report);
            Assert.Contains("TEST_RUN tested=rich,abundance", report);
        }

        [Fact]
        public void GrabLogsCarryWeightAtOnceAndWhenSettled()
        {
            Fresh();
            string log = Land("rich", "wait 1", "grab");
            var host = Round.allPlayerScripts[0];
            var item = host.ItemSlots.First(i => i != null);
            float weight = item.itemProperties.weight;
            // Weight above 1 is converted at 105 lb per unit. For example, a weight of 1.2 gives
            // (0.2 × 105) = 21.00 lb.
            string pounds = $"{(weight - 1f) * 105f:F2}";
            // The host holds only this one item, so the actual carry and the inventory-only carry
            // equal its weight.
            string carried = $"player=0 scope=local_host actualRaw={weight:F5} inventoryOnlyRaw={weight:F5} actualLb={pounds} items={item.itemProperties.itemName}:{pounds} ";
            Assert.Contains($"ITEM_WEIGHT origin=native item={item.itemProperties.itemName} ", log);
            Assert.Contains($"raw={weight:F5} lb={pounds} ", log);
            Assert.Contains("CARRY_WEIGHT stage=grab_rpc " + carried, log);
            // A second line, with the same figures, must follow once the grab settles within half
            // a second.
            Assert.Contains("CARRY_WEIGHT stage=grab_settled " + carried, Run("wait 0.5"));
        }

        [Fact]
        public void RuntimeIsRecreatedAfterASceneLoadWhenDestroyed()
        {
            Fresh();
            // The runtime's GameObject is destroyed before a scene load, so recreation can only
            // come from the scene-load path.
            UnityEngine.Object.Destroy(UnityEngine.Object.FindObjectOfType<HostEventsRuntime>().gameObject);
            SceneManager.LoadScene("Moon", LoadSceneMode.Additive);
            string log = Run("wait 0.2");
            Assert.Contains("RUNTIME_CREATED", log);
            Assert.Contains("RUNTIME_SCENE Moon active=True", log);
            // Single ensures that the recreated runtime did not leave a duplicate behind.
            Assert.Single(All<HostEventsRuntime>());
        }

        [Fact]
        public void QuitSavesTheAuditAfterTheBootstrapIsGone()
        {
            // A separate folder gives the child process its own BepInEx config and audit, away
            // from the shared game's files.
            string folder = Path.Combine(Folder, "quit");
            Directory.CreateDirectory(folder);
            File.WriteAllLines(Path.Combine(folder, "script.txt"), new[] { "land", "wait 5", "scene MainMenu", "quit" });
            // Quitting ends a process, so the script runs in a new dotnet process rather than in
            // the shared game.
            var run = Process.Start(new ProcessStartInfo("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "example.dll"), "script.txt" }) { WorkingDirectory = folder, RedirectStandardOutput = true });
            // Standard output is read to the end before WaitForExit, so the child cannot block on
            // a full output pipe.
            string output = run.StandardOutput.ReadToEnd();
            run.WaitForExit();
            Assert.Contains("BOOTSTRAP_DESTROYED", output);
            Assert.Contains("RUNTIME_SCENE MainMenu active=True", output);
            // At quit, the patched method count must be zero, and the audit of landing 1 must
            // already be saved.
            Assert.Contains("QUIT patched_methods=0", output);
            Assert.Contains("LANDING 1 moon=41 Experimentation", File.ReadAllText(Path.Combine(folder, "BepInEx", "HostEvents-audit.txt")));
        }

        [Fact]
        public void HostSessionChangeDisconnectsTheDirector()
        {
            Fresh();
            // The round line carries a colour tag and is numbered round 1.
            Assert.Contains("CHAT_SENT <color=#7ADCE8>[Ивенты 1] ", Land("rich", "wait 6"));
            Run("host off", "wait 0.2");
            // Turning hosting off must put the director back into waiting for a host lobby. It
            // must also clear the plan and undo rich's changes to the game, without the ship
            // leaving.
            Assert.Equal("Ожидание лобби хоста", LoadedPlugin.Director.State);
            Assert.Empty(Active);
            Assert.Equal(1f, Manager.scrapValueMultiplier);
            // Hosting is turned back on, and the ship leaves so the next landing starts from
            // orbit.
            Run("host on", "leave");
            // Round 1 again: its key was announced before the host left, and the numbering restarts.
            string log = Land("rich", "wait 6");
            Assert.Contains("APPLY round=1 event=rich", log);
            Assert.Contains("CHAT_SENT <color=#7ADCE8>[Ивенты 1] ", log);
        }

        [Fact]
        public void PublicCallsGiveRoundLinesAndPairsThatAvoidTheLastOne()
        {
            Fresh();
            // The public call must accept the lines, and the round line is posted after a short
            // wait.
            Assert.True(LoadedPlugin.PublishRound("public", new[] { "One", "Two" }));
            Run("wait 0.2");
            Assert.Equal("[Ивенты 1] One; Two", HUDManager.Instance.ChatMessageHistory.Last());
            // The same draw picks another pair once the instance remembers 1:2, and 1:2 for a new one.
            var schedule = new PocketSchedule();
            // The ids are given out of order; each returned pair still lists the smaller id first.
            ulong[] players = { 2, 3, 1 };
            Assert.Equal((1UL, 2UL), schedule.Pair(players, new System.Random(1)).Value);
            Assert.Equal((1UL, 3UL), schedule.Pair(players, new System.Random(1)).Value);
            Assert.Equal((1UL, 2UL), new PocketSchedule().Pair(players, new System.Random(1)).Value);
        }
    }
}
