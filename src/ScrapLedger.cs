/*
 * Tracks scrap items by network ID so their current values can be resent to all clients. A Harmony
 * prefix on the scrap-value RPC captures the items the game sends while an event is active. Add
 * registers extra items, and Sync resends the value of every still-spawned item through that same
 * RPC, with Sending keeping the prefix from re-capturing Sync's own call.
 */
namespace HostEventsChat;

using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Unity.Netcode;

internal sealed class ScrapLedger
{
    /// <summary>
    /// Keyed by NetworkObjectId, so repeated captures or Adds replace an entry rather than
    /// duplicate it.
    /// </summary>
    private readonly Dictionary<ulong, GrabbableObject> items = new();
    /// <summary>
    /// True only while Sync's RPC call runs; Capture ignores input while it is set.
    /// </summary>
    public bool Sending;

    public IEnumerable<GrabbableObject> LiveItems => items.Values.Where(i => i != null && i.IsSpawned).ToArray();
    /// <summary>
    /// Set by the first Capture after Reset, even when no reference resolves.
    /// </summary>
    public bool Ready { get; private set; }

    public void Capture(NetworkObjectReference[] references)
    {
        if (Sending) return;
        Ready = true;
        foreach (NetworkObjectReference reference in references)
        {
            if (!reference.TryGet(out NetworkObject networkObject)) continue;
            GrabbableObject grabbable = networkObject.GetComponent<GrabbableObject>();
            if (grabbable != null) items[networkObject.NetworkObjectId] = grabbable;
        }
    }

    public void Add(GrabbableObject item)
    {
        items[item.NetworkObjectId] = item;
    }

    public void Sync(RoundManager rm)
    {
        // References and values are built from the same array, so entry i of each belongs to the
        // same item.
        GrabbableObject[] live = items.Values.Where(i => i != null && i.IsSpawned).ToArray();
        Sending = true;
        try
        {
            rm.SyncScrapValuesClientRpc(live.Select(i => new NetworkObjectReference(i.NetworkObject)).ToArray(),
                live.Select(i => i.scrapValue).ToArray());
        }
        finally { Sending = false; }
    }

    public void Reset()
    {
        items.Clear(); Sending = false; Ready = false;
    }
}

[HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SyncScrapValuesClientRpc))]
internal static class ScrapLedgerPatch
{
    private static void Prefix(NetworkObjectReference[] spawnedScrap)
    {
        // Captures only on the host and only while at least one event is active.
        if (Plugin.IsHost && Plugin.Instance != null && Plugin.Instance.Director.Active.Count > 0)
            Plugin.Instance.Director.Ledger.Capture(spawnedScrap);
    }
}
