/*
 * Harmony hooks tie the event director to the round's lifecycle, all acting only on the host.
 * Level loading begins events, ship departure pays evacuation and then resets, and scrap, hazard
 * and enemy spawns are reported. The launch prefix can veto StartGame, and special modes empty the
 * indoor enemy schedule.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;

namespace HostEventsChat;
/// <summary>
/// Events begin before the level loads; if setup throws, the director is reset.
/// </summary>
[HarmonyPatch(typeof(RoundManager),"LoadNewLevel")] internal static class BeginEventsPatch{private static void Prefix(RoundManager __instance,int randomSeed,SelectableLevel newLevel){if(!Plugin.IsHost)return;try{Plugin.Instance?.Director.Begin(__instance,newLevel,randomSeed);}catch(Exception e){Plugin.Instance?.LogWarning("BEGIN_FAILED "+e);Plugin.Instance?.Director.Reset("Ошибка подготовки событий");}}}
/// <summary>
/// Evacuation is rewarded first, then the director is reset.
/// </summary>
[HarmonyPatch(typeof(StartOfRound),"ShipLeave")] internal static class EndEventsPatch{private static void Prefix(){if(Plugin.IsHost&&Plugin.Instance!=null){Plugin.Instance.Director.RewardEvacuation();Plugin.Instance.Director.Reset("Высадка завершена");}}}
[HarmonyPatch(typeof(RoundManager),"SpawnScrapInLevel")] internal static class ScrapEvidencePatch{private static void Postfix(){if(Plugin.IsHost)Plugin.Instance?.Director.Generated("scrap");}}
[HarmonyPatch(typeof(RoundManager),"SpawnMapObjects")] internal static class HazardEvidencePatch{private static void Postfix(){if(Plugin.IsHost)Plugin.Instance?.Director.Generated("hazards");}}
/// <summary>
/// A spawn is reported by type name only when its reference resolves to an object with an EnemyAI
/// and enemy type.
/// </summary>
[HarmonyPatch(typeof(RoundManager),"SpawnEnemyGameObject")] internal static class EnemyEvidencePatch{private static void Postfix(NetworkObjectReference __result){if(!Plugin.IsHost||!__result.TryGet(out NetworkObject no))return;EnemyAI e=no.GetComponent<EnemyAI>();if(e!=null&&e.enemyType!=null)Plugin.Instance?.Director.EnemySpawned(e.enemyType.enemyName);}}
[HarmonyPatch(typeof(StartOfRound), "StartGame")]
internal static class LaunchEventsPatch
{
    /// <summary>
    /// Returning false skips StartGame, so BeforeLaunch decides whether launch proceeds; if it
    /// throws, launch state is cleared and the game starts normally.
    /// </summary>
    private static bool Prefix(StartOfRound __instance)
    {
        if (!Plugin.IsHost || Plugin.Instance == null) return true;
        try { return Plugin.Instance.Launch.BeforeLaunch(__instance); }
        catch (Exception error) { Plugin.Instance.Launch.Clear(); Plugin.Instance.LogWarning("PREFLIGHT_FAILED " + error); return true; }
    }
}

/// <summary>
/// Returning false skips plotting, and clearing times, resetting the index and freeing vents drops
/// anything already queued.
/// </summary>
[HarmonyPatch(typeof(RoundManager),"PlotOutEnemiesForNextHour")] internal static class OnlyPopulationPatch{private static bool Prefix(RoundManager __instance){if(!Plugin.IsHost||Plugin.Instance==null||(!Plugin.Instance.Director.OnlyMode&&!Plugin.Instance.Director.CrossZones.Active))return true;__instance.enemySpawnTimes.Clear();__instance.currentEnemySpawnIndex=0;foreach(EnemyVent v in __instance.allEnemyVents)if(v!=null)v.occupied=false;Plugin.Instance.LogInfo(Plugin.Instance.Director.CrossZones.Active?"SWAP_INDOOR_SCHEDULE; native outdoor threats replaced; daytime fauna preserved":"ONLY_INDOOR_SCHEDULE; outdoor/daytime/weed spawners preserved");return false;}}
/// <summary>
/// In only mode, logs live outdoor and daytime counts after three outdoor spawners and changes
/// nothing.
/// </summary>
[HarmonyPatch] internal static class OutdoorEvidencePatch{private static IEnumerable<System.Reflection.MethodBase> TargetMethods(){yield return AccessTools.Method(typeof(RoundManager),"SpawnDaytimeEnemiesOutside");yield return AccessTools.Method(typeof(RoundManager),"SpawnEnemiesOutside");yield return AccessTools.Method(typeof(RoundManager),"SpawnWeedEnemies");}private static void Postfix(RoundManager __instance,System.Reflection.MethodBase __originalMethod){if(!Plugin.IsHost||Plugin.Instance==null||!Plugin.Instance.Director.OnlyMode)return;EnemyAI[] live=__instance.SpawnedEnemies.Where(e=>e!=null&&!e.isEnemyDead).ToArray();Plugin.Instance.LogInfo($"OUTDOOR_TICK method={__originalMethod.Name} hour={TimeOfDay.Instance.hour} outside={live.Count(e=>e.enemyType.isOutsideEnemy)} daytime={live.Count(e=>e.enemyType.isDaytimeEnemy)}");}}
