/*
 * Lowers the value of this landing's tracked scrap each time it falls more than 3 m after release,
 * while a "fragile" event is active on the host. A drop patch starts a fall record at once. A
 * throttled tick also catches items that stopped being held, tracks the highest point reached and
 * settles the fall on landing. Per-item state is keyed by network id and keeps the value first
 * seen, so every penalty is priced from it. Reset clears all records.
 */
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace HostEventsChat;
internal sealed class FragileCargo(Plugin owner)
{
    private sealed class State
    {
        public bool Held;
        public bool Pending;
        public float Peak;
        public float Since;
        public int Original;
        public int Hits;
    }
    private readonly Plugin plugin = owner;
    private float nextScan;
    private readonly Dictionary<ulong, State> states = [];

    public void Dropped(GrabbableObject item)
    {
        if (item == null || !item.IsSpawned || !plugin.Director.Active.Any(e => e.Definition.Kind == "fragile")
            || !plugin.Director.Ledger.LiveItems.Contains(item)) return;
        // The first sighting fixes Original, so later penalties start from the value at that
        // moment rather than from an already reduced one.
        if (!states.TryGetValue(item.NetworkObjectId, out var s)) states[item.NetworkObjectId] = s = new() { Original = item.scrapValue };
        s.Held = false;
        s.Pending = true;
        s.Peak = item.transform.position.y;
        s.Since = Time.time;
    }

    public void Tick()
    {
        if (Time.time < nextScan) return;
        // Limits scanning to at most ten times per second.
        nextScan = Time.time + 0.1f;
        var ev = plugin.Director.Active.FirstOrDefault(e => e.Definition.Kind == "fragile");
        if (ev == null || !plugin.Director.Ledger.Ready) return;
        ev.Status = plugin.T("Падений со штрафом: ", "Damaging falls: ") + states.Values.Sum(s => s.Hits);
        var changed = false;
        foreach (var item in plugin.Director.Ledger.LiveItems)
        {
            if (!states.TryGetValue(item.NetworkObjectId, out var s)) states[item.NetworkObjectId] = s = new() { Original = item.scrapValue };
            if (item.isHeld || item.isPocketed)
            {
                s.Held = true;
                s.Pending = false;
                continue;
            }
            // Catches releases the drop patch missed: a held item that is now seen loose starts a
            // fall from its current height.
            if (s.Held)
            {
                s.Held = false;
                s.Pending = true;
                s.Peak = item.transform.position.y;
                s.Since = Time.time;
            }
            if (!s.Pending) continue;
            s.Peak = Mathf.Max(s.Peak, item.transform.position.y);
            // A landing is judged only once hasHitGround is set and 0.2 s have passed since
            // release. Until then the peak keeps rising if the item was thrown upward.
            if (!item.hasHitGround || Time.time - s.Since < 0.2f) continue;
            s.Pending = false;
            // Example: an item released at y 10 that lands at y 6 falls 4 and counts as a hit.
            // Landing at y 7.5 gives a fall of 2.5 and no penalty.
            var fall = s.Peak - item.transform.position.y;
            if (fall <= 3) continue;
            s.Hits++;
            var value = FragilePrice.AfterImpacts(s.Original, s.Hits);
            // Taking the minimum means a penalty can never raise the value.
            item.SetScrapValue(Mathf.Min(item.scrapValue, value));
            changed = true;
            ev.Status = plugin.T("Падений со штрафом: ", "Damaging falls: ") + states.Values.Sum(v => v.Hits);
            plugin.LogInfo($"FRAGILE_IMPACT item={item.itemProperties.itemName} fall={fall:F2} hits={s.Hits} value={item.scrapValue}");
            plugin.Audit.Signal(ev.Definition.Id, "damaged_items; last_value=" + item.scrapValue, true);
        }
        // Syncs once per scan, after all items are checked, rather than once per impact.
        if (changed) plugin.Director.Ledger.Sync(RoundManager.Instance);
    }

    public void Reset()
    {
        states.Clear();
        nextScan = 0;
    }
}

[HarmonyPatch(typeof(PlayerControllerB), "SetObjectAsNoLongerHeld")]
internal static class FragileDropPatch
{
    /// <summary>
    /// Runs only on the host. Exceptions are logged so they don't escape into the game's drop
    /// method.
    /// </summary>
    private static void Postfix(GrabbableObject dropObject)
    {
        try
        {
            if (Plugin.IsHost) Plugin.Instance?.Director.Fragile.Dropped(dropObject);
        }
        catch (Exception ex)
        {
            Plugin.Instance?.LogWarning("FRAGILE_DROP_FAILED " + ex.Message);
        }
    }
}
