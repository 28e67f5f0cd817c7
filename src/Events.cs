/*
 * Runs three host-side pieces of a landing. The first is an ambush that spawns a masked enemy
 * beside a player who has gone unobserved indoors for eight seconds, then keeps the resulting
 * mimic host-owned and tougher. The second is a pre-launch hook that builds the event plan and may
 * send the ship to another moon before starting the game again. The third is English lookup for
 * event names and status strings. The ambush is driven by repeated Tick calls plus two Harmony
 * patches that report mimic creation and rewrite ownership changes. LaunchEvents keeps the plan
 * until ConsumePlan takes it, and Clear and Reset return each class to its starting state.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GameNetcodeStuff;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace HostEventsChat
{
    /// <summary>
    /// Holds the ambush state for one landing; after one successful spawn, attempted blocks any
    /// further attempt until Reset.
    /// </summary>
    internal sealed class InfectionEvent
    {
        private readonly Plugin plugin;
        /// <summary>
        /// The masked enemy spawned by this event; Tick despawns it half a second after its
        /// conversion is reported.
        /// </summary>
        private MaskedPlayerEnemy infector;
        /// <summary>
        /// scanAt limits scanning to once per second of game time; cleanupAt is when the infector
        /// gets despawned.
        /// </summary>
        private float scanAt, cleanupAt;
        private bool converted, attempted;
        /// <summary>
        /// Client id mapped to the Time.time when that player was first seen unobserved; the entry
        /// is removed as soon as they are seen, so the eight-second count restarts.
        /// </summary>
        private readonly Dictionary<ulong, float> aloneSince = new();
        /// <summary>
        /// Mimics produced by conversion; Owns reads this set so the ownership patch can keep these
        /// enemies on the host.
        /// </summary>
        private readonly HashSet<EnemyAI> strengthened = new();

        public InfectionEvent(Plugin owner) { plugin = owner; }
        public bool Owns(EnemyAI enemy) { return strengthened.Contains(enemy); }

        /// <summary>
        /// No scan happens until elapsed reaches 150, and none after a spawn has succeeded; cleanup
        /// of a converted infector runs on every call.
        /// </summary>
        public void Tick(float elapsed)
        {
            if (infector != null && converted && Time.time >= cleanupAt)
            {
                // Passing true destroys the despawned object rather than just unspawning it.
                if (infector.IsSpawned) infector.NetworkObject.Despawn(true);
                infector = null;
            }
            if (attempted || elapsed < 150f || Time.time < scanAt) return;
            scanAt = Time.time + 1f;
            PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts.Where(p => p != null && p.isPlayerControlled && !p.isPlayerDead).ToArray();
            // With fewer than three living controlled players, all timers are dropped, so anyone
            // alone must start the eight seconds over once a third player is back.
            if (players.Length < 3) { aloneSince.Clear(); return; }
            foreach (PlayerControllerB victim in players)
            {
                // The victim must be indoors, free of interaction and enemy animations, and unseen
                // by every other player; failing any of these resets their timer.
                if (!victim.isInsideFactory || victim.inSpecialInteractAnimation || victim.inAnimationWithEnemy != null || !players.Where(p => p != victim).All(p => !CanObserve(p, victim))) { aloneSince.Remove(victim.playerClientId); continue; }
                // The first unobserved scan only records the start time.
                if (!aloneSince.TryGetValue(victim.playerClientId, out float since)) { aloneSince[victim.playerClientId] = Time.time; continue; }
                // Example: first seen alone at t=200, the spawn can come at the first scan from
                // t=208 on, and only if the navmesh has a point within 2 units of the player.
                if (Time.time - since < 8f || !NavMesh.SamplePosition(victim.transform.position, out NavMeshHit hit, 2f, NavMesh.AllAreas)) continue;
                EnemyType masked = RoundEncounters.FindEnemy("Masked");
                // Returning here leaves attempted false, so the scan is retried a second later.
                if (masked == null) return;
                NetworkObjectReference spawned = RoundManager.Instance.SpawnEnemyGameObject(hit.position, 0f, -1, masked);
                if (!spawned.TryGet(out NetworkObject netObject)) return;
                RoundEncounters.CountEnemy(RoundManager.Instance, masked);
                infector = netObject.GetComponent<MaskedPlayerEnemy>(); attempted = true;
                // The coroutine runs on StartOfRound because this class is not a MonoBehaviour.
                StartOfRound.Instance.StartCoroutine(BeginAfterSpawn(victim));
                plugin.LogInfo("INFECTION_START player=" + victim.playerClientId);
                return;
            }
        }

        /// <summary>
        /// Waits two frames after spawning before the kill RPC, then checks again that both the
        /// infector and the victim are still valid and the victim is alive.
        /// </summary>
        private IEnumerator BeginAfterSpawn(PlayerControllerB victim)
        {
            yield return null; yield return null;
            if (infector != null && infector.IsSpawned && victim != null && !victim.isPlayerDead)
                infector.KillPlayerAnimationServerRpc((int)victim.playerClientId);
        }

        /// <summary>
        /// Anyone within 18 units counts as a witness even through walls. Beyond that, the victim
        /// must be under 65 units away, within 65 degrees of the camera's forward and in clear line
        /// of sight to a point one unit above their feet. Example: 30 units away, 40 degrees
        /// off-centre, with nothing between → true; the same at 70 degrees → false.
        /// </summary>
        private static bool CanObserve(PlayerControllerB observer, PlayerControllerB victim)
        {
            if (observer.isInsideFactory != victim.isInsideFactory) return false;
            Vector3 to = victim.transform.position + Vector3.up - observer.gameplayCamera.transform.position;
            if (to.magnitude < 18f) return true;
            return to.magnitude < 65f && Vector3.Angle(observer.gameplayCamera.transform.forward, to) < 65f && !Physics.Linecast(observer.gameplayCamera.transform.position, victim.transform.position + Vector3.up, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Only the first report from this event's own infector is acted on; the mimic gets 8 HP,
        /// is marked as strengthened and is given to the host.
        /// </summary>
        public void Converted(MaskedPlayerEnemy source, NetworkObjectReference reference)
        {
            if (source != infector || converted || !reference.TryGet(out NetworkObject netObject)) return;
            MaskedPlayerEnemy masked = netObject.GetComponent<MaskedPlayerEnemy>();
            if (masked == null) return;
            RoundEncounters.CountEnemy(RoundManager.Instance, masked.enemyType);
            masked.enemyHP = 8; strengthened.Add(masked);
            // The ownership prefix also applies to this call, and every later transfer is
            // rewritten to the host as well.
            masked.ChangeOwnershipOfEnemy(NetworkManager.Singleton.LocalClientId);
            // Setting cleanupAt lets the next Tick from half a second on despawn the infector.
            converted = true; cleanupAt = Time.time + 0.5f;
            plugin.Audit.ObserveKind("infection", "native_conversion; hp=8; mask_removal_UNVERIFIED", true);
            plugin.LogInfo($"INFECTION_CONVERTED mimic={netObject.NetworkObjectId} hp=8");
        }

        /// <summary>
        /// scanAt returns to zero so a new landing can scan immediately once the 150 threshold is
        /// passed.
        /// </summary>
        public void Reset() { aloneSince.Clear(); strengthened.Clear(); infector = null; scanAt = 0; converted = false; attempted = false; }
    }

    /// <summary>
    /// Runs after every mimic creation RPC but only acts on the host; Converted filters out mimics
    /// from other sources.
    /// </summary>
    [HarmonyPatch(typeof(MaskedPlayerEnemy), nameof(MaskedPlayerEnemy.CreateMimicClientRpc))]
    internal static class InfectionConvertedPatch
    {
        private static void Postfix(MaskedPlayerEnemy __instance, NetworkObjectReference netObjectRef)
        { if (Plugin.IsHost) Plugin.Instance?.Director.Infection.Converted(__instance, netObjectRef); }
    }

    /// <summary>
    /// Rewrites the target client for strengthened enemies to the host's own id, so these enemies
    /// never change owner.
    /// </summary>
    [HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.ChangeOwnershipOfEnemy))]
    internal static class InfectionOwnershipPatch
    {
        private static void Prefix(EnemyAI __instance, ref ulong newOwnerClientId)
        { if (Plugin.IsHost && Plugin.Instance != null && Plugin.Instance.Director.Infection.Owns(__instance)) newOwnerClientId = NetworkManager.Singleton.LocalClientId; }
    }

    internal static class LandingLifecycle
    {
        /// <summary>
        /// True once touchdown has happened and the ship is either back in ship phase or no longer
        /// landed. Example: touchedDown=true, inShipPhase=false, shipHasLanded=true → false, still
        /// on the moon.
        /// </summary>
        public static bool Ended(bool touchedDown, bool inShipPhase, bool shipHasLanded) { return touchedDown && (inShipPhase || !shipHasLanded); }
    }

    /// <summary>
    /// Builds the landing's event plan before launch and, when the plan holds a route event, sends
    /// the ship to another moon first.
    /// </summary>
    internal sealed class LaunchEvents
    {
        private readonly Plugin plugin;
        private List<EventDef> plan;
        private bool routing;
        public LaunchEvents(Plugin owner) { plugin = owner; }

        /// <summary>
        /// Hands the plan over once; a second call returns null until a new plan is built.
        /// </summary>
        public List<EventDef> ConsumePlan() { List<EventDef> value = plan; plan = null; return value; }
        /// <summary>
        /// Returns false while a reroute is starting or underway and true otherwise. Non-hosts,
        /// disabled events, calls outside ship phase and levels without enemies and scrap pass
        /// straight through without a plan.
        /// </summary>
        public bool BeforeLaunch(StartOfRound start)
        {
            if (!Plugin.IsHost || !plugin.EventsEnabled.Value || !start.inShipPhase || !start.currentLevel.spawnEnemiesAndScrap) return true;
            plugin.EnsureSession();
            if (routing) return false;
            // Once a plan exists, further calls pass through without rebuilding it.
            if (plan != null) return true;
            // Mixing the map seed with the day count makes the same map seed on the same day give
            // the same plan and the same target moon.
            int seed = start.randomMapSeed ^ (start.gameStats.daysSpent * 7919) ^ 0x4C43;
            plan = plugin.Director.BuildPlan(start.currentLevel, seed, null);
            EventDef route = plan.FirstOrDefault(e => e.Kind == "route");
            if (route == null) return true;
            // Candidates are moons with enemies and scrap that are not demo-locked, not the
            // current moon and have a scene name; each keeps its index for ChangeLevelClientRpc.
            var choices = start.levels.Select((l, i) => (l, i)).Where(x => x.l != null && x.l.spawnEnemiesAndScrap && !x.l.lockedForDemo && x.l != start.currentLevel && !string.IsNullOrEmpty(x.l.sceneName)).ToArray();
            // Dropping the route event lets the rest of the plan run on the current moon.
            if (choices.Length == 0) { plan.Remove(route); return true; }
            // Example: with four candidates, Next(4) gives an index from 0 to 3, fixed by the
            // seed.
            var target = choices[new System.Random(seed).Next(choices.Length)];
            Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            if (terminal == null) { plan.Remove(route); return true; }
            plugin.LogInfo($"ROUTE from={start.currentLevel.PlanetName} to={target.l.PlanetName}");
            // The plan is rebuilt for the target moon with the same seed and with the route event
            // passed in; routing now blocks further launches.
            plan = plugin.Director.BuildPlan(target.l, seed, route); routing = true;
            // The current group credits are passed unchanged with the level change.
            start.ChangeLevelClientRpc(target.i, terminal.groupCredits);
            start.StartCoroutine(ResumeAfterTravel(start));
            return false;
        }
        /// <summary>
        /// Skips one frame so travellingToNewLevel has a chance to turn true, then waits at most 45
        /// real-time seconds for travel to end.
        /// </summary>
        private IEnumerator ResumeAfterTravel(StartOfRound start)
        {
            yield return null;
            float until = Time.realtimeSinceStartup + 45f;
            while (start != null && start.travellingToNewLevel && Time.realtimeSinceStartup < until) yield return null;
            // routing is cleared before the checks, so a cancelled route no longer blocks the next
            // launch.
            routing = false;
            // If travel is still going after the timeout, or the ship left ship phase or host
            // status was lost, the plan is dropped and the game is not started.
            if (start == null || !Plugin.IsHost || !start.inShipPhase || start.travellingToNewLevel)
            { plan = null; plugin.LogWarning("ROUTE_CANCELLED"); yield break; }
            plugin.Audit.Signal("lost_course", "arrived=" + start.currentLevel.PlanetName, true);
            // routing is already cleared and the plan is kept, so any BeforeLaunch call reached
            // from here returns true without rebuilding.
            start.StartGame();
        }
        public void Clear() { plan = null; routing = false; }
    }

    public static class Localization
    {
        /// <summary>
        /// Fallback English texts by event id: index 0 is the name and index 1 the description.
        /// </summary>
        private static readonly Dictionary<string, string[]> Events = new Dictionary<string, string[]>
        {
            {"rich", new[]{"Precious scrap","Scrap value +15–25%."}}, {"abundance", new[]{"Scrap bonanza","Scrap amount +15–25%."}},
            {"pockets", new[]{"Full pockets","More one-handed scrap; value +10%."}}, {"freight", new[]{"Heavy freight","More two-handed scrap; value +20%."}},
            {"calm_inside", new[]{"Quiet corridors","Indoor enemy budget -20%, minimum 1."}}, {"calm_outside", new[]{"Quiet yard","Outdoor night enemy budget -20%."}},
            {"maintenance", new[]{"Maintenance day","Expected indoor trap count -40%."}}, {"locksmith", new[]{"Forgotten locks","Ordinary doors unlocked."}},
            {"open_access", new[]{"Open access","Security doors open."}}, {"pressure_inside", new[]{"Crowded corridors","Indoor enemy budget +1–3."}},
            {"pressure_outside", new[]{"Dangerous yard","Outdoor night enemy budget +1–3."}}, {"busy_vents", new[]{"Noisy vents","Indoor spawn curve +15–35%."}},
            {"night_watch", new[]{"Night watch","Outdoor night spawn curve +15–35%."}}, {"hazards", new[]{"Hazardous facility","Expected trap count +20–40%."}},
            {"dark_start", new[]{"Power failure","After 45s: lights out; breaker locked for 60s."}}, {"outage", new[]{"Substation fault","After 120s: lights out; breaker locked for 120s."}},
            {"unstable", new[]{"Unstable grid","Four blackouts, 60s apart; breaker locked for 30s each."}}, {"bugs", new[]{"Scrap collectors","Higher hoarding bug chance."}},
            {"fleas", new[]{"Look up","Higher snare flea chance."}}, {"spiders", new[]{"Spider webs","Higher spider chance."}}, {"slimes", new[]{"Slime trail","Higher slime chance."}},
            {"thumpers", new[]{"Heavy footsteps","Higher thumper chance."}}, {"bracken", new[]{"Someone is watching","Higher bracken chance."}},
            {"coilheads", new[]{"Don't blink","Higher coil-head chance."}}, {"nutcrackers", new[]{"Patrol","Higher nutcracker chance."}},
            {"masks", new[]{"Extra employee","Higher masked chance."}}, {"scrap_roulette", new[]{"Scrap roulette","One random scrap type for this landing; value +25%."}},
            {"minefield", new[]{"Minefield","3–5x mines."}}, {"turret_hell", new[]{"Turret hell","3–5x turrets."}},
            {"hoarder_town", new[]{"Hoarder town","Swarm: 4–8 extra bugs."}}, {"all_fleas", new[]{"Flea drop","Swarm: 4–8 extra fleas."}}, {"slime_party", new[]{"Slime party","Swarm: 4–8 extra slimes."}},
            {"spider_nest", new[]{"Spider nest","Swarm: 4–8 extra spiders."}}, {"zombie_apocalypse", new[]{"Zombie apocalypse","Indoors: only masked. Hordes scale with intensity."}},
            {"only_spiders", new[]{"Arachnophobia","Indoors: only spiders."}}, {"only_thumpers", new[]{"Meat grinder","Indoors: only thumpers."}}, {"only_bugs", new[]{"The hive","Indoors: only hoarding bugs."}},
            {"only_fleas", new[]{"Falling ceiling","Indoors: only snare fleas."}}, {"only_slimes", new[]{"Slime world","Indoors: only slimes."}}, {"only_brackens", new[]{"Forest of eyes","Indoors: only brackens."}},
            {"only_coilheads", new[]{"Never look away","Indoors: only coil-heads."}}, {"only_nutcrackers", new[]{"Firing squad","Indoors: only nutcrackers."}}, {"only_jesters", new[]{"Music box parade","Indoors: only jesters."}},
            {"only_butlers", new[]{"Night service","Indoors: only butlers."}}, {"only_maneaters", new[]{"Daycare","Indoors: only maneaters."}}, {"outside_mines", new[]{"Stay off the grass","24–48 outdoor mines."}},
            {"outside_turrets", new[]{"Siege","4–8 outdoor turrets."}}, {"armed_coilheads", new[]{"Armed coil-heads","Turrets mounted on coil-heads. Experimental."}},
            {"short_day", new[]{"Last departure","Time runs 1.5x faster."}}, {"long_day", new[]{"Paid overtime","One third more time to loot."}}, {"meteors", new[]{"Rocks from the sky","Meteor shower after 90s."}},
            {"lost_course", new[]{"Navigation failure","The ship arrives at a different moon."}}, {"tools", new[]{"Tool depot","4–8 random tools inside."}}, {"escape", new[]{"Containment breach","Monsters can escape. Experimental."}},
            {"security_close", new[]{"Isolation","Security doors close every 60s."}}, {"blood_contract", new[]{"Blood contract","120–240 credits for killing the marked target."}},
            {"warzone", new[]{"War zone","Traps x3–5; mines and turrets outside."}}, {"black_friday", new[]{"Black Friday","50% tool purchase cashback; indoor spawns +50%."}}
        };
        /// <summary>
        /// True if the id is in the fallback table or its catalog entry has both English fields
        /// non-empty.
        /// </summary>
        public static bool HasEnglish(string id) { return Events.ContainsKey(id) || Array.Exists(EventCatalog.All, e => e.Id == id && e.EnglishName.Length > 0 && e.EnglishDescription.Length > 0); }
        /// <summary>
        /// Any non-English language gets the event's own text. English prefers EnglishName and
        /// otherwise uses the table, and an id found in neither makes the indexer throw.
        /// </summary>
        public static string Name(EventDef e, ModLanguage language) { return language != ModLanguage.English ? e.Name : e.EnglishName.Length > 0 ? e.EnglishName : Events[e.Id][0]; }
        public static string Description(EventDef e, ModLanguage language) { return language != ModLanguage.English ? e.Description : e.EnglishDescription.Length > 0 ? e.EnglishDescription : Events[e.Id][1]; }
        /// <summary>
        /// Maps the untranslated interface strings to English, sorted so the longest keys come
        /// first. Example: "; ожидание " is then replaced before "ожидание", so "; ожидание 5 с"
        /// becomes "; waiting 5 s" rather than "; pending 5 s".
        /// </summary>
        private static KeyValuePair<string, string>[] BuildTexts()
        {
            List<KeyValuePair<string, string>> pairs = new List<KeyValuePair<string, string>>(new Dictionary<string, string>
            {
                {"ТЕКУЩИЕ ИВЕНТЫ","CURRENT EVENTS"}, {"Ожидание высадки","Waiting for landing"}, {"Активно","Active"}, {"Эксперимент: активен","Experimental: active"},
                {"Ожидание цели","Waiting for a target"}, {"Кэшбэк 50%","50% cashback"}, {"Сбой питания: ещё ","Power fault: remaining "}, {"Завершено: щиток доступен","Finished: breaker available"},
                {"Закрытий: ","Closures: "}, {"Выполнено: ","Done: "}, {"Выполнено","Done"}, {"Пропущено: нет больших дверей","Skipped: no security doors"}, {"Пропущено: нет метеоров","Skipped: no meteors"},
                {"Ожидание лобби хоста","Waiting for host lobby"}, {"Работает только у хоста","Host only"}, {"Ошибка применения; эффекты отменены","Apply failed; effects rolled back"},
                {"Ошибка подготовки событий","Event setup failed"}, {"Подготовка высадки","Preparing landing"}, {"События отключены","Events disabled"}, {"Высадка завершена","Landing finished"},
                {"События активны","Events active"}, {"Ожидание посадки","Waiting for touchdown"}, {"Параметры применены","Parameters applied"}, {"Проверка ещё не выполнена","Not checked yet"},
                {"Нет активной высадки","No active landing"}, {"Параметры: OK; клиентская проверка нужна","Parameters OK; client test still needed"}, {"Параметры изменены другим модом/игрой","Parameters changed by another mod/game"},
                {"События появятся при следующей высадке. На Компании событий нет.","Events start on the next landing. No events at the Company."}, {"Компенсация риска: стоимость лома","Risk compensation: scrap value"}, {"Проверить параметры → журнал","Check parameters → log"},
                {"Тест на следующей высадке","Test on next landing"}, {"Назначить тестовое событие","Queue test event"}, {"Отменить тест","Cancel test"}, {"Назначено: ","Queued: "},
                {"[Риск] ","[Risk] "}, {"[Бонус] ","[Bonus] "}, {"День ","Day "}, {"Накал ","Intensity "}, {"Ошибка эффекта (см. журнал)","Effect error (see log)"}, {"Пропущено: подходящих дверей нет","Skipped: no suitable doors"},
                {"Пропущено: нет щитка/освещения","Skipped: no breaker/lights"}, {"Пропущено: слишком поздно","Skipped: too late"}, {"Завершено: свет уже был выключен","Finished: lights were already off"}, {"Выполнено: отключение отправлено","Done: blackout sent"},
                {"Пропущено: позднее время","Skipped: too late"}, {"Пропущено: внутри нет игроков","Skipped: nobody inside"}, {"Пропущено: нет безопасной вентиляции","Skipped: no safe vent"}, {"Пропущено: враг недоступен","Skipped: enemy unavailable"},
                {"Пропущено: лимит этого врага","Skipped: enemy type limit"}, {"Ошибка: спавн не подтверждён","Error: spawn not confirmed"}, {"Выполнено: дверей ","Done: door commands "}, {"Выполнено: спавнов ","Done: spawns "},
                {"Отключений: ","Blackouts: "}, {"; след. ","; next: "}, {"Десант: ","Swarm: "}, {"; ожидание ","; waiting "}, {" с"," s"}, {"Генерация лома: ","Scrap generation: "},
                {" · ловушек: "," · traps: "}, {"Спавнов врагов замечено: ","Observed enemy spawns: "}, {"ожидание","pending"}, {"да","yes"}});
            pairs.Sort((a, b) => b.Key.Length.CompareTo(a.Key.Length)); return pairs.ToArray();
        }
        private static readonly KeyValuePair<string, string>[] Texts = BuildTexts();
        /// <summary>
        /// Text in a language other than English is returned unchanged. Otherwise a whole-string
        /// match is tried first, and only then are substrings replaced in longest-first order,
        /// which translates composed texts such as a prefix followed by a number.
        /// </summary>
        public static string Text(string text, ModLanguage language)
        {
            if (language != ModLanguage.English) return text;
            foreach (var pair in Texts) if (text == pair.Key) return pair.Value;
            foreach (var pair in Texts) text = text.Replace(pair.Key, pair.Value);
            return text;
        }
    }
}
