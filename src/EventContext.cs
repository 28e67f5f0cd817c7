/*
 * Takes a snapshot of the crew's situation for event selection: living players, the items they own
 * and where those items are, usable weapons, radios and lights, and what the terminal could still
 * deliver or sell. Items are counted once each, in pockets first, then in the ship or in a
 * vehicle. Shop counts read the terminal's order list and the dropship's pending queue.
 * ActiveEvent carries per-round state for one chosen event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using Unity.Netcode;

namespace HostEventsChat
{
    internal static class EventContext
    {
        public static TeamLoadout Capture()
        {
            var result = new TeamLoadout();
            StartOfRound round = StartOfRound.Instance;
            // Without a running round the snapshot stays at its defaults.
            if (round == null)
                return result;
            PlayerControllerB[] survivors = round.allPlayerScripts.Where(p => p != null && p.isPlayerControlled && !p.isPlayerDead).ToArray();
            result.Players = survivors.Length;
            var seen = new HashSet<int>();
            var owned = new List<GrabbableObject>();
            void Add(GrabbableObject item, int location)
            {
                // Deduplication by instance ID gives the first location priority, so a carried
                // item is counted as in pockets even when its holder stands in the ship.
                if (item == null || item.itemProperties == null || item.itemUsedUp || !seen.Add(item.GetInstanceID()))
                    return;
                owned.Add(item);
                if (location == 0)
                    result.Pockets++;
                else if (location == 1)
                    result.Ship++;
                else
                    result.Cargo++;
            }
            foreach (PlayerControllerB p in survivors)
                foreach (GrabbableObject item in p.ItemSlots)
                    if (item != null)
                        Add(item, 0);
            VehicleController[] vehicles = UnityEngine.Object.FindObjectsOfType<VehicleController>();
            foreach (GrabbableObject item in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
            {
                if (item.isInShipRoom || (round.shipInnerRoomBounds != null && round.shipInnerRoomBounds.bounds.Contains(item.transform.position)))
                    Add(item, 1);
                else if (vehicles.Any(car => item.transform.IsChildOf(car.transform) ||
                                             (car.physicsRegion != null && ((item.parentObject != null && item.parentObject.IsChildOf(car.physicsRegion.physicsTransform)) ||
                                                                            (car.physicsRegion.physicsCollider != null && car.physicsRegion.physicsCollider.bounds.Contains(item.transform.position))))))
                    Add(item, 2);
            }
            // Any ammo item owned anywhere makes every owned shotgun count as a weapon, even an
            // empty one.
            bool loadedGun = owned.Any(i => i is GunAmmo);
            foreach (GrabbableObject item in owned)
            {
                if (item is Shovel || item is KnifeItem || WeaponRules.MeleeName(item.itemProperties.itemName) || (item is ShotgunItem shotgun && (shotgun.shellsLoaded > 0 || loadedGun)))
                    result.Weapons++;
                // A walkie-talkie with no battery object still counts; one with a drained battery
                // does not.
                if (item is WalkieTalkie && (item.insertedBattery == null || item.insertedBattery.charge > 0f))
                    result.Radios++;
                if (item is FlashlightItem && item.insertedBattery != null && item.insertedBattery.charge > 0f)
                    result.Lights++;
            }
            Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            result.Terminal = terminal != null;
            if (terminal != null && terminal.buyableItemsList != null)
            {
                var incoming = terminal.orderedItemsFromTerminal.ToList();
                ItemDropship dropship = UnityEngine.Object.FindObjectOfType<ItemDropship>();
                if (dropship != null)
                {
                    // The dropship's pending queue is a private field read by reflection; items
                    // already launched are added to the terminal's order list so both count as
                    // incoming.
                    var queue = HarmonyLib.AccessTools.Field(typeof(ItemDropship), "itemsToDeliver").GetValue(dropship) as List<int>;
                    if (queue != null)
                        incoming.AddRange(queue);
                }
                result.IncomingWeapons = incoming.Count(index => index >= 0 && index < terminal.buyableItemsList.Length &&
                                                                 terminal.buyableItemsList[index]?.spawnPrefab != null &&
                                                                 (terminal.buyableItemsList[index].spawnPrefab.GetComponent<Shovel>() != null ||
                                                                  terminal.buyableItemsList[index].spawnPrefab.GetComponent<KnifeItem>() != null));
                for (int i = 0; i < terminal.buyableItemsList.Length; i++)
                {
                    Item buyable = terminal.buyableItemsList[i];
                    if (buyable == null || buyable.spawnPrefab == null)
                        continue;
                    if (buyable.spawnPrefab.GetComponent<Shovel>() == null && buyable.spawnPrefab.GetComponent<KnifeItem>() == null)
                        continue;
                    int pct = terminal.itemSalesPercentages != null && i < terminal.itemSalesPercentages.Length ? terminal.itemSalesPercentages[i] : 100;
                    // Price is scaled by the item's sale percentage, 100 when none is listed.
                    // Example: worth 30 at 50% needs 15 credits, and the dropship must hold fewer
                    // than 12 items.
                    if (terminal.groupCredits >= (int)(buyable.creditsWorth * (pct / 100f)) && terminal.numberOfItemsInDropship < 12)
                        result.CanBuyWeapon = true;
                }
            }
            // Counts melee items anywhere in the world, owned ones included, not only those the
            // crew holds.
            result.WorldWeapons = UnityEngine.Object.FindObjectsOfType<GrabbableObject>().Count(i => i.IsSpawned && !i.itemUsedUp && (i is Shovel || i is KnifeItem || (i.itemProperties != null && WeaponRules.MeleeName(i.itemProperties.itemName))));
            result.Teleporters = UnityEngine.Object.FindObjectsOfType<ShipTeleporter>().Count(t => t.IsSpawned);
            return result;
        }
    }

    /// <summary>
    /// Runtime state of one chosen event for the current round, paired with its definition; Status
    /// starts as the text shown once parameters are applied.
    /// </summary>
    public sealed class ActiveEvent
    {
        public EventDef Definition;
        public int Spawned;
        public bool Warned;
        public bool Finished;
        public float NextAttempt;
        public string Status = "Параметры применены";
    }
}
