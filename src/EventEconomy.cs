/*
 * Runs the host's contract bounty and purchase refunds. Tick, given the round's elapsed seconds,
 * picks and re-picks a marked enemy, and the KillEnemy postfix passes deaths to Killed, which pays
 * once per round. The BuyItemsServerRpc prefix records credits and order count before a purchase
 * so the postfix can give Refund the amount spent. Every payout goes through Credit, and Reset
 * clears all per-round state, including the one-use coupon.
 */
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Linq;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;

namespace HostEventsChat;
internal sealed class EventEconomy(Plugin owner)
{
    private readonly Plugin plugin = owner;
    private EnemyAI target;
    private bool paid, couponUsed, targetNotified;
    private float nextScan;
    public bool Sale, Contract;
    public void Tick(RoundManager rm, float elapsed)
    {
        // Scans start 45 seconds in and then run at most every 2 seconds, so a call at 45 sets the
        // next scan to 47; nothing runs once the bounty is paid.
        if (!Contract || paid || elapsed < 45f || elapsed < nextScan) return;
        nextScan = elapsed + 2f;
        // A dead target is checked here as well, so a death the kill hook did not pay can still
        // pay; if it doesn't, the target is dropped and a new one is chosen.
        if (target != null && target.isEnemyDead) { Killed(target, false); if (paid) return; target = null; }
        if (target != null && target.IsSpawned && !target.daytimeEnemyLeaving) { NotifyTarget(); return; }
        if (target != null) plugin.LogInfo("BOUNTY_TARGET_LOST; selecting replacement");
        // Takes the first live, spawned enemy that ContractRules accepts; with none, target stays
        // null and a later scan tries again.
        target = rm.SpawnedEnemies.FirstOrDefault(e => e != null && e.IsSpawned && !e.isEnemyDead && ContractRules.Eligible(e.enemyType.enemyName, e.enemyType.canDie, e.daytimeEnemyLeaving));
        targetNotified = false;
        if (target == null) return;
        ActiveEvent active = plugin.Director.Active.FirstOrDefault(e => e.Definition.Kind == "bounty");
        if (active != null) active.Status = plugin.T("Цель: ", "Target: ") + target.enemyType.enemyName;
        NotifyTarget();
        plugin.LogInfo($"BOUNTY_TARGET id={target.NetworkObjectId} type={target.enemyType.enemyName}");
        plugin.Audit.Signal("blood_contract", "target_marked");
    }
    private void NotifyTarget()
    {
        // The announcement waits until notices can be published, and targetNotified limits it to
        // once per target.
        if (target == null || targetNotified || !plugin.CanPublishNotice) return;
        plugin.PublishNotice(plugin.T("[Контракт] Цель: ", "[Contract] Target: ") + target.enemyType.enemyName);
        targetNotified = true;
    }
    public void Killed(EnemyAI enemy, bool destroy)
    {
        // Pays only for the current target and only once; paid is set after Credit succeeds, so a
        // failed credit leaves the bounty open.
        if (!Contract || paid || target != enemy || !ContractRules.Killed(enemy.isEnemyDead, destroy, enemy.enemyType.destroyOnDeath, enemy.enemyHP)) return;
        int reward = EconomyRules.Bounty((float)plugin.Director.Intensity);
        if (!Credit(reward)) return;
        paid = true;
        ActiveEvent active = plugin.Director.Active.FirstOrDefault(e => e.Definition.Kind == "bounty");
        if (active != null) active.Status = plugin.T($"Награда: {reward}", $"Reward: {reward}");
        plugin.PublishNotice(plugin.T($"[Контракт] Награда: {reward}", $"[Contract] Reward: {reward}"));
        plugin.LogInfo($"BOUNTY_PAID credits={reward}");
        plugin.Audit.Signal("blood_contract", "reward_paid=" + reward, true);
    }
    public void Refund(Terminal terminal, int creditsBefore, int ordersBefore)
    {
        bool coupon = !couponUsed && plugin.Director.Active.Any(e => e.Definition.Kind == "addon_cashback");
        if ((!Sale && !coupon) || terminal.orderedItemsFromTerminal.Count <= ordersBefore) return;
        // spent is what this purchase cost, never below zero; a coupon refund is capped
        // at 30, so spending 45 returns 30 and spending 20 returns 20.
        int spent = Math.Max(0, creditsBefore - terminal.groupCredits);
        int refund = Sale ? EconomyRules.Cashback(spent) : Math.Min(30, spent);
        if (refund <= 0 || !Credit(refund)) return;
        plugin.PublishNotice(plugin.T($"[Скидка] Возврат: {refund}", $"[Sale] Cashback: {refund}"));
        plugin.LogInfo($"CASHBACK paid={spent} returned={refund}");
        // The coupon is marked used only after its refund was credited.
        if (coupon) { couponUsed = true; plugin.Audit.Signal("purchase_coupon", "coupon_refund=" + refund, true); return; }
        plugin.Audit.Signal("black_friday", "cashback=" + refund, true);
    }
    internal static bool Credit(int amount)
    {
        Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
        if (terminal == null || !terminal.IsSpawned || !Plugin.IsHost) return false;
        // Adds in long and clamps, so a total near int.MaxValue stops there instead of wrapping
        // negative.
        terminal.groupCredits = (int)Math.Min(int.MaxValue, (long)terminal.groupCredits + amount);
        terminal.SyncGroupCreditsClientRpc(terminal.groupCredits, terminal.numberOfItemsInDropship);
        return true;
    }
    public void Reset()
    {
        Sale = Contract = false; target = null; paid = false; couponUsed = targetNotified = false; nextScan = 0;
    }
}
/// <summary>
/// Runs after each kill on the host; errors are logged and audited, so a failing payout never
/// propagates out of KillEnemy.
/// </summary>
[HarmonyPatch(typeof(EnemyAI), "KillEnemy")]
internal static class ContractKillPatch { private static void Postfix(EnemyAI __instance, bool destroy) { if (!Plugin.IsHost) return; try { Plugin.Instance?.Director.Economy.Killed(__instance, destroy); } catch (Exception e) { Plugin.Instance?.Audit.Error("blood_contract", e.Message); Plugin.Instance?.LogWarning("BOUNTY_FAILED " + e); } } }
[HarmonyPatch(typeof(Terminal), "BuyItemsServerRpc")]
internal static class CashbackPatch
{
    private static readonly FieldInfo Stage = AccessTools.Field(typeof(NetworkBehaviour), "__rpc_exec_stage");
    internal struct State { public bool Execute; public int Credits, Orders; }
    /// <summary>
    /// Refunds apply only on the host in the RPC's execute stage, read by reflection; if that field
    /// is missing, Stage is null and no refund happens.
    /// </summary>
    private static void Prefix(Terminal __instance, out State __state) => __state = new State { Execute = Plugin.IsHost && Stage?.GetValue(__instance)?.ToString() == "Execute", Credits = __instance.groupCredits, Orders = __instance.orderedItemsFromTerminal.Count };
    private static void Postfix(Terminal __instance, State __state) { if (!__state.Execute) return; try { Plugin.Instance?.Director.Economy.Refund(__instance, __state.Credits, __state.Orders); } catch (Exception e) { Plugin.Instance?.Audit.Error("black_friday", e.Message); Plugin.Instance?.LogWarning("CASHBACK_FAILED " + e); } }
}
