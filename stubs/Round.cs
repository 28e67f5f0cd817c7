/*
 * Stand-in for the game's round (StartOfRound, RoundManager) and players (GameNetcodeStuff). Not the
 * game: StartGame loads the current moon with the map seed and lands, LoadNewLevel builds a flat
 * facility and spawns scrap and hazards from the level's lists and multipliers, the hourly
 * spawners spawn an enemy from the level's lists, and ShipLeave takes off back to orbit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using Random = System.Random;

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public SelectableLevel[] levels = Array.Empty<SelectableLevel>();
    public SelectableLevel currentLevel;
    public bool inShipPhase = true, shipHasLanded, beganLoadingNewLevel, travellingToNewLevel;
    public int randomMapSeed = 1234, collidersAndRoomMaskAndDefault = 2305;
    public EndOfGameStats gameStats = new();
    public PlayerControllerB[] allPlayerScripts = Array.Empty<PlayerControllerB>();
    public Collider shipInnerRoomBounds;
    public AllItemsList allItemsList;
    public Transform shipLandingPosition;
    private void Awake() { Instance = this; }
    /// <summary>
    /// Pulls the lever: loads the current moon with the map seed, lands and starts the clock.
    /// </summary>
    public void StartGame()
    {
        if (!inShipPhase || travellingToNewLevel) return;
        beganLoadingNewLevel = true; inShipPhase = false;
        RoundManager.Instance.LoadNewLevel(randomMapSeed, currentLevel);
        beganLoadingNewLevel = false; shipHasLanded = true;
        var time = TimeOfDay.Instance;
        time.globalTime = 0; time.hour = 0; time.normalizedTimeOfDay = 0; time.currentDayTimeStarted = true;
        if (currentLevel.spawnEnemiesAndScrap) RoundManager.Instance.AdvanceHour();
    }
    /// <summary>
    /// Takes off: the moon is unloaded, the crew is back in the ship and a day has passed.
    /// </summary>
    public void ShipLeave()
    {
        if (!shipHasLanded) return;
        shipHasLanded = false; inShipPhase = true; TimeOfDay.Instance.currentDayTimeStarted = false;
        RoundManager.Instance.UnloadLevel();
        foreach (var p in allPlayerScripts) { p.isPlayerDead = false; p.isInsideFactory = false; p.isInHangarShipRoom = true; p.transform.position = shipLandingPosition.position; }
        gameStats.daysSpent++;
        randomMapSeed = new Random(randomMapSeed).Next(1, 100000000);
    }
    public void ChangeLevelClientRpc(int levelID, int newGroupCreditsAmount)
    {
        travellingToNewLevel = true;
        var terminal = FindObjectOfType<Terminal>();
        if (terminal != null) terminal.groupCredits = newGroupCreditsAmount;
        StartCoroutine(Travel(levelID));
    }
    private IEnumerator Travel(int levelID)
    {
        for (int frame = 0; frame < 30; frame++) yield return null;
        currentLevel = levels[levelID]; travellingToNewLevel = false;
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }
    public SelectableLevel currentLevel;
    public float scrapValueMultiplier = 1f, scrapAmountMultiplier = 1f;
    public float currentEnemyPower, currentEnemyPowerNoDeaths, currentOutsideEnemyPower, currentOutsideEnemyPowerNoDeaths;
    public int totalScrapValueInLevel, currentEnemySpawnIndex;
    public bool powerOffPermanently;
    public List<EnemyAI> SpawnedEnemies = new();
    public EnemyVent[] allEnemyVents = Array.Empty<EnemyVent>();
    public GameObject[] insideAINodes = Array.Empty<GameObject>();
    public List<EnemyAINestSpawnObject> enemyNestSpawnObjects = new();
    public List<Animator> allPoweredLightsAnimators = new();
    public List<int> enemySpawnTimes = new();
    readonly List<GameObject> levelObjects = new();
    Random rng = new(0);
    private void Awake() { Instance = this; }

    public void LoadNewLevel(int randomSeed, SelectableLevel newLevel)
    {
        currentLevel = newLevel; rng = new Random(randomSeed);
        if (!newLevel.spawnEnemiesAndScrap) return;
        GameContent.BuildFacility(this, levelObjects, newLevel);
        SpawnScrapInLevel();
        SpawnMapObjects();
    }
    /// <summary>
    /// Scrap count and values follow the level's range, the scrap list's rarities and both
    /// multipliers; the values are then sent to the clients.
    /// </summary>
    public void SpawnScrapInLevel()
    {
        var pool = currentLevel.spawnableScrap.Where(s => s.rarity > 0 && s.spawnableItem?.spawnPrefab != null).ToList();
        int count = pool.Count == 0 ? 0 : (int)(rng.Next(currentLevel.minScrap, currentLevel.maxScrap + 1) * scrapAmountMultiplier);
        var references = new List<NetworkObjectReference>(); var values = new List<int>();
        for (int i = 0; i < count; i++)
        {
            int ticket = rng.Next(pool.Sum(s => s.rarity));
            var item = pool.First(s => (ticket -= s.rarity) < 0).spawnableItem;
            var obj = Instantiate(item.spawnPrefab, insideAINodes[rng.Next(insideAINodes.Length)].transform.position, Quaternion.identity);
            obj.GetComponent<NetworkObject>().Spawn();
            var grab = obj.GetComponent<GrabbableObject>();
            grab.SetScrapValue((int)(rng.Next(item.minValue, item.maxValue + 1) * scrapValueMultiplier));
            references.Add(new NetworkObjectReference(grab.NetworkObject)); values.Add(grab.scrapValue);
        }
        totalScrapValueInLevel = values.Sum();
        SyncScrapValuesClientRpc(references.ToArray(), values.ToArray());
    }
    public void SyncScrapValuesClientRpc(NetworkObjectReference[] spawnedScrap, int[] allScrapValue)
    {
        for (int i = 0; i < spawnedScrap.Length; i++)
            if (spawnedScrap[i].TryGet(out var obj)) obj.GetComponent<GrabbableObject>().scrapValue = allScrapValue[i];
    }
    /// <summary>
    /// Each hazard's curve, read at a seeded point, gives how many of it stand in the facility.
    /// </summary>
    public void SpawnMapObjects()
    {
        foreach (var hazard in currentLevel.indoorMapHazards)
            for (int n = (int)hazard.numberToSpawn.Evaluate((float)rng.NextDouble()); n > 0; n--)
            {
                var obj = Instantiate(hazard.hazardType.prefabToSpawn, insideAINodes[rng.Next(insideAINodes.Length)].transform.position + new Vector3(2, 0, 2), Quaternion.identity);
                obj.GetComponent<NetworkObject>().Spawn(true); levelObjects.Add(obj);
            }
    }
    public void SwitchPower(bool on)
    {
        foreach (var box in FindObjectsOfType<BreakerBox>()) box.isPowerOn = on;
    }
    public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        var type = enemyType ?? currentLevel.Enemies[enemyNumber].enemyType;
        var obj = Instantiate(type.enemyPrefab, spawnPosition, Quaternion.Euler(0, yRot, 0));
        obj.GetComponent<NetworkObject>().Spawn(true);
        var enemy = obj.GetComponent<EnemyAI>();
        enemy.enemyType = type; enemy.isOutside = type.isOutsideEnemy;
        SpawnedEnemies.Add(enemy);
        return new NetworkObjectReference(enemy.NetworkObject);
    }
    public int GetLayermaskForEnemySizeLimit(EnemyType enemyType, bool outside = false, int mask = -1) => -1;
    /// <summary>
    /// A new hour: the indoor, outdoor, daytime and weed spawners run.
    /// </summary>
    internal void AdvanceHour()
    {
        PlotOutEnemiesForNextHour(); SpawnEnemiesOutside(); SpawnDaytimeEnemiesOutside(); SpawnWeedEnemies();
    }
    public void PlotOutEnemiesForNextHour()
    {
        enemySpawnTimes.Add((int)TimeOfDay.Instance.globalTime);
        SpawnFrom(currentLevel.Enemies, currentLevel.enemySpawnChanceThroughoutDay, currentLevel.maxEnemyPowerCount, false, insideAINodes);
    }
    public void SpawnEnemiesOutside() => SpawnFrom(currentLevel.OutsideEnemies, currentLevel.outsideEnemySpawnChanceThroughDay, currentLevel.maxOutsideEnemyPowerCount, true, GameObject.FindGameObjectsWithTag("OutsideAINode"));
    public void SpawnDaytimeEnemiesOutside() => SpawnFrom(currentLevel.DaytimeEnemies, currentLevel.outsideEnemySpawnChanceThroughDay, int.MaxValue, true, GameObject.FindGameObjectsWithTag("OutsideAINode"));
    /// <summary>
    /// The moons here grow no weeds, so nothing spawns.
    /// </summary>
    public void SpawnWeedEnemies() { }
    /// <summary>
    /// The curve's value at this time of day, rounded at random, is how many enemies come; each is
    /// drawn by rarity among the types still within their count and the power budget.
    /// </summary>
    void SpawnFrom(List<SpawnableEnemyWithRarity> list, AnimationCurve chance, int budget, bool outside, GameObject[] nodes)
    {
        if (nodes.Length == 0) return;
        for (int n = (int)(chance.Evaluate(TimeOfDay.Instance.normalizedTimeOfDay) + rng.NextDouble()); n > 0; n--)
        {
            float power = outside ? currentOutsideEnemyPower : currentEnemyPower;
            var pool = list.Where(e => e.rarity > 0 && e.enemyType != null && !e.enemyType.spawningDisabled && !e.enemyType.requireNestObjectsToSpawn &&
                e.enemyType.numberSpawned < e.enemyType.MaxCount && power + e.enemyType.PowerLevel <= budget).ToList();
            if (pool.Count == 0) return;
            int ticket = rng.Next(pool.Sum(e => e.rarity));
            var type = pool.First(e => (ticket -= e.rarity) < 0).enemyType;
            SpawnEnemyGameObject(nodes[rng.Next(nodes.Length)].transform.position, 0, -1, type);
            type.numberSpawned++; type.hasSpawnedAtLeastOne = true;
            if (outside) { currentOutsideEnemyPower += type.PowerLevel; currentOutsideEnemyPowerNoDeaths += type.PowerLevel; }
            else { currentEnemyPower += type.PowerLevel; currentEnemyPowerNoDeaths += type.PowerLevel; }
        }
    }
    /// <summary>
    /// Leaving the moon removes its facility, enemies and the scrap left outside the ship.
    /// </summary>
    internal void UnloadLevel()
    {
        foreach (var enemy in SpawnedEnemies.Where(e => e && e.IsSpawned)) enemy.NetworkObject.Despawn();
        foreach (var item in FindObjectsOfType<GrabbableObject>().Where(i => !i.isInShipRoom && !i.isHeld && i.IsSpawned)) item.NetworkObject.Despawn();
        foreach (var obj in levelObjects) Destroy(obj);
        levelObjects.Clear(); SpawnedEnemies.Clear(); enemyNestSpawnObjects.Clear(); allPoweredLightsAnimators.Clear(); enemySpawnTimes.Clear();
        allEnemyVents = Array.Empty<EnemyVent>(); insideAINodes = Array.Empty<GameObject>();
        currentEnemyPower = currentEnemyPowerNoDeaths = currentOutsideEnemyPower = currentOutsideEnemyPowerNoDeaths = 0;
        foreach (var level in StartOfRound.Instance.levels)
            foreach (var e in level.Enemies.Concat(level.OutsideEnemies).Concat(level.DaytimeEnemies)) { e.enemyType.numberSpawned = 0; e.enemyType.hasSpawnedAtLeastOne = false; }
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId;
        public bool isPlayerControlled = true, isPlayerDead, isInsideFactory, isInHangarShipRoom = true, inSpecialInteractAnimation;
        public EnemyAI inAnimationWithEnemy;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public Camera gameplayCamera;
        public float carryWeight = 1f;
        /// <summary>
        /// The item goes into the first free slot and its weight onto the carry weight.
        /// </summary>
        public void GrabObjectServerRpc(NetworkObjectReference grabbedObject)
        {
            if (SendToHost(() => GrabObjectServerRpc(grabbedObject))) return;
            int slot = Array.IndexOf(ItemSlots, null);
            if (slot < 0 || !grabbedObject.TryGet(out var obj) || obj.GetComponent<GrabbableObject>() is not GrabbableObject item || item.isHeld) return;
            ItemSlots[slot] = item; item.isHeld = true; item.hasHitGround = false;
            carryWeight += Math.Max(0, item.itemProperties.weight - 1f);
        }
        /// <summary>
        /// The item leaves the hand where it is and falls from there.
        /// </summary>
        public void SetObjectAsNoLongerHeld(bool droppedInElevator, bool droppedInShipRoom, Vector3 targetFloorPosition, GrabbableObject dropObject, int floorYRot = -1)
        {
            int slot = Array.IndexOf(ItemSlots, dropObject);
            if (slot >= 0) ItemSlots[slot] = null;
            dropObject.isHeld = false; dropObject.isPocketed = false; dropObject.hasHitGround = false; dropObject.isInShipRoom = droppedInShipRoom;
            carryWeight = Math.Max(1f, carryWeight - Math.Max(0, dropObject.itemProperties.weight - 1f));
        }
    }
}
