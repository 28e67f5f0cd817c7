/*
 * Host-side spawning for round events. An "only" mode keeps spawning one chosen enemy type from
 * vents far from players on a timed tick. Networked props and outside enemies are placed at
 * outdoor nav points away from the ship, players and entrances, tools are dropped indoors, and
 * turrets are parented onto Spring enemies near players. Every networked object spawned here goes
 * into one list, so Reset can despawn them together. Prepare should run before TickOnly, because
 * the cap and interval are measured against the baseline it stores. The tick methods take elapsed
 * round seconds and throttle themselves through next-time fields.
 */
namespace HostEventsChat;

using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using Unity.Netcode;

internal sealed class RoundEncounters
{
    /// <summary>
    /// Every NetworkObject spawned here (props and turrets). New outdoor placements also keep their
    /// distance from these, and Reset despawns them.
    /// </summary>
    private readonly List<NetworkObject> spawnedProps = new();
    /// <summary>
    /// NetworkObjectIds of enemies that already carry a turret, so each enemy gets at most one and
    /// the total can be capped at four.
    /// </summary>
    private readonly HashSet<ulong> armed = new();
    private readonly Plugin plugin;
    private readonly VentRotation vents = new VentRotation();
    /// <summary>
    /// Elapsed-time thresholds before which TickOnly and TickArmed do nothing. Both are zero after
    /// Reset, so the first eligible tick runs at once.
    /// </summary>
    private float nextOnlySpawn, nextArmScan;
    private int onlySpawns;
    /// <summary>
    /// Tier of the only event. Tier 3 waits 90 s instead of 45 s, and higher tiers allow a larger
    /// spawn total.
    /// </summary>
    private int onlyTier = 1;
    /// <summary>
    /// Created on first use in SafeVent and nulled in Reset, so each round reseeds it.
    /// </summary>
    private System.Random ventRandom;
    private int baselineBudget;
    private AnimationCurve baselineRate;

    /// <summary>
    /// Stores the level's baseline enemy power budget and spawn-chance curve. TickOnly subtracts
    /// this budget from the current maximum, and uses the live curve when no baseline curve is
    /// stored.
    /// </summary>
    public void Prepare(int budget, AnimationCurve rate) { baselineBudget = budget; baselineRate = rate; }

    public EnemyType OnlyEnemy { get; private set; }
    public bool OnlyActive => OnlyEnemy != null;

    public RoundEncounters(Plugin owner) { plugin = owner; }

    /// <summary>
    /// Searches every level's inside, outside and daytime enemy lists. Returns the first type whose
    /// name matches case-insensitively, has a prefab and is not spawn-disabled, or null if none
    /// does. A type listed in several levels is harmless because the first match wins.
    /// </summary>
    public static EnemyType FindEnemy(string name) =>
        StartOfRound.Instance.levels.SelectMany(l => l.Enemies.Concat(l.OutsideEnemies).Concat(l.DaytimeEnemies))
            .Select(e => e.enemyType)
            .FirstOrDefault(e => e != null && e.enemyPrefab != null && !e.spawningDisabled &&
                string.Equals(e.enemyName, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns the first indoor hazard prefab whose name contains target (case-insensitive) and
    /// that carries a NetworkObject, so it can be network-spawned. Returns null when none matches.
    /// </summary>
    public static GameObject FindTrap(string target) =>
        StartOfRound.Instance.levels.Where(l => l.indoorMapHazards != null).SelectMany(l => l.indoorMapHazards)
            .Where(h => h?.hazardType?.prefabToSpawn != null).Select(h => h.hazardType.prefabToSpawn)
            .FirstOrDefault(p => p.name.IndexOf(target, StringComparison.OrdinalIgnoreCase) >= 0 &&
                p.GetComponent<NetworkObject>() != null);

    /// <summary>
    /// Resets the type's spawn counters so the MaxCount check starts from zero. Raises MaxCount
    /// through changes to at least 8 + intensity*12 (intensity 0.5 gives 14), and never lowers a
    /// higher existing value.
    /// </summary>
    public void SetOnly(EnemyType type, Changes changes, float intensity, int tier = 1)
    {
        OnlyEnemy = type; onlyTier = tier;
        type.numberSpawned = 0; type.hasSpawnedAtLeastOne = false;
        changes.Set("enemy.MaxCount." + type.enemyName, () => type.MaxCount, v => type.MaxCount = v,
            Math.Max(type.MaxCount, 8 + (int)(intensity * 12f)));
    }

    public void TickOnly(RoundManager rm, float elapsed, float intensity)
    {
        // Nothing happens until 45 s into the round (90 s for tier 3) and until the next scheduled
        // attempt.
        if (OnlyEnemy == null || elapsed < (onlyTier == 3 ? 90f : 45f) || elapsed < nextOnlySpawn) return;
        // The 4 s retry is scheduled before any check that can bail out, so a late day, a full cap
        // or a missing vent is retried every 4 s. A successful spawn overwrites this with the
        // longer interval below.
        nextOnlySpawn = elapsed + 4f;
        // No new spawns after 82% of the day.
        if (TimeOfDay.Instance.normalizedTimeOfDay > 0.82f) return;
        float rate = rm.currentLevel.enemySpawnChanceThroughoutDay.Evaluate(
            TimeOfDay.Instance.normalizedTimeOfDay);
        // The cap comes from EventBalance, using the power budget above the stored baseline and
        // the enemy's power level.
        int cap = EventBalance.OnlyCap(onlyTier, intensity,
            rm.currentLevel.maxEnemyPowerCount - baselineBudget, OnlyEnemy.PowerLevel);
        // Counts every living inside enemy of any type against the cap, not only the chosen type.
        int alive = rm.SpawnedEnemies.Count(e => e != null && !e.isEnemyDead &&
            !e.enemyType.isOutsideEnemy && !e.enemyType.isDaytimeEnemy);
        // Three limits stop a spawn: living inside enemies at the cap, the event's own total, or
        // the type's MaxCount. The event total is 8/16/24 by tier plus intensity*8, so tier 2 at
        // intensity 0.5 allows 20.
        if (alive >= cap || onlySpawns >=
            (onlyTier == 1 ? 8 : onlyTier == 2 ? 16 : 24) + (int)(intensity * 8f) ||
            OnlyEnemy.numberSpawned >= OnlyEnemy.MaxCount) return;
        // Needs a vent at least 18 units from every living player.
        EnemyVent vent = SafeVent(rm, 18f);
        if (vent == null) return;
        var reference = rm.SpawnEnemyGameObject(vent.floorNode.position, vent.floorNode.eulerAngles.y, 0, OnlyEnemy);
        if (!reference.TryGet(out NetworkObject networkObject)) return;
        // Adds the new enemy to the type's counters and to the round's inside power totals.
        CountEnemy(rm, OnlyEnemy);
        // Records this vent with the current time in the rotation that SafeVent picks from.
        RecordVent(vent);
        vent.OpenVentClientRpc();
        onlySpawns++;
        // The next attempt waits an interval that EventBalance derives from the live curve value
        // and the baseline curve value. With no baseline, the live rate is passed for both.
        nextOnlySpawn = elapsed + EventBalance.OnlyInterval(onlyTier, rate,
            baselineRate?.Evaluate(TimeOfDay.Instance.normalizedTimeOfDay) ?? rate);
        plugin.LogInfo($"ONLY_SPAWN type={OnlyEnemy.enemyName} count={onlySpawns} cap={cap} object={networkObject.NetworkObjectId} vent={vent.GetInstanceID()} pos={vent.floorNode.position}");
        plugin.Audit.ObserveKind("only", $"native_spawns={onlySpawns}", true);
    }

    /// <summary>
    /// Returns null unless at least one living player is inside the factory. Candidates are
    /// unoccupied vents with a floor node, at least distance from every living player, and with no
    /// living enemy within 8 units. VentRotation picks among their instance IDs, and the matching
    /// vent is returned, or null if it picks none.
    /// </summary>
    public EnemyVent SafeVent(RoundManager rm, float distance)
    {
        PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts.Where(p =>
            p != null && p.isPlayerControlled && !p.isPlayerDead).ToArray();
        if (!players.Any(p => p.isInsideFactory)) return null;
        EnemyVent[] candidates = rm.allEnemyVents.Where(v => v != null && v.floorNode != null && !v.occupied &&
            players.All(p => Vector3.Distance(p.transform.position, v.floorNode.position) >= distance) &&
            !rm.SpawnedEnemies.Any(e => e != null && !e.isEnemyDead &&
                Vector3.Distance(e.transform.position, v.floorNode.position) < 8f)).ToArray();
        // Seeded from the map seed mixed with a fixed constant, so picks follow the round's map
        // seed.
        ventRandom ??= new System.Random(StartOfRound.Instance.randomMapSeed ^ 20903);
        int? selected = vents.Pick(candidates.Select(v => v.GetInstanceID()), Time.time, ventRandom);
        return selected == null ? null : candidates.First(v => v.GetInstanceID() == selected.Value);
    }

    public void RecordVent(EnemyVent vent)
    {
        vents.Record(vent.GetInstanceID(), Time.time);
    }

    /// <summary>
    /// Bookkeeping for a spawned inside enemy: the type's counters plus both inside power totals.
    /// </summary>
    public static void CountEnemy(RoundManager rm, EnemyType type)
    {
        type.numberSpawned++; type.hasSpawnedAtLeastOne = true;
        rm.currentEnemyPower += type.PowerLevel;
        rm.currentEnemyPowerNoDeaths += type.PowerLevel;
    }

    /// <summary>
    /// Places up to amount copies of prefab near random outside AI nodes. Each try adds a random
    /// offset of up to 9 units per horizontal axis and snaps to the NavMesh within 4 units. Gives
    /// up after amount*30 tries, so the result can be smaller than amount; 0 when no nodes exist.
    /// </summary>
    public int SpawnOutdoor(RoundManager rm, GameObject prefab, int amount, int seed)
    {
        System.Random rng = new System.Random(seed);
        List<Vector3> points = new List<Vector3>();
        EntranceTeleport[] entrances = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>();
        PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts.Where(p => p != null && p.isPlayerControlled && !p.isPlayerDead).ToArray();
        GameObject[] nodes = GameObject.FindGameObjectsWithTag("OutsideAINode");
        if (nodes.Length == 0) return 0;
        for (int a = 0; a < amount * 30 && points.Count < amount; a++)
        {
            Vector3 start = nodes[rng.Next(nodes.Length)].transform.position;
            Vector3 offset = new Vector3((float)(rng.NextDouble() * 18 - 9), 0, (float)(rng.NextDouble() * 18 - 9));
            if (!NavMesh.SamplePosition(start + offset, out NavMeshHit sample, 4, NavMesh.AllAreas)) continue;
            Vector3 p = sample.position;
            // Rejects points within 24 of the ship, 18 of a living player, 12 of an entrance, or 4
            // of any point or prop already placed.
            if (Vector3.Distance(p, StartOfRound.Instance.shipLandingPosition.position) < 24 ||
                players.Any(q => Vector3.Distance(p, q.transform.position) < 18) ||
                entrances.Any(e => e.entrancePoint != null && Vector3.Distance(p, e.entrancePoint.position) < 12) ||
                points.Any(q => Vector3.Distance(p, q) < 4) ||
                spawnedProps.Any(q => q != null && Vector3.Distance(p, q.transform.position) < 4)) continue;
            // Needs ground within 7 units below a point 3 above, with a near-flat normal (y at
            // least 0.8). The prop then sits 0.03 above the hit.
            if (!Physics.Raycast(p + Vector3.up * 3, Vector3.down, out RaycastHit hit, 7,
                StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore) || hit.normal.y < .8f) continue;
            GameObject instance = UnityEngine.Object.Instantiate(prefab, hit.point + Vector3.up * .03f,
                Quaternion.Euler(0, rng.Next(360), 0));
            NetworkObject networkObject = instance.GetComponent<NetworkObject>();
            // A prefab without a NetworkObject is destroyed, and the try counts as failed.
            if (networkObject == null) { UnityEngine.Object.Destroy(instance); continue; }
            // points only grows on a successful spawn, so its count is the return value.
            networkObject.Spawn(true); spawnedProps.Add(networkObject); points.Add(hit.point);
        }
        return points.Count;
    }

    /// <summary>
    /// Tries 60 random outside AI nodes, each snapped to the NavMesh within 4 units using mask (-1
    /// allows all areas). Returns the first node at least shipDistance from the ship, 24 from any
    /// living player, 14 from an entrance and 10 from any tracked prop. Unlike SpawnOutdoor there
    /// is no random offset, and point stays default on failure.
    /// </summary>
    public bool OutdoorPoint(System.Random rng, out Vector3 point, float shipDistance = 28f, int mask = -1)
    {
        point = default;
        GameObject[] nodes = GameObject.FindGameObjectsWithTag("OutsideAINode");
        if (nodes.Length == 0) return false;
        PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts.Where(p =>
            p != null && p.isPlayerControlled && !p.isPlayerDead).ToArray();
        EntranceTeleport[] entrances = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>();
        for (int a = 0; a < 60; a++)
        {
            Vector3 candidate = nodes[rng.Next(nodes.Length)].transform.position;
            if (!NavMesh.SamplePosition(candidate, out NavMeshHit hit, 4, mask)) continue;
            candidate = hit.position;
            if (Vector3.Distance(candidate, StartOfRound.Instance.shipLandingPosition.position) < shipDistance ||
                players.Any(p => Vector3.Distance(p.transform.position, candidate) < 24) ||
                entrances.Any(e => e.entrancePoint != null && Vector3.Distance(e.entrancePoint.position, candidate) < 14) ||
                spawnedProps.Any(p => p != null && Vector3.Distance(p.transform.position, candidate) < 10)) continue;
            point = candidate;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Uses the same flat-ground test and placement as SpawnOutdoor, but at a given position and
    /// yaw. Returns false when there is no such ground or the prefab lacks a NetworkObject.
    /// </summary>
    public bool PropAt(GameObject prefab, Vector3 position, float rotation = 0)
    {
        if (!Physics.Raycast(position + Vector3.up * 3, Vector3.down, out RaycastHit hit, 7,
            StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore) ||
            hit.normal.y < .8f) return false;
        GameObject instance = UnityEngine.Object.Instantiate(prefab,
            hit.point + Vector3.up * .03f, Quaternion.Euler(0, rotation, 0));
        NetworkObject networkObject = instance.GetComponent<NetworkObject>();
        if (networkObject == null) { UnityEngine.Object.Destroy(instance); return false; }
        networkObject.Spawn(true); spawnedProps.Add(networkObject); return true;
    }

    /// <summary>
    /// Spawns up to requested enemies of type. Stops early once the living count of that type
    /// reaches aliveCap, or when any placement or spawn fails.
    /// </summary>
    public int SpawnOutsideEnemy(RoundManager rm, EnemyType type, int requested, int seed, int aliveCap)
    {
        System.Random rng = new System.Random(seed);
        int spawned = 0;
        for (int a = 0; a < requested; a++)
        {
            int alive = rm.SpawnedEnemies.Count(e => e != null && !e.isEnemyDead && e.enemyType == type);
            if (alive >= aliveCap) break;
            // When the level has a nest for this type, the enemy spawns at the nest and only one
            // spawns per call. A living player within 24 of the nest ends the call.
            EnemyAINestSpawnObject nest = rm.enemyNestSpawnObjects.FirstOrDefault(n =>
                n != null && n.enemyType == type);
            // Without a nest, a type that requires nests ends the call. Otherwise OutdoorPoint
            // must find a spot at least 30 from the ship, using the enemy's size layer mask.
            Vector3 position;
            if (nest != null)
            {
                position = nest.transform.position;
                if (StartOfRound.Instance.allPlayerScripts.Any(p => p != null && p.isPlayerControlled &&
                    !p.isPlayerDead && Vector3.Distance(p.transform.position, position) < 24)) break;
            }
            else if (type.requireNestObjectsToSpawn || !OutdoorPoint(rng, out position, 30f,
                rm.GetLayermaskForEnemySizeLimit(type))) break;
            var reference = rm.SpawnEnemyGameObject(position, 0, -1, type);
            if (!reference.TryGet(out NetworkObject networkObject)) break;
            // Counted into the outside power totals, unlike CountEnemy, which updates the inside
            // ones.
            type.numberSpawned++; type.hasSpawnedAtLeastOne = true;
            rm.currentOutsideEnemyPower += type.PowerLevel;
            rm.currentOutsideEnemyPowerNoDeaths += type.PowerLevel;
            spawned++;
            plugin.LogInfo($"EVENT_OUTSIDE type={type.enemyName} object={networkObject.NetworkObjectId} pos={position}");
            if (nest != null) break;
        }
        return spawned;
    }

    /// <summary>
    /// Spawns amount random items from the allowed tool names, each 0.3 above a random inside AI
    /// node, with no spacing checks. Each item is registered with plugin.Weights under "tools".
    /// Returns 0 when no allowed item exists or the level has no inside nodes.
    /// </summary>
    public int SpawnTools(RoundManager rm, int amount, int seed)
    {
        string[] allowed = { "Shovel", "Flashlight", "Pro-flashlight", "Walkie-talkie", "Lockpicker",
            "Extension ladder", "Stun grenade" };
        Item[] items = StartOfRound.Instance.allItemsList.itemsList.Where(i => i != null && i.spawnPrefab != null &&
            allowed.Contains(i.itemName, StringComparer.OrdinalIgnoreCase) && i.spawnPrefab.GetComponent<NetworkObject>() != null).ToArray();
        if (items.Length == 0 || rm.insideAINodes.Length == 0) return 0;
        System.Random rng = new System.Random(seed);
        int spawned = 0;
        for (int a = 0; a < amount; a++)
        {
            Item item = items[rng.Next(items.Length)];
            Vector3 position = rm.insideAINodes[rng.Next(rm.insideAINodes.Length)].transform.position + Vector3.up * .3f;
            GameObject instance = UnityEngine.Object.Instantiate(item.spawnPrefab, position, Quaternion.Euler(item.restingRotation));
            instance.GetComponent<NetworkObject>().Spawn();
            plugin.Weights.Extra(instance.GetComponent<GrabbableObject>(), "tools"); spawned++;
        }
        return spawned;
    }

    public void TickArmed(RoundManager rm, float elapsed)
    {
        // From 30 s into the round, scans every 5 s, and only if a turret prefab can be found.
        if (elapsed < 30 || elapsed < nextArmScan) return;
        nextArmScan = elapsed + 5; GameObject turret = FindTrap("Turret");
        if (turret == null) return;
        EnemyAI[] springs = rm.SpawnedEnemies.Where(e => e != null && !e.isEnemyDead &&
            e.enemyType.enemyName == "Spring" && e.IsSpawned).ToArray();
        foreach (EnemyAI enemy in springs)
        {
            NetworkObject parent = enemy.GetComponent<NetworkObject>();
            // Skips enemies already armed and stops once four are armed. Also skips when every
            // living player is more than 18 away, which includes the case of no living players,
            // since All on an empty set is true.
            if (armed.Contains(parent.NetworkObjectId) || armed.Count >= 4 ||
                !StartOfRound.Instance.allPlayerScripts.Where(p => p != null && p.isPlayerControlled && !p.isPlayerDead)
                    .All(p => Vector3.Distance(p.transform.position, enemy.transform.position) > 18)) continue;
            // The turret spawns 2.35 above the enemy and is parented keeping its world position,
            // so it rides along. If parenting is refused, the turret is despawned and the enemy
            // stays unarmed for a later scan.
            NetworkObject child = UnityEngine.Object.Instantiate(turret,
                enemy.transform.position + Vector3.up * 2.35f, Quaternion.identity).GetComponent<NetworkObject>();
            child.Spawn(true);
            if (!child.TrySetParent(parent, true)) { child.Despawn(); plugin.LogWarning("MOBILE_TURRET parent rejected"); continue; }
            spawnedProps.Add(child); armed.Add(parent.NetworkObjectId);
            plugin.LogInfo($"MOBILE_TURRET parent={parent.NetworkObjectId} child={child.NetworkObjectId}");
            plugin.Audit.ObserveKind("mobile_turrets", $"network_parented={armed.Count}", true);
        }
    }

    /// <summary>
    /// Despawns tracked objects only on the host and only if they are still spawned. Restores the
    /// only type's spawn counters and clears all per-round state, including vent history and the
    /// seeded RNG.
    /// </summary>
    public void Reset()
    {
        foreach (NetworkObject networkObject in spawnedProps)
            if (networkObject != null && networkObject.IsSpawned && Plugin.IsHost) networkObject.Despawn();
        if (OnlyEnemy != null) { OnlyEnemy.numberSpawned = 0; OnlyEnemy.hasSpawnedAtLeastOne = false; }
        spawnedProps.Clear(); armed.Clear(); OnlyEnemy = null; nextOnlySpawn = 0;
        nextArmScan = 0; onlySpawns = 0; vents.Reset(); ventRandom = null;
        baselineBudget = 0; baselineRate = null;
    }
}
