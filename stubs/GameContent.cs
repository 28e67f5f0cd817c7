/*
 * Stand-in for the game's content, shared by the example and the tests: three moons (the company,
 * Experimentation with every enemy the catalogue names and RadMech nests, Assurance with a few and
 * RadMech listed but no nests), their enemy types, scrap (one- and two-handed), the tools the
 * plug-in names, Landmine and Turret hazards, the ship with terminal, lights, teleporter and
 * dropship, and four players, the host first. BuildFacility lays out a landing's flat facility: vents, AI nodes inside and out, the
 * entrance, a breaker box, locked doors, big doors and powered lights.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public static class GameContent
{
    /// <summary>
    /// Where the facility stands, far from the ship at the origin.
    /// </summary>
    public static readonly Vector3 Facility = new(500, 0, 500);

    static T Spawned<T>(string name, Vector3 position, List<GameObject> into = null) where T : Component
    {
        var obj = new GameObject(name);
        obj.transform.position = position;
        // This stub's Spawn only numbers and registers the object, so it works before any host is
        // started. In Netcode for GameObjects, Spawn throws unless the NetworkManager is listening
        // as server or host, and clients can only create objects whose prefab is registered with
        // the NetworkManager.
        obj.AddComponent<NetworkObject>().Spawn();
        into?.Add(obj);
        return obj.AddComponent<T>();
    }
    static GameObject Prefab<T>(string name) where T : Component
    {
        // GameObject.Prefab is not a Unity method. In Unity, prefabs are assets made in the editor
        // and then referenced or loaded, and Instantiate copies them.
        var prefab = GameObject.Prefab(name);
        prefab.AddComponent<NetworkObject>();
        prefab.AddComponent<T>();
        return prefab;
    }
    static Item Item<T>(string name, bool scrap, bool twoHanded, float weight, int credits, int min, int max) where T : GrabbableObject
    {
        var item = new Item { name = name, itemName = name, isScrap = scrap, twoHanded = twoHanded, weight = weight, creditsWorth = credits, minValue = min, maxValue = max };
        item.spawnPrefab = Prefab<T>(name);
        item.spawnPrefab.GetComponent<GrabbableObject>().itemProperties = item;
        return item;
    }
    static EnemyType Enemy<T>(string name, float power, bool canDie = true, bool outside = false) where T : EnemyAI
    {
        var type = new EnemyType { name = name, enemyName = name, PowerLevel = power, canDie = canDie, isOutsideEnemy = outside, requireNestObjectsToSpawn = name == "RadMech" };
        type.enemyPrefab = Prefab<T>(name);
        var ai = type.enemyPrefab.GetComponent<EnemyAI>();
        ai.enemyType = type; ai.agent = type.enemyPrefab.AddComponent<UnityEngine.AI.NavMeshAgent>();
        return type;
    }
    static IndoorMapHazard Hazard(string name, float least, float most)
    {
        var type = new IndoorMapHazardType { name = name, prefabToSpawn = GameObject.Prefab(name) };
        type.prefabToSpawn.AddComponent<NetworkObject>();
        return new IndoorMapHazard { hazardType = type, numberToSpawn = new AnimationCurve(new Keyframe(0, least), new Keyframe(1, most)) };
    }

    /// <summary>
    /// Builds the game in orbit over the first moon with enemies, with its NetworkManager.
    /// </summary>
    public static void Build()
    {
        var network = new GameObject("NetworkManager");
        UnityEngine.Object.DontDestroyOnLoad(network);
        network.AddComponent<NetworkManager>();

        var bug = Enemy<HoarderBugAI>("Hoarding bug", 1); var centipede = Enemy<EnemyAI>("Centipede", 1); var spider = Enemy<SandSpiderAI>("Bunker Spider", 2);
        var blob = Enemy<BlobAI>("Blob", 1, false); var crawler = Enemy<CrawlerAI>("Crawler", 1); var bracken = Enemy<FlowermanAI>("Flowerman", 3);
        var spring = Enemy<SpringManAI>("Spring", 1, false); var masked = Enemy<MaskedPlayerEnemy>("Masked", 1); var nutcracker = Enemy<NutcrackerEnemyAI>("Nutcracker", 1);
        var jester = Enemy<JesterAI>("Jester", 3, false); var butler = Enemy<EnemyAI>("Butler", 2); var maneater = Enemy<EnemyAI>("Maneater", 2); var puffer = Enemy<PufferAI>("Puffer", 1);
        var dog = Enemy<MouthDogAI>("MouthDog", 2, true, true); var hawk = Enemy<BaboonBirdAI>("Baboon hawk", 0.5f, true, true);
        var giant = Enemy<EnemyAI>("ForestGiant", 3, false, true); var radMech = Enemy<EnemyAI>("RadMech", 3, false, true);

        var scrap = new[] { Item<GrabbableObject>("Brass bell", true, false, 1.08f, 0, 48, 80), Item<GrabbableObject>("Magnifying glass", true, false, 1.1f, 0, 44, 60),
            Item<GrabbableObject>("Large axle", true, true, 1.16f, 0, 36, 56), Item<GrabbableObject>("Cash register", true, true, 1.8f, 0, 80, 160), Item<GrabbableObject>("Stop sign", true, false, 1.21f, 0, 20, 50) };
        var tools = new[] { Item<WalkieTalkie>("Walkie-talkie", false, false, 1f, 12, 0, 0), Item<FlashlightItem>("Flashlight", false, false, 1f, 15, 0, 0),
            Item<Shovel>("Shovel", false, false, 1.08f, 30, 0, 0), Item<GrabbableObject>("Lockpicker", false, false, 1.16f, 20, 0, 0), Item<FlashlightItem>("Pro-flashlight", false, false, 1.05f, 25, 0, 0),
            Item<GrabbableObject>("Stun grenade", false, false, 1.05f, 30, 0, 0), Item<GrabbableObject>("Extension ladder", false, true, 1f, 60, 0, 0) };
        var mines = Hazard("Landmine", 2, 5); var turrets = Hazard("TurretContainer", 1, 2);
        List<SpawnableEnemyWithRarity> Rarity(int rarity, params EnemyType[] types) => types.Select(t => new SpawnableEnemyWithRarity(t, t == bug ? rarity * 3 : rarity)).ToList();

        var company = new SelectableLevel { name = "CompanyBuildingLevel", PlanetName = "71 Gordion", sceneName = "CompanyBuilding", spawnEnemiesAndScrap = false };
        var experimentation = new SelectableLevel
        {
            name = "ExperimentationLevel", PlanetName = "41 Experimentation", sceneName = "Level1Experimentation", minScrap = 10, maxScrap = 14,
            maxEnemyPowerCount = 8, maxOutsideEnemyPowerCount = 8, radMechNests = 2,
            spawnableScrap = scrap.Select(i => new SpawnableItemWithRarity(i, i.twoHanded ? 20 : 30)).ToList(),
            Enemies = Rarity(10, bug, centipede, spider, blob, crawler, bracken, spring, masked, nutcracker, jester, butler, maneater, puffer),
            OutsideEnemies = Rarity(20, dog, hawk, giant, radMech), indoorMapHazards = new[] { mines, turrets }
        };
        var assurance = new SelectableLevel
        {
            name = "AssuranceLevel", PlanetName = "220 Assurance", sceneName = "Level2Assurance", minScrap = 8, maxScrap = 12,
            maxEnemyPowerCount = 6, maxOutsideEnemyPowerCount = 6,
            spawnableScrap = scrap.Take(4).Select(i => new SpawnableItemWithRarity(i, 25)).ToList(),
            Enemies = Rarity(10, bug, blob, crawler, spring, masked), OutsideEnemies = Rarity(20, dog, hawk, radMech), indoorMapHazards = new[] { mines, turrets }
        };

        var start = Spawned<StartOfRound>("StartOfRound", Vector3.zero);
        start.levels = new[] { company, experimentation, assurance };
        start.currentLevel = experimentation;
        start.shipLandingPosition = new GameObject("ShipLandingPosition").transform;
        // A bare Collider is added and then given bounds by assignment. In Unity, Collider is
        // abstract, so a concrete one such as BoxCollider must be added, and bounds is read-only
        // and follows the collider's shape and transform.
        var room = new GameObject("ShipInnerRoom").AddComponent<Collider>();
        room.bounds = new Bounds(new Vector3(0, 1, 0), new Vector3(12, 4, 12));
        start.shipInnerRoomBounds = room;
        start.allItemsList = new AllItemsList { itemsList = scrap.Concat(tools).ToList() };
        start.allPlayerScripts = Enumerable.Range(0, 4).Select(i =>
        {
            var player = Spawned<PlayerControllerB>("Player" + i, new Vector3(i, 0, 0));
            // Ownership is set by assignment here. In Netcode, OwnerClientId cannot be set from
            // user code: a player object gets its owner through SpawnAsPlayerObject or
            // ChangeOwnership.
            player.NetworkObject.OwnerClientId = (ulong)i; player.playerClientId = (ulong)i;
            player.gameplayCamera = player.gameObject.AddComponent<Camera>();
            return player;
        }).ToArray();
        Spawned<RoundManager>("RoundManager", Vector3.zero).currentLevel = experimentation;
        var time = Spawned<TimeOfDay>("TimeOfDay", Vector3.zero);
        time.MeteorWeather = new GameObject("MeteorWeather").AddComponent<MeteorShowers>();
        time.MeteorWeather.gameObject.SetActive(false);
        Spawned<HUDManager>("HUDManager", Vector3.zero);
        var terminal = Spawned<Terminal>("Terminal", new Vector3(3, 0, 3));
        terminal.buyableItemsList = tools; terminal.itemSalesPercentages = tools.Select(_ => 100).ToArray(); terminal.groupCredits = 60;
        Spawned<ShipLights>("ShipLights", Vector3.zero);
        Spawned<ShipTeleporter>("Teleporter", new Vector3(-3, 0, 3));
        Spawned<ItemDropship>("ItemDropship", new Vector3(0, 0, -20));
        new GameObject("QuickMenu").AddComponent<QuickMenuManager>();
        foreach (var tool in new[] { tools[2], tools[1], tools[0] })
        {
            var obj = UnityEngine.Object.Instantiate(tool.spawnPrefab, new Vector3(2, 0, -2), Quaternion.identity);
            obj.GetComponent<NetworkObject>().Spawn();
            var item = obj.GetComponent<GrabbableObject>(); item.isInShipRoom = true; item.hasHitGround = true; item.insertedBattery = new Battery();
        }
    }

    /// <summary>
    /// Lays out the facility and the moon's outdoor nodes for one landing; every object goes into
    /// objects so that leaving removes it.
    /// </summary>
    internal static void BuildFacility(RoundManager rm, List<GameObject> objects, SelectableLevel level)
    {
        GameObject Node(string tag, Vector3 position) { var node = new GameObject(tag) { tag = tag }; node.transform.position = position; objects.Add(node); return node; }
        var inside = new List<GameObject>();
        for (int x = -2; x <= 2; x++) for (int z = -2; z <= 2; z++) inside.Add(Node("AINode", Facility + new Vector3(x * 15, 0, z * 15)));
        rm.insideAINodes = inside.ToArray();
        for (int ring = 1; ring <= 3; ring++) for (int a = 0; a < 8; a++)
            Node("OutsideAINode", new Vector3(Mathf.Cos(a * Mathf.PI / 4 + ring) * (10 + 30 * ring), 0, Mathf.Sin(a * Mathf.PI / 4 + ring) * (10 + 30 * ring)));
        rm.allEnemyVents = Enumerable.Range(0, 8).Select(a =>
        {
            var vent = Spawned<EnemyVent>("Vent", Facility + new Vector3(Mathf.Cos(a * Mathf.PI / 4) * 40, 0, Mathf.Sin(a * Mathf.PI / 4) * 40), objects);
            vent.floorNode = vent.transform; return vent;
        }).ToArray();
        var main = Spawned<EntranceTeleport>("EntranceTeleportA", new Vector3(0, 0, -80), objects);
        main.isEntranceToBuilding = true; main.entrancePoint = main.transform;
        var back = Spawned<EntranceTeleport>("EntranceTeleportA(inside)", Facility + new Vector3(0, 0, -45), objects);
        back.entrancePoint = back.transform;
        Spawned<BreakerBox>("BreakerBox", Facility + new Vector3(45, 0, 0), objects);
        for (int i = 0; i < 3; i++) Spawned<DoorLock>("SteelDoor", Facility + new Vector3(-20 + i * 20, 0, 10), objects);
        for (int i = 0; i < 2; i++) Spawned<TerminalAccessibleObject>("BigDoor", Facility + new Vector3(-10 + i * 20, 0, -20), objects).SetDoorOpenServerRpc(i == 1);
        for (int i = 0; i < 4; i++) { var light = new GameObject("PoweredLight").AddComponent<Animator>(); objects.Add(light.gameObject); rm.allPoweredLightsAnimators.Add(light); }
        var mech = level.OutsideEnemies.Select(e => e.enemyType).FirstOrDefault(t => t.enemyName == "RadMech");
        for (int i = 0; i < level.radMechNests && mech != null; i++)
        {
            var nest = new GameObject("RadMechNest").AddComponent<EnemyAINestSpawnObject>();
            nest.enemyType = mech; nest.transform.position = new Vector3(i == 0 ? -100 : 100, 0, 100);
            objects.Add(nest.gameObject); rm.enemyNestSpawnObjects.Add(nest);
        }
    }
}
