/*
 * Holds the rules for team loadout, enemy relocation and trophy drops. TeamLoadout tallies what
 * the crew has and checks whether a named need can be met. SwapRules lists which enemy names may
 * move into the facility or outside. TrophyBudget caps trophy drops by count and by total value,
 * and counts each enemy death only once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace HostEventsChat;

internal sealed class TeamLoadout
{
    public int Players, Weapons, Radios, Lights, Teleporters;
    public int Pockets, Ship, Cargo;
    public int IncomingWeapons;
    public bool Terminal, CanBuyWeapon;
    public int WorldWeapons;
    /// <summary>
    /// An empty need is always met and an unknown need never is. Combat also counts weapons that
    /// can be bought, lie in the world or are on the way.
    /// </summary>
    public bool Supports(string need) =>
        need.Length == 0 ||
        need == "combat" && (Weapons > 0 || CanBuyWeapon || WorldWeapons > 0 || IncomingWeapons > 0) ||
        need == "radio" && Radios > 0 ||
        need == "lights" && Lights > 0 ||
        need == "teleporter" && Teleporters > 0 ||
        need == "terminal" && Terminal;
    public string Summary => $"players={Players} weapons={Weapons} worldWeapons={WorldWeapons} incomingWeapons={IncomingWeapons} canBuyWeapon={CanBuyWeapon} radios={Radios} lights={Lights} teleporters={Teleporters} items[pocket/ship/car]={Pockets}/{Ship}/{Cargo}";
}

internal static class SwapRules
{
    private static bool ContainsIgnoreCase(this string[] names, string value) => Array.Exists(names, n => string.Equals(n, value, StringComparison.OrdinalIgnoreCase));
    public static bool IntoFacility(string name) => string.Equals(name, "MouthDog", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(name, "Baboon hawk", StringComparison.OrdinalIgnoreCase);
    public static bool IntoOutside(string name) => new[] { "Crawler", "Bunker Spider", "Hoarding bug", "Puffer", "Masked" }.ContainsIgnoreCase(name);
}

internal sealed class TrophyBudget
{
    private readonly HashSet<int> enemies = new HashSet<int>();
    public int Items { get; private set; }
    public int Value { get; private set; }
    /// <summary>
    /// True only the first time a real, combat-caused death is seen for an id; later calls for the
    /// same id return false.
    /// </summary>
    public bool MarkDeath(int id, bool realDeath, bool combat) => realDeath && combat && enemies.Add(id);
    public int RemainingItems(int tier) => Math.Max(0, (tier == 1 ? 6 : 8) - Items);
    /// <summary>
    /// Value caps are 180 at tier 1, 320 at tier 2 and 500 for any other tier, while the item cap
    /// is 6 at tier 1 and 8 otherwise.
    /// </summary>
    public int RemainingValue(int tier) => Math.Max(0, (tier == 2 ? 320 : tier == 1 ? 180 : 500) - Value);
    /// <summary>
    /// At tier 1 with 150 already spent, a drop worth 30 fits and one worth 31 does not; zero-value
    /// drops are always refused.
    /// </summary>
    public bool CanDrop(int tier, int value) => value > 0 && RemainingItems(tier) > 0 && value <= RemainingValue(tier);
    public void Record(int value) { Items++; Value += value; }
    public void Reset() { enemies.Clear(); Items = 0; Value = 0; }
}
