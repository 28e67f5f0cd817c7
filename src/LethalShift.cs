/*
 * Runs host-only round events and the chat and pause-panel output that goes with them. Trophy
 * drops come from enemy deaths, which arrive both from a Harmony postfix on KillEnemy and from a
 * half-second scan of dead enemies; deaths are queued and turned into networked scrap one per
 * scan. Outdoor loot places seeded waves of scrap at spaced outdoor points, and a power lock
 * vetoes SwitchPower(true) through a prefix until its timer runs out. The plugin binds all
 * settings, applies every patch in the assembly, and drains a shared chat queue one message per
 * update, resetting its chat state whenever the host session changes.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace HostEventsChat {
    /// <summary>
    /// Holds per-round trophy and outdoor-loot state; Reset must be called between rounds because
    /// the queue, budget and used outdoor points are never cleared otherwise.
    /// </summary>
    internal sealed class LootEvents {
        private readonly Plugin plugin;
        private readonly RoundEncounters encounters;
        /// <summary>
        /// Next Time.time at which Tick may run; zero lets the first Tick after Reset run at once.
        /// </summary>
        private float scanAt;
        private readonly TrophyBudget budget=new TrophyBudget();
        /// <summary>
        /// Kill position and the enemy type's PowerLevel, waiting to be turned into trophy drops.
        /// </summary>
        private readonly Queue<(Vector3 Position,float Power)>pending=new Queue<(Vector3 Position,float Power)>();
        /// <summary>
        /// Every accepted outdoor point this round, across all waves and retries, used to keep new
        /// points at least 8 units apart.
        /// </summary>
        private readonly List<Vector3>outdoorPoints=new List<Vector3>();
        public LootEvents(Plugin owner,RoundEncounters spawns){plugin=owner;encounters=spawns;}
        /// <summary>
        /// Leaves the event alone once the tier's item budget is zero, so later kills are not
        /// queued at all.
        /// </summary>
        public void Killed(EnemyAI enemy,bool destroy){
            var active=plugin.Director.Active.FirstOrDefault(e=>e.Definition.Kind=="trophies");
            if(active==null||enemy==null||budget.RemainingItems(active.Definition.Tier)==0)return;
            bool trophy=ContractRules.Eligible(enemy.enemyType.enemyName,enemy.enemyType.canDie,enemy.daytimeEnemyLeaving)
                &&ContractRules.Killed(enemy.isEnemyDead,destroy,enemy.enemyType.destroyOnDeath,enemy.enemyHP);
            // Whether a death is queued is left to budget.MarkDeath, which gets the instance id
            // together with the trophy and eligibility results.
            if(budget.MarkDeath(enemy.GetInstanceID(),trophy,ContractRules.Eligible(enemy.enemyType.enemyName,enemy.enemyType.canDie,enemy.daytimeEnemyLeaving)))pending.Enqueue((enemy.transform.position,enemy.enemyType.PowerLevel));
        }
        /// <summary>
        /// Runs at most every 0.5 s and turns at most one queued kill into drops per run, so a
        /// burst of kills is spread over several scans.
        /// </summary>
        public void Tick(){
            if(Time.time<scanAt)return;scanAt=Time.time+.5f;
            var active=plugin.Director.Active.FirstOrDefault(e=>e.Definition.Kind=="trophies");
            if(active==null)return;
            // Re-offers every dead enemy with destroy=false, so deaths the KillEnemy patch missed
            // still reach Killed; repeats reach MarkDeath with the same instance id.
            foreach(var enemy in RoundManager.Instance.SpawnedEnemies.Where(e=>e!=null&&e.isEnemyDead).ToArray())Killed(enemy,false);
            if(!plugin.Director.Ledger.Ready||pending.Count==0)return;
            int tier=active.Definition.Tier;
            var info=pending.Dequeue();
            // The kill is already dequeued, so a position with no NavMesh point within 4 units is
            // dropped rather than retried.
            if(!NavMesh.SamplePosition(info.Position,out var nav,4,-1)||Vector3.Distance(info.Position,nav.position)>4)return;
            // Seeded from the map seed, the items dropped so far and the kill's x position, so the
            // same state gives the same values.
            var rng=new System.Random(StartOfRound.Instance.randomMapSeed+budget.Items*7919+(int)(info.Position.x*31));
            // Tier 2 with PowerLevel 2 or more drops two items, else one; values (upper bound
            // exclusive) are 25–45 for tier 2, 20–35 for tier 1, otherwise 70–100 at PowerLevel 3
            // or more and 10–20 below, then capped by the remaining budget value.
            int drops=tier==2&&info.Power>=2?2:1,dropped=0;for(int i=0;i<drops;i++){int value=tier==2?rng.Next(25,46):tier==1?rng.Next(20,36):(info.Power>=3?rng.Next(70,101):rng.Next(10,21));value=Math.Min(value,budget.RemainingValue(tier));
                if(!budget.CanDrop(tier,value))break;
                // Items after the first are offset 0.5 units along x; a failed spawn ends the loop
                // without recording anything.
                if(SpawnScrap(nav.position+new Vector3(i*.5f,.4f,0),value,rng)==null)break;budget.Record(value);dropped++;
            }
            // Nothing is synced or reported when no item spawned.
            if(dropped==0)return;plugin.Director.Ledger.Sync(RoundManager.Instance);active.Status=plugin.T("Трофеи: ","Trophies: ")+budget.Items+" / $"+budget.Value;
            plugin.LogInfo("TROPHY_DROP items="+dropped+" totalItems="+budget.Items+" totalValue="+budget.Value);
            plugin.Audit.Signal(active.Definition.Id,"trophy_items="+budget.Items+"; value="+budget.Value,true);
        }
        public void Outdoor(ActiveEvent active,RoundManager rm,float elapsed,int seed){
            // Waits 15 s into the round and retries every 4 s until a wave succeeds or the event
            // is replaced; only an event that has spawned no wave yet is replaced.
            if(active.Finished||elapsed<active.NextAttempt||elapsed<15||!plugin.Director.Ledger.Ready)return;active.NextAttempt=elapsed+4;int tier=active.Definition.Tier;
            // Tier 3 runs a second wave, but only once 150 s have passed.
            if(tier==3&&active.Spawned>0&&elapsed<150)return;
            // The seed changes with the wave count, so a second wave draws different points;
            // retries of the same wave reuse the same seed while outdoorPoints keeps points
            // accepted earlier.
            var rng=new System.Random(seed+active.Spawned*331);int count=tier==2?9:tier==1?rng.Next(6,9):6,spawned=0;Vector3 patchCenter=default(Vector3);bool haveCenter=false;
            for(int i=0;i<count;i++){
                Vector3 point;
                // In tier 2, indexes 0, 3 and 6 pick patch centers and the other six sit 0.65 and
                // 1.3 units along x from the latest center; e.g. 9 items form three patches of
                // three.
                if(tier==2&&i%3!=0){
                    if(!haveCenter)continue;
                    point=patchCenter+new Vector3(i%3*.65f,0,0);
                }else{
                    // Cleared before each new center attempt, so a failed center also skips its
                    // two satellites.
                    haveCenter=false;
                    // Passes 45 for tier 3 and 28 otherwise, and rejects points closer than 8
                    // units to any earlier one.
                    if(!encounters.OutdoorPoint(rng,out point,tier==3?45:28,-1)||outdoorPoints.Any(p=>Vector3.Distance(point,p)<8))continue;
                    outdoorPoints.Add(point);patchCenter=point;haveCenter=true;
                }
                // Values are 20–40 for tier 2, 15–30 for tier 1 and 25–45 otherwise.
                int value=tier==2?rng.Next(20,41):tier==1?rng.Next(15,31):rng.Next(25,46);
                if(SpawnScrap(point+Vector3.up*.4f,value,rng)!=null)spawned++;
            }
            // Tiers 1 and 2 finish after one successful wave, tier 3 after two.
            if(spawned>0){plugin.Director.Ledger.Sync(rm);active.Spawned++;active.Status=plugin.T("Лут снаружи: ","Outdoor loot: ")+spawned;active.Finished=tier<3||active.Spawned>=2;plugin.LogInfo("OUTDOOR_LOOT event="+active.Definition.Id+" wave="+active.Spawned+" items="+spawned);plugin.Audit.Signal(active.Definition.Id,"outdoor_loot="+spawned+"; wave="+active.Spawned,true);}
            else if(elapsed>90&&active.Spawned==0)plugin.Director.ReplaceRuntime(active,"no outdoor loot positions");
        }
        /// <summary>
        /// Returns null when the level has no usable scrap or the prefab lacks a GrabbableObject;
        /// callers treat null as a failed drop.
        /// </summary>
        private GrabbableObject SpawnScrap(Vector3 position,int value,System.Random rng){
            var eligible=RoundManager.Instance.currentLevel.spawnableScrap.Where(s=>s.rarity>0&&s.spawnableItem!=null&&s.spawnableItem.isScrap&&s.spawnableItem.spawnPrefab!=null&&s.spawnableItem.spawnPrefab.GetComponent<NetworkObject>()!=null).ToArray();
            if(eligible.Length==0)return null;
            // Weighted pick by rarity: with rarities 10 and 30 the total is 40, and ticket 25
            // becomes 15 after the first and −15 after the second, choosing the second.
            int weight=eligible.Sum(s=>Math.Max(0,s.rarity)),ticket=rng.Next(Math.Max(1,weight));Item chosen=eligible[eligible.Length-1].spawnableItem;
            foreach(var candidate in eligible){ticket-=candidate.rarity;if(ticket<0){chosen=candidate.spawnableItem;break;}}
            var obj=UnityEngine.Object.Instantiate(chosen.spawnPrefab,position,Quaternion.Euler(chosen.restingRotation));
            var network=obj.GetComponent<NetworkObject>();var grab=obj.GetComponent<GrabbableObject>();
            // Destroyed before Spawn, so a failed object is never networked.
            if(grab==null){UnityEngine.Object.Destroy(obj);return null;}
            // Value is set and the item added to the ledger only after the network spawn.
            network.Spawn();plugin.Weights.Extra(grab,"extra_loot");grab.SetScrapValue(value);plugin.Director.Ledger.Add(grab);
            return grab;
        }
        public void Reset(){pending.Clear();budget.Reset();outdoorPoints.Clear();scanAt=0;}
    }
    [HarmonyPatch(typeof(EnemyAI),"KillEnemy")]
    internal static class TrophyKillPatch {
        /// <summary>
        /// Exceptions are caught so a failure here never reaches the game's kill path; each active
        /// trophies event gets an audit error.
        /// </summary>
        private static void Postfix(EnemyAI __instance,bool destroy){
            if(!Plugin.IsHost||Plugin.Instance is null)return;
            try{Plugin.Instance.Director.Loot.Killed(__instance,destroy);}
            catch(Exception error){foreach(var e in Plugin.Instance.Director.Active.Where(e=>e.Definition.Kind=="trophies"))Plugin.Instance.Audit.Error(e.Definition.Id,error.Message);Plugin.Instance.LogWarning("TROPHY_FAILED "+error);}
        }
    }
    [BepInPlugin("local.hostevents.chat","Lethal Shift","0.5.0")]
    public sealed class Plugin:BaseUnityPlugin {
        public static Plugin Instance{get;private set;}
        public EventDirector Director{get;private set;}
        public ConfigEntry<bool> EventsEnabled{get;private set;}
        public ConfigEntry<int> RampDays{get;private set;}
        public ConfigEntry<string> ForceNext{get;private set;}
        public ConfigEntry<ModLanguage> Language{get;private set;}
        /// <summary>
        /// Any language other than English gets the Russian text.
        /// </summary>
        public string T(string ru,string en){return Language.Value==ModLanguage.English?en:ru;}
        internal LaunchEvents Launch{get;private set;}
        internal EventAudit Audit{get;private set;}
        internal WeightDiagnostics Weights{get;private set;}
        public ConfigEntry<bool> ExperimentalMobile{get;private set;}
        public ConfigEntry<bool> ExperimentalEscape{get;private set;}
        public ConfigEntry<bool> ExperimentalInfection{get;private set;}
        public ConfigEntry<bool> ExperimentalSwap{get;private set;}
        public ConfigEntry<int> AddonChance{get;private set;}
        public ConfigEntry<float> PanelX{get;private set;}
        public ConfigEntry<float> PanelY{get;private set;}
        public static bool IsHost=>NetworkManager.Singleton!=null&&NetworkManager.Singleton.IsListening&&NetworkManager.Singleton.IsHost;
        /// <summary>
        /// Unknown event ids count as disabled.
        /// </summary>
        public bool EventEnabled(string id){ConfigEntry<bool> entry;return eventSettings.TryGetValue(id,out entry)&&entry.Value;}
        public void LogInfo(string text){Logger.LogInfo(text);}
        public void LogWarning(string text){Logger.LogWarning(text);}
        public void EnsureSession(){NetworkManager current=NetworkManager.Singleton;if(session!=current)ResetSession(current);}
        /// <summary>
        /// Director, diagnostics, audit and launch objects are built before any setting is bound,
        /// and every HarmonyPatch class in the assembly, including the trophy and power patches
        /// here, is applied by PatchAll.
        /// </summary>
        private void Awake(){
            Instance=this;Director=new EventDirector(this);Weights=new WeightDiagnostics(this);Audit=new EventAudit(this);Launch=new LaunchEvents(this);
            ExperimentalMobile=Config.Bind("Testing","MobileTurrets",false,"Эксперимент: турели на коилхедах / Experimental network-parented turrets. Requires vanilla-client testing.");
            ExperimentalEscape=Config.Bind("Testing","Escapes",false,"Эксперимент: побег мобов / Experimental host-owned escaping AI. Requires vanilla-client testing.");
            ExperimentalInfection=Config.Bind("Testing","Infection",false,"Эксперимент: превращение одинокого игрока в ИИ-мимика. Игрок погибает; маска у vanilla-гостей остаётся. / Experimental lethal AI conversion; native mask remains. Requires vanilla-client testing.");
            ExperimentalSwap=Config.Bind("Testing","ZoneSwap",false,"Эксперимент: обмен зон поддерживаемых монстров. Нужна проверка ИИ и столкновений с vanilla-гостем. Гиганты и Old Birds исключены. / Experimental zone swap; excludes giants and Old Birds. Requires vanilla-client validation.");
            Language=Config.Bind("Interface","Language",ModLanguage.Russian,"Язык / Language: Russian or English. Host chooses the shared chat language. Change takes effect immediately.");
            EventsEnabled=Config.Bind("Events","Enabled",true,"События выбирает только хост. / Host selects events. Enable for the next landing; disabling cancels current effects.");
            RampDays=Config.Bind("Events","RampDays",30,new ConfigDescription("Дней до максимального накала / Saved days to maximum intensity.",new AcceptableValueRange<int>(10,100)));
            ForceNext=Config.Bind("Testing","ForceNextEvent","","ID события на следующую высадку / Event ID for next landing. Consumed on attempt; bypasses day threshold, checks moon availability.");
            AddonChance=Config.Bind("Addons","Chance",25,new ConfigDescription("Шанс первого дополнения, %. Второе в три раза реже; максимум два. / First addon chance, %. Second is three times rarer; max two.",new AcceptableValueRange<int>(0,100)));
            pausePanel=Config.Bind("Interface","PausePanel",true,"Окно событий в паузе / Show host pause panel.");
            PanelX=Config.Bind("Interface","PanelX",1f,new ConfigDescription("Положение окна по горизонтали / Window horizontal position (0 left, 1 right).",new AcceptableValueRange<float>(0,1)));
            PanelY=Config.Bind("Interface","PanelY",0f,new ConfigDescription("Положение окна по вертикали / Window vertical position (0 top, 1 bottom).",new AcceptableValueRange<float>(0,1)));
            eventsWindow=new EventsWindow(this);
            // One switch per catalog event, on by default, described in both languages.
            foreach(var item in EventCatalog.All)eventSettings[item.Id]=Config.Bind("Event switches",item.Id,true,item.Name+": "+item.Description+" / "+Localization.Name(item,ModLanguage.English)+": "+Localization.Description(item,ModLanguage.English));
            enabledChat=Config.Bind("Chat","Enabled",true,"Показывать события всем в чате / Announce events in shared vanilla chat.");
            interval=Config.Bind("Chat","MessageInterval",1.5f,new ConfigDescription("Пауза между сообщениями, секунд / Message interval in seconds.",new AcceptableValueRange<float>(1f,5f)));
            harmony=new Harmony("local.hostevents.chat");
            harmony.PatchAll(typeof(Plugin).Assembly);
            HostEventsRuntime.Attach(this);
            Logger.LogInfo("READY Lethal Shift 0.5.0; catalog="+EventCatalog.All.Length+"; persistent runtime attached");
        }
        /// <summary>
        /// Passes landingNumber+1 because QueueRound increments the counter only when the round is
        /// accepted.
        /// </summary>
        public bool PublishRound(string roundKey,IEnumerable<string>shortNames){return QueueRound(roundKey,CompactSummary.Format(shortNames,landingNumber+1,Language.Value==ModLanguage.English));}
        public bool PublishEvents(string roundKey,IEnumerable<EventDef>events){return QueueRound(roundKey,CompactSummary.FormatEvents(events,landingNumber+1,Language.Value));}
        /// <summary>
        /// Accepts a round only for the host, with chat on, a non-empty key differing from the last
        /// queued one, and at least one message.
        /// </summary>
        private bool QueueRound(string roundKey,string[]messages){
            var network=NetworkManager.Singleton;
            if(network==null||!network.IsListening||!network.IsHost)return false;
            if(session!=network)ResetSession(network);
            if(!enabledChat.Value||string.IsNullOrEmpty(roundKey)||lastRound==roundKey)return false;
            if(messages.Length==0)return false;
            // Drops any notices still queued so the round summary goes out alone.
            landingNumber++;pending.Clear();
            foreach(var message in messages)pending.Enqueue(message);
            // First message is sent on the next update; everything must go out within 15 s, so at
            // the default 1.5 s interval about eleven messages fit and the rest are dropped.
            lastRound=roundKey;nextSend=Time.unscaledTime;expires=nextSend+15f;
            Logger.LogInfo("CHAT_QUEUED round="+roundKey+" messages="+messages.Length);return true;
        }
        public void CancelPending(){pending.Clear();}
        /// <summary>
        /// Mirrors the queue-size and hidden-summary checks PublishNotice applies.
        /// </summary>
        internal bool CanPublishNotice=>enabledChat.Value&&pending.Count<2&&!Director.SummaryHidden;
        public void PublishNotice(string text){
            // Event-tagged notices are held back when warnings are off or the briefing is partial;
            // other notices still pass unless the summary is hidden.
            if(Director.SummaryHidden || ((Director.NoWarnings||Director.PartialBriefing)&&(text.StartsWith("[Ивент",StringComparison.Ordinal)||text.StartsWith("[Event",StringComparison.Ordinal))))return;
            if(!IsHost||!enabledChat.Value||text.Length>CompactSummary.Limit||pending.Count>=2)return;
            // The 48-character limit applies before tinting; each notice also pushes the expiry
            // out, giving any queued round messages more time.
            pending.Enqueue(CompactSummary.Tint(text,"#7ADCE8"));expires=Time.unscaledTime+15f;
        }
        /// <summary>
        /// Director, diagnostics and audit tick on every call, before and regardless of the host
        /// check.
        /// </summary>
        internal void RuntimeUpdate(){
            Director.Tick();
            Weights.Tick();Audit.Tick();
            var network=NetworkManager.Singleton;
            // Called with null on every non-host update; only the first call after leaving a
            // session disconnects the director.
            if(network==null||!network.IsListening||!network.IsHost){ResetSession(null);return;}
            if(session!=network)ResetSession(network);
            if(!enabledChat.Value||Time.unscaledTime>expires)pending.Clear();
            if(pending.Count==0||Time.unscaledTime<nextSend||HUDManager.Instance==null||!HUDManager.Instance.IsSpawned)return;
            // Peeked before sending and dequeued after, so a message whose send throws stays
            // queued.
            string message=pending.Peek();HUDManager.Instance.AddTextToChatOnServer(message);pending.Dequeue();Logger.LogInfo("CHAT_SENT "+message);nextSend=Time.unscaledTime+interval.Value;
        }
        /// <summary>
        /// Director and launch state are cleared only when the session actually changes; chat state
        /// is cleared on every call.
        /// </summary>
        private void ResetSession(NetworkManager network){if(session!=network)Director.Disconnect();if(session!=network)Launch.Clear();session=network;lastRound=null;landingNumber=0;pending.Clear();}
        private void OnDestroy(){Logger.LogInfo("BOOTSTRAP_DESTROYED; persistent runtime keeps events and patches alive");}
        /// <summary>
        /// Clears Instance only if it still points here, so another plugin instance is left
        /// untouched.
        /// </summary>
        internal void Shutdown(){eventsWindow?.Dispose();Director?.Disconnect();Audit?.Save();harmony?.UnpatchAll(harmony.Id);if(Instance==this)Instance=null;pending.Clear();}
        internal void RuntimeOnGUI() {
            if(!pausePanel.Value||!IsHost||StartOfRound.Instance==null)return;
            // Looks for the quick menu at most every 2 s until found.
            if(quickMenu==null&&Time.unscaledTime>=nextMenuSearch){
                nextMenuSearch=Time.unscaledTime+2;
                quickMenu=UnityEngine.Object.FindObjectOfType<QuickMenuManager>();
            }
            if(quickMenu==null||!quickMenu.isMenuOpen)return;
            // Stays hidden while the settings, keybinds or confirm panels are open.
            if((quickMenu.settingsPanel!=null&&quickMenu.settingsPanel.activeInHierarchy)||
                (quickMenu.KeybindsPanel!=null&&quickMenu.KeybindsPanel.activeInHierarchy)||
                (quickMenu.PleaseConfirmChangesSettingsPanel!=null&&quickMenu.PleaseConfirmChangesSettingsPanel.activeInHierarchy))return;
            HostEventsRuntime.RecordPanelVisible();
            eventsWindow.Draw();
        }
        private readonly Queue<string>pending=new Queue<string>();
        private readonly Dictionary<string,ConfigEntry<bool>>eventSettings=new Dictionary<string,ConfigEntry<bool>>();
        private ConfigEntry<bool>enabledChat;private ConfigEntry<float>interval;private NetworkManager session;private string lastRound;private float nextSend,expires;private int landingNumber;
        private ConfigEntry<bool>pausePanel;private Harmony harmony;private QuickMenuManager quickMenu;private float nextMenuSearch;private EventsWindow eventsWindow;
    }
    /// <summary>
    /// Keeps facility power off for a set time by answering the SwitchPower prefix; Tick must run
    /// to release the lock and restore power.
    /// </summary>
    internal sealed class PowerFailure {
        private readonly Plugin plugin;
        private BreakerBox breaker;
        private RoundManager manager;
        private float until,nextLog;
        public string EventId{get;private set;}
        public bool Locked=>EventId!=null&&Time.time<until;
        /// <summary>
        /// Rounded up, so 3.2 s left reads as 4.
        /// </summary>
        public int Remaining=>Mathf.Max(0,Mathf.CeilToInt(until-Time.time));
        public PowerFailure(Plugin owner){plugin=owner;}
        public void Begin(string id,float seconds,RoundManager rm,BreakerBox box){
            // Switching power off goes through the prefix untouched because it only ever blocks
            // on=true.
            EventId=id;until=Time.time+seconds;breaker=box;manager=rm;rm.SwitchPower(false);
            plugin.LogInfo("POWER_LOCK event="+id+" seconds="+seconds);
        }
        public bool BlockPowerOn(){
            if(!Locked)return false;
            // Forces the breaker back to off while locked; logging is limited to once per 2 s.
            if(breaker!=null)breaker.isPowerOn=false;
            if(Time.time>=nextLog){nextLog=Time.time+2;plugin.LogInfo("POWER_REPAIR_BLOCKED event="+EventId+" remaining="+Remaining);}
            return true;
        }
        public void Tick(){
            // Runs once after the timer ends; while locked or idle it does nothing.
            if(EventId==null||Locked)return;
            // EventId is cleared before SwitchPower(true) so the prefix no longer blocks it.
            string id=EventId;EventId=null;
            // Power comes back only if every breaker lever is on and the level has not lost power
            // permanently.
            if(breaker!=null&&manager!=null&&breaker.leversSwitchedOff<=0&&!manager.powerOffPermanently)manager.SwitchPower(true);
            plugin.LogInfo("POWER_UNLOCK event="+id);
        }
        public void Reset(){EventId=null;breaker=null;manager=null;until=0;nextLog=0;}
    }
    [HarmonyPatch(typeof(RoundManager),"SwitchPower")]
    internal static class PowerRepairPatch {
        /// <summary>
        /// Returning false skips the original; that happens only for on=true, on the host, while
        /// the power lock is active.
        /// </summary>
        private static bool Prefix(bool on){return !on||!Plugin.IsHost||Plugin.Instance is null||!Plugin.Instance.Director.Power.BlockPowerOn();}
    }
}
