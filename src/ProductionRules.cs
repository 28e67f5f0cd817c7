/*
 * Host-side round rules. Changes applies setter edits that it can undo later. CompactSummary packs
 * event names into at most two coloured chat lines. CrossZoneEnemies spawns enemies on a timer
 * into the other zone: types from the level's outside list come in through facility vents, and
 * facility types appear outdoors. Each one is relocated two frames after it spawns. EscapeSystem
 * warps facility enemies, one at a time, to a free building entrance. The Harmony patches read
 * both tracked sets to keep those enemies owned by the host and to block the game's own outdoor
 * spawning during a swap. Reset must run between rounds to despawn tracked enemies and rewind the
 * timers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

namespace HostEventsChat {
  /// <summary>
  /// Each Set applies a value and keeps a way to put the original back. ChangedFields counts only
  /// the calls whose value actually differed.
  /// </summary>
  internal sealed class Changes {
    readonly List<Action> undo = new();
    readonly Dictionary<string, Func<bool>> checks = new();
    public int ChangedFields { get; private set; }
    public void Set<T>(string key, Func<T> get, Action<T> set, T value) {
      var original = get();
      if (!EqualityComparer<T>.Default.Equals(original, value)) ChangedFields++;
      set(value);
      // The undo reverts only when the field still holds the value set here, so a later edit made
      // by other code is left alone.
      undo.Add(() => { if (EqualityComparer<T>.Default.Equals(get(), value)) set(original); });
      // The checks are keyed, so setting the same key twice keeps only the newest check, while
      // both undo steps stay in the list.
      checks[key] = () => EqualityComparer<T>.Default.Equals(get(), value);
    }
    /// <summary>
    /// True while every keyed field still holds the value set for it. It is also true when nothing
    /// has been set.
    /// </summary>
    public bool Valid() { return checks.Values.All(f => f()); }
    /// <summary>
    /// Undo steps run newest first, so a field set twice ends at its first original value.
    /// </summary>
    public void Restore() { for (var i = undo.Count - 1; i >= 0; i--) undo[i](); undo.Clear(); checks.Clear(); }
  }

  public static class CompactSummary {
    /// <summary>
    /// Counted in plain characters before the colour tags are added, so the sent strings are longer
    /// than this.
    /// </summary>
    public const int Limit = 48;
    public static string[] FormatEvents(IEnumerable<EventDef> events, int landingNumber, ModLanguage language) {
      var ordered = events.ToArray();
      // Maps each cleaned name to the highest Danger among events that share that name, so
      // duplicates take the worst colour.
      var colors = ordered.GroupBy(e => Clean(Localization.Name(e, language)), StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Max(e => e.Danger), StringComparer.OrdinalIgnoreCase);
      return Format(ordered.Select(e => Localization.Name(e, language)), landingNumber, language == ModLanguage.English)
        .Select(line => {
          // The page text after the "] " prefix is the cleaned names joined by "; ", so each token
          // matches a colours key. A "+N" overflow token has no key and falls back to cyan.
          var pre = line.IndexOf("] ", StringComparison.Ordinal) + 2;
          var prefix = line.Substring(0, pre);
          var items = line.Substring(pre).Split(new[] { "; " }, StringSplitOptions.None);
          return Tint(prefix, "#7ADCE8") + string.Join(Tint("; ", "#7ADCE8"), items.Select(token => colors.TryGetValue(token, out var danger) ? DangerText(token, danger) : Tint(token, "#7ADCE8")));
        }).ToArray();
    }
    public static string Tint(string text, string color) { return "<color=" + color + ">" + text + "</color>"; }
    static string DangerText(string text, int danger) {
      // Danger 3 shows as dark text on a highlight, 1 as yellow and 0 as green. Any other value is
      // red.
      if (danger == 3) return "<mark=#D6C7E0C0>" + Tint(text, "#17121C") + "</mark>";
      return Tint(text, danger == 1 ? "#FFD36A" : danger == 0 ? "#78DF86" : "#FF6868");
    }
    /// <summary>
    /// Packs names greedily into at most two lines of Limit characters. Blank names are dropped,
    /// and of duplicates only the first is kept, ignoring case. With no names left it returns an
    /// empty array.
    /// </summary>
    public static string[] Format(IEnumerable<string> names, int landingNumber = 0, bool english = false) {
      var prefix = (landingNumber > 0 ? string.Format(english ? "[Events {0}] " : "[Ивенты {0}] ", landingNumber) : (english ? "[Events] " : "[Ивенты] "));
      var clean = names.Select(Clean).Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
      if (clean.Length == 0) return Array.Empty<string>();
      var pages = new List<string>();
      var index = 0;
      // On the second line, each candidate must also leave room for "; +N", where N counts the
      // names after it. With 20 names, line two stops once nothing more fits and ends with
      // something like "; +12".
      for (var page = 0; page < 2 && index < clean.Length; page++) {
        var value = prefix;
        while (index < clean.Length) {
          var candidate = value + (value == prefix ? "" : "; ") + clean[index];
          var remaining = clean.Length - index - 1;
          var suffix = page == 1 && remaining > 0 ? string.Format("; +{0}", remaining) : "";
          if (candidate.Length + suffix.Length > Limit) break;
          value = candidate;
          index++;
        }
        // The reserved suffix space means this count still fits, because it equals the remaining
        // count checked for the last accepted name.
        if (page == 1 && index < clean.Length) value += string.Format("; +{0}", clean.Length - index);
        pages.Add(value);
      }
      return pages.ToArray();
    }
    static string Clean(string value) {
      // Removes markup tags and [playerNumN] placeholders, then control characters except
      // whitespace, then runs of whitespace.
      var text = Regex.Replace(value ?? "", "<[^>]*>|\\[playerNum[0-9]+\\]", "");
      text = new string(text.Where(c => !char.IsControl(c) || char.IsWhiteSpace(c)).ToArray());
      text = Regex.Replace(text, "\\s+", " ").Trim();
      var starts = StringInfo.ParseCombiningCharacters(text);
      // Longer text is cut at the last text-element start at or before index 21, so a combining
      // sequence is never split. A 30-letter ASCII name becomes 21 letters plus "…".
      if (text.Length <= 22) return text;
      var end = 0;
      foreach (var start in starts) {
        if (start > 21) break;
        end = start;
      }
      return text.Substring(0, end) + "…";
    }
  }

  internal static class ContractRules {
    static readonly HashSet<string> targets = new(StringComparer.OrdinalIgnoreCase) { "Hoarding bug", "Centipede", "Bunker Spider", "Crawler", "Flowerman", "Nutcracker", "Masked", "Butler", "Maneater", "Puffer", "MouthDog", "Baboon hawk" };
    /// <summary>
    /// The name match ignores case, and the enemy must be killable and not leaving.
    /// </summary>
    public static bool Eligible(string name, bool canDie, bool leaving) { return canDie && !leaving && targets.Contains(name); }
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so a destroyed enemy counts only if it destroys on death
    /// and its health is at or below 0.
    /// </summary>
    public static bool Killed(bool dead, bool destroy, bool destroysOnDeath, int health) { return dead || destroy && destroysOnDeath && health <= 0; }
  }

  internal sealed class CrossZoneEnemies {
    readonly Plugin plugin;
    readonly RoundEncounters encounters;
    public bool Active { get; private set; }
    /// <summary>
    /// Maps each spawned enemy to true when its destination is outside. The Harmony patches read
    /// this through Contains.
    /// </summary>
    readonly Dictionary<EnemyAI, bool> moved = new();
    EnemyType[] indoor = Array.Empty<EnemyType>(), outdoor = Array.Empty<EnemyType>();
    /// <summary>
    /// total caps spawns for the round; relocated counts only the relocations that succeeded.
    /// </summary>
    int tier, total, relocated;
    /// <summary>
    /// Elapsed-time marks for the next inside and outside spawn attempts; Reset restores them to 45
    /// and 75.
    /// </summary>
    float nextInside = 45, nextOutside = 75;
    System.Random rng = new(0);
    public CrossZoneEnemies(Plugin owner, RoundEncounters spawns) { plugin = owner; encounters = spawns; }
    public bool Contains(EnemyAI enemy) { return Active && moved.ContainsKey(enemy); }
    public bool DestinationOutside(EnemyAI enemy) { bool b; return moved.TryGetValue(enemy, out b) && b; }
    public void Begin(SelectableLevel level, int difficulty, int seed) {
      Active = true; tier = difficulty; rng = new System.Random(seed);
      // Pools are seeded with the given seed and filtered to enabled types with rarity above zero
      // that SwapRules allows into the other zone.
      indoor = level.OutsideEnemies.Where(e => e.rarity > 0 && e.enemyType != null && !e.enemyType.spawningDisabled && SwapRules.IntoFacility(e.enemyType.enemyName)).Select(e => e.enemyType).Distinct().ToArray();
      outdoor = level.Enemies.Where(e => e.rarity > 0 && e.enemyType != null && !e.enemyType.spawningDisabled && SwapRules.IntoOutside(e.enemyType.enemyName)).Select(e => e.enemyType).Distinct().ToArray();
    }
    public void Tick(float elapsed) {
      // The spawn cap is 12 + 6 × tier, so tier 2 allows 24. Spawning also stops after 0.82 of the
      // day.
      if (!Active || total >= 12 + tier * 6 || TimeOfDay.Instance.normalizedTimeOfDay > .82f) return;
      // If 180 seconds pass without one successful relocation, the Director is asked to replace
      // the active swap event.
      if (elapsed > 180 && relocated == 0) {
        var active = plugin.Director.Active.FirstOrDefault(e => e.Definition.Kind == "swap");
        if (active != null) plugin.Director.ReplaceRuntime(active, "no valid cross-zone spawns");
        return;
      }
      // A failed attempt retries after 5 seconds. A success waits 40, 28 or 18 seconds inside (45,
      // 30 or 20 outside) for tiers 1, 2 and above.
      if (elapsed >= nextInside) { nextInside = elapsed + 5; if (Spawn(false)) nextInside = elapsed + (tier == 1 ? 40 : tier == 2 ? 28 : 18); }
      if (elapsed >= nextOutside) { nextOutside = elapsed + 5; if (Spawn(true)) nextOutside = elapsed + (tier == 1 ? 45 : tier == 2 ? 30 : 20); }
    }
    bool Spawn(bool outside) {
      // Caps the live enemies already bound for this side: 3, 5 or 7 outside and 2, 3 or 4 inside,
      // by tier. Destroyed enemies test false and are not counted.
      var cap = outside ? (tier == 1 ? 3 : tier == 2 ? 5 : 7) : (tier == 1 ? 2 : tier == 2 ? 3 : 4);
      if (moved.Count(e => e.Key && !e.Key.isEnemyDead && e.Value == outside) >= cap) return false;
      var pool = outside ? outdoor : indoor;
      if (pool.Length == 0) return false;
      var type = pool[rng.Next(pool.Length)];
      var rm = RoundManager.Instance;
      Vector3 position;
      EnemyVent vent = null;
      if (outside) {
        if (!encounters.OutdoorPoint(rng, out position, 30f, rm.GetLayermaskForEnemySizeLimit(type, false, -1))) return false;
      } else {
        vent = encounters.SafeVent(rm, 22);
        // The vent floor must have navmesh within 2 units, a clear capsule above it, and a
        // complete path to some inside node more than 10 units away.
        if (vent == null || !NavMesh.SamplePosition(vent.floorNode.position, out var hit, 2f, -1)) return false;
        position = hit.position;
        if (Vector3.Distance(position, vent.floorNode.position) > 2f ||
            Physics.CheckCapsule(position + Vector3.up * .7f, position + Vector3.up * 1.6f, .55f, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) return false;
        var route = rm.insideAINodes.FirstOrDefault(n => Vector3.Distance(n.transform.position, position) > 10);
        var path = new NavMeshPath();
        if (route == null || !NavMesh.CalculatePath(position, route.transform.position, -1, path) || path.status != NavMeshPathStatus.PathComplete) return false;
      }
      var reference = rm.SpawnEnemyGameObject(position, 0, -1, type);
      if (!reference.TryGet(out var net)) return false;
      var enemy = net.GetComponent<EnemyAI>();
      moved[enemy] = outside;
      // Power and spawn counts go to the outside or inside totals according to the type's own
      // flag, not to where it was placed.
      if (type.isOutsideEnemy) {
        type.numberSpawned++;
        type.hasSpawnedAtLeastOne = true;
        rm.currentOutsideEnemyPower += type.PowerLevel;
        rm.currentOutsideEnemyPowerNoDeaths += type.PowerLevel;
      } else RoundEncounters.CountEnemy(rm, type);
      // Marks the vent as used and opens it on clients.
      if (vent != null) { encounters.RecordVent(vent); vent.OpenVentClientRpc(); }
      total++;
      // Runs on StartOfRound, and the coroutine checks Active before touching the enemy.
      StartOfRound.Instance.StartCoroutine(RelocateAfterStart(enemy, position, outside));
      return true;
    }
    IEnumerator RelocateAfterStart(EnemyAI enemy, Vector3 position, bool outside) {
      // Waits two frames, so these overrides come after the spawned enemy's first frames.
      yield return null;
      yield return null;
      if (!Active || enemy == null || !enemy.IsSpawned) yield break;
      // Takes host ownership, switches the zone flag, reloads AI nodes for that zone, then warps
      // the agent.
      enemy.ChangeOwnershipOfEnemy(NetworkManager.Singleton.LocalClientId);
      enemy.SetEnemyOutside(outside);
      enemy.GetAINodes();
      enemy.agent.enabled = true;
      // On a failed warp the enemy is untracked and despawned, and every active swap event logs an
      // audit error.
      if (!enemy.agent.Warp(position)) {
        foreach (var active in plugin.Director.Active.Where(e => e.Definition.Kind == "swap")) plugin.Audit.Error(active.Definition.Id, "SWAP_WARP_FAILED");
        plugin.LogWarning("SWAP_WARP_FAILED type=" + enemy.enemyType.enemyName);
        moved.Remove(enemy);
        enemy.NetworkObject.Despawn();
        yield break;
      }
      enemy.ventAnimationFinished = true;
      enemy.transform.position = position;
      enemy.serverPosition = position + Vector3.one * 2;
      // Masked enemies are moved through their own teleport RPC; other enemies sync their
      // position.
      if (enemy is MaskedPlayerEnemy masked) masked.TeleportMaskedEnemyClientRpc(position, outside);
      else enemy.SyncPositionToClients();
      // Sets these fields to the new position too, when they exist as Vector3; types without them
      // are skipped.
      foreach (var name in new[] { "meshContainerPosition", "meshContainerTarget" }) {
        var field = AccessTools.Field(enemy.GetType(), name);
        if (field?.FieldType == typeof(Vector3)) field.SetValue(enemy, position);
      }
      plugin.LogInfo(string.Format("ZONE_SWAP type={0} destination={1} object={2}", enemy.enemyType.enemyName, outside ? "outside" : "inside", enemy.NetworkObjectId));
      relocated++;
      plugin.Audit.ObserveKind("swap", "relocated=" + relocated, true);
    }
    public void Reset() {
      Active = false;
      // Despawns only when this is the host and the enemy is still spawned. The seed and tier stay
      // until the next Begin.
      foreach (var enemy in moved.Keys.ToArray()) if (enemy && enemy.IsSpawned && Plugin.IsHost) enemy.NetworkObject.Despawn();
      moved.Clear();
      indoor = outdoor = Array.Empty<EnemyType>();
      nextInside = 45; nextOutside = 75; total = 0; relocated = 0;
    }
  }

  [HarmonyPatch]
  internal static class SwapOutdoorPopulationPatch {
    static IEnumerable<MethodBase> TargetMethods() {
      return new[] { AccessTools.Method(typeof(RoundManager), "SpawnEnemiesOutside"), AccessTools.Method(typeof(RoundManager), "SpawnWeedEnemies") };
    }
    /// <summary>
    /// Skips the game's outdoor and weed spawning only on the host while a cross-zone swap is
    /// active; elsewhere the original runs.
    /// </summary>
    static bool Prefix() { return !Plugin.IsHost || (object)Plugin.Instance == null || !Plugin.Instance.Director.CrossZones.Active; }
  }

  internal static class EconomyRules {
    /// <summary>
    /// Half the amount, rounded down, and never negative: paying 301 gives back 150.
    /// </summary>
    public static int Cashback(int paid) { return Math.Max(0, paid) / 2; }
    /// <summary>
    /// Intensity is clamped to 0 to 1, so the bounty runs from 120 to 240; 0.5 gives 180.
    /// </summary>
    public static int Bounty(float intensity) { return 120 + (int)(120 * Math.Min(1, Math.Max(0, intensity))); }
  }

  internal sealed class EscapeSystem {
    readonly HashSet<EnemyAI> escaped = new();
    readonly Plugin plugin;
    float nextScan, nextEscape = 90;
    public bool Active;
    /// <summary>
    /// Holds the escaped enemy whose collision handler is running, set and restored by
    /// EscapeCollisionScopePatch; null outside those calls.
    /// </summary>
    [ThreadStatic]
    internal static EnemyAI CollisionEnemy;
    public EscapeSystem(Plugin owner) { plugin = owner; }
    public bool Contains(EnemyAI enemy) { return Active && escaped.Contains(enemy); }
    public void Tick(RoundManager rm, float elapsed, float intensity) {
      // Scans every 2 seconds. Each scan first takes back host ownership of living escaped
      // enemies.
      if (!Active || elapsed < nextScan) return;
      nextScan = elapsed + 2;
      foreach (var escapee in escaped.Where(e => e != null && !e.isEnemyDead).ToArray()) if (escapee.OwnerClientId != NetworkManager.Singleton.LocalClientId) escapee.ChangeOwnershipOfEnemy(NetworkManager.Singleton.LocalClientId);
      // The first escape comes at 90 seconds, then one every 45 at most. The count is capped at 3
      // + floor(3 × intensity), so an intensity of 0.7 allows 5.
      if (elapsed < nextEscape || escaped.Count >= 3 + (int)(intensity * 3)) return;
      var players = StartOfRound.Instance.allPlayerScripts.Where(p => p != null && p.isPlayerControlled && !p.isPlayerDead && !p.isInsideFactory).ToArray();
      if (players.Length == 0) return;
      // Picks the first building entrance that is more than 14 units from every living player
      // outdoors, then samples navmesh within 8 units of it.
      var entrance = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>().Where(e => e.isEntranceToBuilding && e.entrancePoint != null)
        .FirstOrDefault(e => players.All(p => Vector3.Distance(p.transform.position, e.entrancePoint.position) > 14));
      if (entrance == null || !NavMesh.SamplePosition(entrance.entrancePoint.position, out var target, 8, -1)) return;
      var enemy = rm.SpawnedEnemies.FirstOrDefault(e => e != null && !e.isEnemyDead && !e.isOutside && !escaped.Contains(e) && Supported(e) && e.agent != null);
      if (enemy == null) return;
      enemy.ChangeOwnershipOfEnemy(NetworkManager.Singleton.LocalClientId);
      // If ownership did not pass to this client, the attempt is dropped until the next scan.
      if (!enemy.IsOwner) return;
      var original = enemy.transform.position;
      enemy.SetEnemyOutside(true);
      enemy.agent.enabled = true;
      // A failed warp undoes the outside flag, so the enemy stays an ordinary indoor one.
      if (!enemy.agent.Warp(target.position)) { enemy.SetEnemyOutside(false); return; }
      enemy.transform.position = target.position;
      enemy.serverPosition = original;
      enemy.SyncPositionToClients();
      foreach (var name in new[] { "meshContainerPosition", "meshContainerTarget" }) {
        var field = AccessTools.Field(enemy.GetType(), name);
        if (field?.FieldType == typeof(Vector3)) field.SetValue(enemy, target.position);
      }
      escaped.Add(enemy);
      nextEscape = elapsed + 45;
      plugin.PublishNotice(plugin.T("[Ивент] Кто-то вышел наружу", "[Event] Something escaped"));
      plugin.LogInfo(string.Format("ESCAPED type={0} id={1}", enemy.enemyType.enemyName, enemy.NetworkObjectId));
      plugin.Audit.ObserveKind("escape", "warped_outside=" + escaped.Count, true);
    }
    static bool Supported(EnemyAI e) { return e is CrawlerAI || e is SpringManAI || e is SandSpiderAI || e is HoarderBugAI || e is PufferAI || e is BlobAI || e is NutcrackerEnemyAI || e is JesterAI || e is FlowermanAI; }
    public void Reset() { escaped.Clear(); Active = false; nextScan = 0; nextEscape = 90; CollisionEnemy = null; }
    internal static bool IsEscaped(EnemyAI enemy) {
      // Only the host treats an enemy as escaped, and it does so when either active system tracks
      // it.
      return Plugin.IsHost && (object)Plugin.Instance != null && (Plugin.Instance.Director.Escapes.Contains(enemy) || Plugin.Instance.Director.CrossZones.Contains(enemy));
    }
  }

  [HarmonyPatch(typeof(EnemyAI), "ChangeOwnershipOfEnemy")]
  internal static class EscapeOwnershipPatch {
    /// <summary>
    /// Any ownership transfer of a tracked enemy is redirected to this host, which undoes transfers
    /// the game would make.
    /// </summary>
    static void Prefix(EnemyAI __instance, ref ulong newOwnerClientId) { if (EscapeSystem.IsEscaped(__instance)) newOwnerClientId = NetworkManager.Singleton.LocalClientId; }
  }

  [HarmonyPatch]
  internal static class EscapeCollisionScopePatch {
    static IEnumerable<MethodBase> TargetMethods() {
      return new[] { typeof(CrawlerAI), typeof(SpringManAI), typeof(SandSpiderAI), typeof(HoarderBugAI), typeof(BlobAI), typeof(PufferAI), typeof(NutcrackerEnemyAI), typeof(JesterAI), typeof(FlowermanAI), typeof(MouthDogAI), typeof(BaboonBirdAI), typeof(MaskedPlayerEnemy) }
        .Select(t => AccessTools.Method(t, "OnCollideWithPlayer")).Where(m => m != null).Distinct();
    }
    /// <summary>
    /// Saves the previous value in __state before marking the current enemy, so nested collision
    /// calls restore correctly.
    /// </summary>
    static void Prefix(EnemyAI __instance, out EnemyAI __state) {
      __state = EscapeSystem.CollisionEnemy;
      if (EscapeSystem.IsEscaped(__instance)) EscapeSystem.CollisionEnemy = __instance;
    }
    /// <summary>
    /// Restores the saved enemy even if the handler throws, then returns the exception so it still
    /// propagates.
    /// </summary>
    static Exception Finalizer(Exception __exception, EnemyAI __state) { EscapeSystem.CollisionEnemy = __state; return __exception; }
  }
}
