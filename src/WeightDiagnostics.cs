/*
 * Logs item and carry weights on the host to diagnose weight discrepancies. The spawn and grab
 * patches feed WeightDiagnostics, which logs each item once with its origin and the weight from
 * the master item list. On a grab it logs the player's inventory at once and again 0.4 s later,
 * after the grab has settled. Tick runs those delayed checks, Snapshot logs every living player on
 * demand, and Reset clears the stored state. The patch bodies catch their own exceptions and log a
 * warning, so a failed diagnostic doesn't propagate into the game's code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace HostEventsChat;

internal static class WeightMath
{
    /// <summary>
    /// Treats 1 as weightless and converts the excess to pounds: a raw weight of 1.2 gives 0.2 ×
    /// 105 = 21 lb, and anything at or below 1 gives 0.
    /// </summary>
    public static float Pounds(float raw) => Math.Max(0f, raw - 1f) * 105f;
    public static float InventoryCarry(IEnumerable<float> weights)
    {
        // Starts at the weightless base of 1, adds each item's excess and caps the result at 10:
        // items of 1.2 and 1.5 give 1.7.
        float total = 1f;
        foreach (float weight in weights) total += Math.Max(0f, weight - 1f);
        return Math.Min(10f, total);
    }
}

internal sealed class WeightDiagnostics
{
    private readonly Plugin plugin;
    /// <summary>
    /// Instance ids already logged, so each item is reported only once until Reset.
    /// </summary>
    private readonly HashSet<int> recorded = new HashSet<int>();
    /// <summary>
    /// Origin labels set by Extra; items missing from here are logged as native.
    /// </summary>
    private readonly Dictionary<int, string> origins = new Dictionary<int, string>();
    /// <summary>
    /// Grabs waiting for their settled re-check, each with the unscaled time it becomes due.
    /// </summary>
    private readonly List<(PlayerControllerB Player, GrabbableObject Item, float FireAt)> pending =
        new List<(PlayerControllerB Player, GrabbableObject Item, float FireAt)>();

    public WeightDiagnostics(Plugin owner) => plugin = owner;

    public void Extra(GrabbableObject item, string origin)
    {
        if (item == null) return;
        // The origin must be stored before Spawned runs, because Spawned reads it only when it
        // first logs the item.
        origins[item.GetInstanceID()] = origin;
        Spawned(item);
    }

    public void Spawned(GrabbableObject item)
    {
        // recorded.Add comes last, so an item is marked as logged only once every other check
        // passes; a repeat call returns here.
        if (!Plugin.IsHost || item == null || item.itemProperties == null || !recorded.Add(item.GetInstanceID())) return;
        Item definition = item.itemProperties;
        // Finds the master list entry with the same name to show whether this object's definition
        // weight differs from it; the value is NaN when nothing matches or no round exists.
        Item reference = StartOfRound.Instance?.allItemsList.itemsList.FirstOrDefault(i => i != null && i.itemName == definition.itemName);
        string origin = origins.TryGetValue(item.GetInstanceID(), out string known) ? known : "native";
        plugin.LogInfo($"ITEM_WEIGHT origin={origin} item={definition.itemName} object={(item.IsSpawned ? item.NetworkObjectId : 0U)} raw={definition.weight:F5} lb={WeightMath.Pounds(definition.weight):F2} definitionRaw={(reference != null ? reference.weight : float.NaN):F5}");
    }

    public void Grabbed(PlayerControllerB player, GrabbableObject item)
    {
        if (player == null || item == null || item.itemProperties == null) return;
        Spawned(item);
        Inventory(player, "grab_rpc");
        // At most 32 checks wait at once, and later grabs are only logged immediately; unscaled
        // time keeps the 0.4 s delay independent of the time scale.
        if (pending.Count < 32) pending.Add((player, item, Time.unscaledTime + 0.4f));
    }

    public void Tick()
    {
        // Walking backwards lets entries be removed in place without skipping the next one.
        for (int i = pending.Count - 1; i >= 0; i--)
        {
            var entry = pending[i];
            if (Time.unscaledTime < entry.FireAt) continue;
            pending.RemoveAt(i);
            // Logs only if the player still holds the item, so an item dropped or swapped within
            // the delay is skipped.
            if (entry.Player != null && entry.Item != null && entry.Player.ItemSlots != null && entry.Player.ItemSlots.Contains(entry.Item))
                Inventory(entry.Player, "grab_settled");
        }
    }

    public void Snapshot()
    {
        StartOfRound round = StartOfRound.Instance;
        if (round == null) return;
        // Only players who are controlled and alive are logged.
        foreach (PlayerControllerB player in round.allPlayerScripts.Where(p => p != null && p.isPlayerControlled && !p.isPlayerDead)) Inventory(player, "manual");
    }

    private void Inventory(PlayerControllerB player, string stage)
    {
        // Empty slots and items without a definition are skipped, and a null slot array counts as
        // empty.
        GrabbableObject[] items = (player.ItemSlots ?? Array.Empty<GrabbableObject>()).Where(i => i != null && i.itemProperties != null).ToArray();
        float inventoryOnly = WeightMath.InventoryCarry(items.Select(i => i.itemProperties.weight));
        // Only the host's own player is measured locally; for anyone else the carry weight is the
        // host's replicated copy and is labelled as such.
        string scope = player.IsOwner ? "local_host" : "host_replica_NOT_guest_measurement";
        plugin.LogInfo($"CARRY_WEIGHT stage={stage} player={player.playerClientId} scope={scope} actualRaw={player.carryWeight:F5} inventoryOnlyRaw={inventoryOnly:F5} actualLb={WeightMath.Pounds(player.carryWeight):F2} items={string.Join(",", items.Select(i => $"{i.itemProperties.itemName}:{WeightMath.Pounds(i.itemProperties.weight):F2}"))} localZeroWeightOption={(player.IsOwner ? ExternalZeroWeight() : "not_inspected")}");
    }

    /// <summary>
    /// Reads a private zero-weight flag, by reflection, from the singleton of a menu controller
    /// type in another loaded assembly. Returns not_present when that type is absent, and unknown
    /// when a field is missing or any error occurs.
    /// </summary>
    private static string ExternalZeroWeight()
    {
        try
        {
            Type type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("LethalClientMenu.MenuController", false)).FirstOrDefault(t => t != null);
            if (type == null) return "not_present";
            object instance = type.GetField("Instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null);
            FieldInfo zeroField = type.GetField("zeroWeight", BindingFlags.Instance | BindingFlags.NonPublic);
            return instance != null && zeroField != null ? Convert.ToString(zeroField.GetValue(instance)) : "unknown";
        }
        catch { return "unknown"; }
    }

    /// <summary>
    /// Clearing recorded lets every item be logged again, and pending checks are dropped without
    /// firing.
    /// </summary>
    public void Reset()
    {
        recorded.Clear();
        origins.Clear();
        pending.Clear();
    }
}

[HarmonyPatch(typeof(GrabbableObject), "SetScrapValue")]
internal static class SpawnWeightEvidencePatch
{
    static void Postfix(GrabbableObject __instance)
    {
        // Logs only while the director's Active collection is non-empty, and Spawned's own check
        // keeps it to once per item.
        try { if (Plugin.IsHost && Plugin.Instance != null && Plugin.Instance.Director.Active.Count > 0) Plugin.Instance.Weights.Spawned(__instance); }
        catch (Exception error) { Plugin.Instance?.LogWarning("WEIGHT_DIAGNOSTIC_FAILED " + error.Message); }
    }
}

[HarmonyPatch(typeof(PlayerControllerB), "GrabObjectServerRpc")]
internal static class PickupWeightEvidencePatch
{
    /// <summary>
    /// Netcode's internal RPC stage field, read so that only the server's execution of the RPC body
    /// is logged and not the send.
    /// </summary>
    private static readonly FieldInfo Stage = AccessTools.Field(typeof(NetworkBehaviour), "__rpc_exec_stage");
    internal struct State { public bool Execute; public GrabbableObject Item; }

    static void Prefix(PlayerControllerB __instance, NetworkObjectReference grabbedObject, out State __state)
    {
        // State starts empty, so Postfix does nothing if this prefix returns early or throws.
        __state = default;
        try
        {
            if (!Plugin.IsHost || Plugin.Instance == null || Stage?.GetValue(__instance)?.ToString() != "Execute") return;
            __state.Execute = true;
            // The grabbed object is resolved before the original runs; if the reference doesn't
            // resolve, Item stays null.
            if (grabbedObject.TryGet(out NetworkObject grabbed)) __state.Item = grabbed.GetComponent<GrabbableObject>();
        }
        catch (Exception error) { Plugin.Instance?.LogWarning("WEIGHT_DIAGNOSTIC_FAILED " + error.Message); }
    }

    static void Postfix(PlayerControllerB __instance, State __state)
    {
        try
        {
            if (!__state.Execute || Plugin.Instance == null || __state.Item == null) return;
            // Only a grab that ended up in the player's slots is reported; a refused grab is left
            // out.
            if (__instance.ItemSlots != null && __instance.ItemSlots.Contains(__state.Item)) Plugin.Instance.Weights.Grabbed(__instance, __state.Item);
        }
        catch (Exception error) { Plugin.Instance?.LogWarning("WEIGHT_DIAGNOSTIC_FAILED " + error.Message); }
    }
}
