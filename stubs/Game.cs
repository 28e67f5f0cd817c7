/*
 * Stand-in for the game's own types (global namespace and GameNetcodeStuff): the round, the level
 * and its generation, the ship clock, chat, terminal, ship systems, facility objects, enemies,
 * items and players. Not the game: each method does to the game's own state what the game would
 * (an RPC sets the fields it stands for, spawning puts a networked object in the world, level
 * generation uses the level's lists and multipliers), so the plug-in's results can be seen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public class Item : ScriptableObject
{
    public string itemName;
    public bool isScrap, twoHanded;
    public GameObject spawnPrefab;
    public int creditsWorth, minValue, maxValue;
    public float weight = 1f;
    public Vector3 restingRotation;
}

public class AllItemsList : ScriptableObject { public List<Item> itemsList = new(); }

public class SpawnableItemWithRarity
{
    public Item spawnableItem;
    public int rarity;
    public SpawnableItemWithRarity(Item item, int rarity) { spawnableItem = item; this.rarity = rarity; }
}

public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;
    public SpawnableEnemyWithRarity(EnemyType type, int rarity) { enemyType = type; this.rarity = rarity; }
}

public class IndoorMapHazardType : ScriptableObject { public GameObject prefabToSpawn; }
public class IndoorMapHazard { public IndoorMapHazardType hazardType; public AnimationCurve numberToSpawn; }

public class SelectableLevel : ScriptableObject
{
    public string PlanetName, sceneName;
    public bool spawnEnemiesAndScrap = true, lockedForDemo;
    public int minScrap, maxScrap, maxEnemyPowerCount, maxOutsideEnemyPowerCount;
    public List<SpawnableItemWithRarity> spawnableScrap = new();
    public List<SpawnableEnemyWithRarity> Enemies = new(), OutsideEnemies = new(), DaytimeEnemies = new();
    public IndoorMapHazard[] indoorMapHazards = Array.Empty<IndoorMapHazard>();
    public AnimationCurve enemySpawnChanceThroughoutDay = new(new Keyframe(0, 1)), outsideEnemySpawnChanceThroughDay = new(new Keyframe(0, 1));
    /// <summary>
    /// RadMech nests are placed on this level's landings.
    /// </summary>
    public int radMechNests;
}

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public bool canDie = true, destroyOnDeath, spawningDisabled, isOutsideEnemy, isDaytimeEnemy, requireNestObjectsToSpawn, hasSpawnedAtLeastOne;
    public float PowerLevel = 1;
    public int MaxCount = 4, numberSpawned;
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public bool isEnemyDead, daytimeEnemyLeaving, isOutside, ventAnimationFinished;
    public int enemyHP = 3;
    public NavMeshAgent agent;
    public Vector3 serverPosition;
    public GameObject[] allAINodes = Array.Empty<GameObject>();
    public void KillEnemy(bool destroy = false)
    {
        if (isEnemyDead) return;
        isEnemyDead = true;
        if (destroy && IsSpawned) NetworkObject.Despawn();
    }
    /// <summary>
    /// Ownership changes here only because the field is set. In Netcode for GameObjects,
    /// OwnerClientId has no public setter: ownership moves through NetworkObject.ChangeOwnership on
    /// the server, which also tells the clients.
    /// </summary>
    public void ChangeOwnershipOfEnemy(ulong newOwnerClientId) { NetworkObject.OwnerClientId = newOwnerClientId; }
    public void SetEnemyOutside(bool outside = false) { isOutside = outside; }
    public void GetAINodes() { allAINodes = GameObject.FindGameObjectsWithTag(isOutside ? "OutsideAINode" : "AINode"); }
    public void SyncPositionToClients() { serverPosition = transform.position; }
    public virtual void OnCollideWithPlayer(Collider other) { }
}

public class CrawlerAI : EnemyAI { }
public class SpringManAI : EnemyAI { }
public class SandSpiderAI : EnemyAI { }
public class HoarderBugAI : EnemyAI { }
public class PufferAI : EnemyAI { }
public class BlobAI : EnemyAI { }
public class NutcrackerEnemyAI : EnemyAI { }
public class JesterAI : EnemyAI { }
public class FlowermanAI : EnemyAI { }
public class MouthDogAI : EnemyAI { }
public class BaboonBirdAI : EnemyAI { }

public class MaskedPlayerEnemy : EnemyAI
{
    public PlayerControllerB mimickingPlayer;
    /// <summary>
    /// The mask kills the player, and the game turns the body into a new masked enemy.
    /// </summary>
    public void KillPlayerAnimationServerRpc(int playerObjectId)
    {
        var player = StartOfRound.Instance.allPlayerScripts[playerObjectId];
        if (player.isPlayerDead) return;
        player.isPlayerDead = true;
        var mimic = RoundManager.Instance.SpawnEnemyGameObject(player.transform.position, 0, -1, enemyType);
        if (mimic.TryGet(out var body)) body.GetComponent<MaskedPlayerEnemy>().mimickingPlayer = player;
        CreateMimicClientRpc(mimic, player.isInsideFactory, playerObjectId);
    }
    /// <summary>
    /// Empty in this stub, so the call does nothing. In Netcode, a client RPC invoked on the server
    /// is sent to the clients, and its body runs on each of them, the host included.
    /// </summary>
    public void CreateMimicClientRpc(NetworkObjectReference netObjectRef, bool inFactory, int playerKilled) { }
    public void TeleportMaskedEnemyClientRpc(Vector3 pos, bool setOutside) { transform.position = pos; isOutside = setOutside; }
}

public class EnemyAINestSpawnObject : MonoBehaviour { public EnemyType enemyType; }

public class Battery { public float charge = 1f; }

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public int scrapValue;
    public bool itemUsedUp, isInShipRoom, isHeld, isPocketed, hasHitGround;
    public Transform parentObject;
    public Battery insertedBattery;
    public void SetScrapValue(int setValueTo) { scrapValue = setValueTo; }
    /// <summary>
    /// A loose item falls to the ground at 10 m/s.
    /// </summary>
    private void Update()
    {
        if (isHeld || isPocketed || hasHitGround) return;
        var p = transform.position;
        p.y = Math.Max(0, p.y - 10f * Time.deltaTime);
        transform.position = p;
        hasHitGround = p.y <= 0;
    }
}

public class Shovel : GrabbableObject { }
public class KnifeItem : GrabbableObject { }
public class ShotgunItem : GrabbableObject { public int shellsLoaded; }
public class GunAmmo : GrabbableObject { }
public class WalkieTalkie : GrabbableObject { }
public class FlashlightItem : GrabbableObject { }

public class EndOfGameStats { public int daysSpent; }

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
    public GameObject settingsPanel, KeybindsPanel, PleaseConfirmChangesSettingsPanel;
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }
    public List<string> ChatMessageHistory = new();
    private void Awake() { Instance = this; }
    /// <summary>
    /// Sends a line to everyone's chat; here it is printed as CHAT text.
    /// </summary>
    public void AddTextToChatOnServer(string chatMessage, int playerId = -1)
    {
        ChatMessageHistory.Add(chatMessage);
        Console.WriteLine("CHAT " + chatMessage);
    }
}

public class MeteorShowers : MonoBehaviour
{
    public bool meteorsEnabled;
    public void SetStartMeteorShower() { meteorsEnabled = true; }
}

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance { get; private set; }
    public float globalTime, normalizedTimeOfDay, globalTimeSpeedMultiplier = 1f, timeUntilDeadline = 3240f, lengthOfHours = 60f;
    public int hour, numberOfHours = 12;
    public bool currentDayTimeStarted;
    public MeteorShowers MeteorWeather;
    private void Awake() { Instance = this; }
    /// <summary>
    /// The ship clock runs while landed; each new hour runs the hourly spawners.
    /// </summary>
    private void Update()
    {
        if (!currentDayTimeStarted) return;
        globalTime += Time.deltaTime * globalTimeSpeedMultiplier;
        timeUntilDeadline -= Time.deltaTime * globalTimeSpeedMultiplier;
        normalizedTimeOfDay = Math.Min(1f, globalTime / (lengthOfHours * numberOfHours));
        int now = (int)(globalTime / lengthOfHours);
        if (now > hour) { hour = now; RoundManager.Instance.AdvanceHour(); }
    }
    public void SyncTimeClientRpc(float time, int deadline) { globalTime = time; timeUntilDeadline = deadline; }
}

public class BreakerBox : NetworkBehaviour { public bool isPowerOn = true; public int leversSwitchedOff; }

public class DoorLock : NetworkBehaviour
{
    public bool isLocked = true;
    public void UnlockDoorSyncWithServer() { isLocked = false; }
}

public class TerminalAccessibleObject : NetworkBehaviour
{
    public bool isBigDoor = true;
    private bool isDoorOpen;
    public void SetDoorOpenServerRpc(bool open) { isDoorOpen = open; }
}

public class EnemyVent : NetworkBehaviour
{
    public Transform floorNode;
    public bool occupied, ventIsOpen;
    public void OpenVentClientRpc() { ventIsOpen = true; }
}

public class EntranceTeleport : NetworkBehaviour
{
    public bool isEntranceToBuilding;
    public Transform entrancePoint;
}

public class ShipLights : NetworkBehaviour
{
    public bool areLightsOn = true;
    /// <summary>
    /// Both RPCs are plain method calls that run at once in this process, as do the other RPCs in
    /// this file, which skip the send step that BuyItemsServerRpc imitates. In Netcode, a server
    /// RPC called on a client runs only on the server, and a client RPC called on the server runs
    /// on the clients once its message arrives.
    /// </summary>
    public void SetShipLightsServerRpc(bool setLightsOn) { SetShipLightsClientRpc(setLightsOn); }
    public void SetShipLightsClientRpc(bool setLightsOn) { areLightsOn = setLightsOn; }
}

public class ShipTeleporter : NetworkBehaviour
{
    /// <summary>
    /// Beams the first living player outside the ship back into it.
    /// </summary>
    public void PressTeleportButtonServerRpc()
    {
        var player = StartOfRound.Instance.allPlayerScripts.FirstOrDefault(p => p.isPlayerControlled && !p.isPlayerDead && !p.isInHangarShipRoom);
        if (player == null) return;
        player.isInsideFactory = false; player.isInHangarShipRoom = true;
        player.transform.position = StartOfRound.Instance.shipLandingPosition.position;
    }
}

public class ItemDropship : NetworkBehaviour { private List<int> itemsToDeliver = new(); }

public class PlayerPhysicsRegion : MonoBehaviour { public Transform physicsTransform; public Collider physicsCollider; }
public class VehicleController : NetworkBehaviour { public PlayerPhysicsRegion physicsRegion; }

public class Terminal : NetworkBehaviour
{
    public Item[] buyableItemsList = Array.Empty<Item>();
    public int[] itemSalesPercentages = Array.Empty<int>();
    public int groupCredits, numberOfItemsInDropship;
    public List<int> orderedItemsFromTerminal = new();
    public bool terminalInUse;
    public void BeginUsingTerminal() { SetTerminalInUseServerRpc(true); }
    public void SetTerminalInUseServerRpc(bool inUse) { terminalInUse = inUse; }
    public void KickOffTerminalClientRpc() { terminalInUse = false; }
    /// <summary>
    /// The order joins the terminal's list and the credits become the buyer's new balance.
    /// </summary>
    public void BuyItemsServerRpc(int[] boughtItems, int newGroupCredits, int numItemsInShip)
    {
        if (SendToHost(() => BuyItemsServerRpc(boughtItems, newGroupCredits, numItemsInShip))) return;
        orderedItemsFromTerminal.AddRange(boughtItems);
        SyncGroupCreditsClientRpc(newGroupCredits, numItemsInShip);
    }
    public void SyncGroupCreditsClientRpc(int newGroupCredits, int numItemsInShip) { groupCredits = newGroupCredits; numberOfItemsInDropship = numItemsInShip; }
}
