/*
 * Plays the host's part for the plug-in: loads it through the mod loader stand-in, starts hosting
 * over the first moon with enemies, and runs script commands, each one call of the game as a
 * player or the game itself would make it, printing what the user would see.
 */
using System;
using System.Globalization;
using System.Linq;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace HostExample
{
    public static class HostProgram
    {
        /// <summary>
        /// Shorthand for the running round; every command below reads or changes game state through
        /// this instance.
        /// </summary>
        static StartOfRound Round => StartOfRound.Instance;
        /// <summary>
        /// The host is taken to be the player in slot 0 of the round's player list.
        /// </summary>
        static PlayerControllerB Host => Round.allPlayerScripts[0];

        /// <summary>
        /// Loads the plug-in, builds the game in orbit and hosts a lobby.
        /// </summary>
        public static void Start()
        {
            // The plug-ins are loaded first, so their Awake runs before the game content is built
            // and before hosting starts.
            Chainloader.LoadPlugins(typeof(HostEventsChat.Plugin).Assembly);
            GameContent.Build();
            NetworkManager.Singleton.StartHost();
            EngineLoop.Run(0.5f);
        }

        /// <summary>
        /// Runs one command line; false once the game has quit.
        /// </summary>
        public static bool Execute(string line)
        {
            // Text after '#' is dropped, and a null separator splits on any whitespace with empty
            // pieces removed. For example, "wait 8   # settle" gives ["wait", "8"], and a blank or
            // comment-only line gives no words and is skipped.
            string[] words = line.Split('#')[0].Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return true;
            // The words after the command are joined with single spaces, so "moon  ex  per" gives
            // "ex per" as the name to match.
            string rest = string.Join(" ", words.Skip(1));
            // Numbers are parsed with the invariant culture, so "0.5" reads the same in every
            // locale. A missing or non-numeric word throws here, and Execute does not catch it.
            float Number(int i) => float.Parse(words[i], CultureInfo.InvariantCulture);
            switch (words[0])
            {
                // The cast truncates, so "day 3.7" sets 3 days spent.
                case "day": Round.gameStats.daysSpent = (int)Number(1); break;
                case "moon":
                    // The first level whose name contains the text, ignoring case, is taken. An
                    // empty name matches the first level, because IndexOf of "" is 0.
                    var level = Round.levels.FirstOrDefault(l => l.PlanetName.IndexOf(rest, StringComparison.OrdinalIgnoreCase) >= 0);
                    // The orbit changes only while the ship is in its ship phase; otherwise the
                    // same message is printed as for an unknown name.
                    if (level == null || !Round.inShipPhase) { Console.WriteLine("no moon to orbit named " + rest); return true; }
                    Round.currentLevel = level; Console.WriteLine("ORBIT " + level.PlanetName); break;
                case "land": Round.StartGame(); break;
                case "wait": EngineLoop.Run(Number(1)); break;
                // The second word is the player's slot index and the third is where to put them;
                // see Place.
                case "player": Place(Round.allPlayerScripts[(int)Number(1)], words[2]); break;
                case "kill":
                    // The bare e in the condition uses Unity's bool conversion, which also skips
                    // enemies whose objects were destroyed. Only the first living enemy with a
                    // matching name is killed.
                    var enemy = RoundManager.Instance.SpawnedEnemies.FirstOrDefault(e => e && !e.isEnemyDead && e.enemyType.enemyName.Equals(rest, StringComparison.OrdinalIgnoreCase));
                    if (enemy == null) { Console.WriteLine("no living enemy named " + rest); return true; }
                    enemy.KillEnemy(); Console.WriteLine("KILLED " + enemy.enemyType.enemyName); break;
                case "buy": Buy(rest); break;
                case "grab":
                    // Only the first spawned scrap item that nobody holds is taken.
                    var item = UnityEngine.Object.FindObjectsOfType<GrabbableObject>().FirstOrDefault(i => i.IsSpawned && i.itemProperties.isScrap && !i.isHeld);
                    if (item == null) { Console.WriteLine("no scrap to grab"); return true; }
                    Host.GrabObjectServerRpc(new NetworkObjectReference(item.NetworkObject));
                    Console.WriteLine("GRAB " + item.itemProperties.itemName + " held=" + item.isHeld); break;
                case "drop":
                    // The first filled item slot is dropped.
                    var held = Host.ItemSlots.FirstOrDefault(i => i != null);
                    if (held == null) { Console.WriteLine("nothing held to drop"); return true; }
                    // The item is first lifted the given number of metres above the host, so "drop
                    // 5" starts it 5 m up. The printout repeats the raw word.
                    held.transform.position = Host.transform.position + Vector3.up * Number(1);
                    Host.SetObjectAsNoLongerHeld(false, false, Host.transform.position, held);
                    Console.WriteLine("DROP " + held.itemProperties.itemName + " from " + words[1] + " m"); break;
                case "terminal":
                    var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
                    terminal.BeginUsingTerminal(); Console.WriteLine("TERMINAL in_use=" + terminal.terminalInUse);
                    // The terminal is released again through the server call, so the next terminal
                    // command finds it free.
                    terminal.SetTerminalInUseServerRpc(false); break;
                case "teleport":
                    UnityEngine.Object.FindObjectOfType<ShipTeleporter>().PressTeleportButtonServerRpc();
                    Console.WriteLine("TELEPORT in_ship=" + string.Join(",", Round.allPlayerScripts.Where(p => p.isInHangarShipRoom).Select(p => p.playerClientId))); break;
                case "lights":
                    var lights = UnityEngine.Object.FindObjectOfType<ShipLights>();
                    lights.SetShipLightsServerRpc(true); Console.WriteLine("LIGHTS on=" + lights.areLightsOn); break;
                case "breaker":
                    var breaker = UnityEngine.Object.FindObjectOfType<BreakerBox>();
                    if (breaker == null) { Console.WriteLine("no breaker box on this moon"); return true; }
                    RoundManager.Instance.SwitchPower(true); Console.WriteLine("BREAKER power=" + breaker.isPowerOn); break;
                // This returns before the shared frame at the end: one frame runs and then the
                // panel is printed.
                case "menu": UnityEngine.Object.FindObjectOfType<QuickMenuManager>().isMenuOpen = true; EngineLoop.Frame(); Print(); return true;
                case "click":
                    // Each panel line is split on double spaces, and a button shows as its label
                    // in square brackets. "click Save" therefore needs a "[Save]" piece, or
                    // nothing is clicked.
                    if (!GUI.LastPass.Any(l => l.Split("  ").Contains("[" + rest + "]"))) { Console.WriteLine("no button " + rest); return true; }
                    // Two frames run before printing, one more than most commands, so the panel
                    // shows the state after the click.
                    GUI.Click(rest); EngineLoop.Frame(); EngineLoop.Frame(); Print(); return true;
                case "drag": GUI.Drag(Number(1), Number(2)); EngineLoop.Frame(); EngineLoop.Frame(); Print(); return true;
                case "leave": Round.ShipLeave(); break;
                case "scene": SceneManager.LoadScene(rest); break;
                case "host":
                    // Any word other than "off" starts hosting again, and a missing second word
                    // throws.
                    if (words[1] == "off") NetworkManager.Singleton.Shutdown(); else NetworkManager.Singleton.StartHost();
                    break;
                case "quit":
                    EngineLoop.Quit();
                    // Only methods with at least one patch owner are counted.
                    Console.WriteLine("QUIT patched_methods=" + Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Count > 0));
                    // False tells the caller that the game has quit, and Program then stops
                    // reading the script.
                    return false;
                // An unknown command prints a message and advances no frame.
                default: Console.WriteLine("unknown command " + words[0]); return true;
            }
            // Every command that breaks out of the switch advances exactly one frame here.
            EngineLoop.Frame();
            return true;
        }

        static void Place(PlayerControllerB player, string where)
        {
            // Both flags are recomputed, so moving a player clears the other place. Any word other
            // than "inside", "outside" or "ship" puts the player at the landing position with both
            // flags false.
            player.isInsideFactory = where == "inside"; player.isInHangarShipRoom = where == "ship";
            // Players are spaced 3 units apart by client id. Client 2 goes to Facility + (6, 0, 0)
            // inside, or to (16, 0, -30) outside.
            player.transform.position = where == "inside" ? GameContent.Facility + new Vector3(player.playerClientId * 3f, 0, 0)
                : where == "outside" ? new Vector3(10 + player.playerClientId * 3f, 0, -30) : Round.shipLandingPosition.position;
            Console.WriteLine("PLAYER " + player.playerClientId + " " + where);
        }

        static void Buy(string name)
        {
            var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            int index = Array.FindIndex(terminal.buyableItemsList, i => i.itemName.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (index < 0) { Console.WriteLine("no item for sale named " + name); return; }
            // Integer division truncates the sale price. For example, 30 at 50% costs 15 credits,
            // and 25 at 50% costs 12.
            int price = terminal.buyableItemsList[index].creditsWorth * terminal.itemSalesPercentages[index] / 100;
            if (terminal.groupCredits < price) { Console.WriteLine("not enough credits for " + name); return; }
            // The call gets the credits already reduced by the price and the dropship count plus
            // one.
            terminal.BuyItemsServerRpc(new[] { index }, terminal.groupCredits - price, terminal.numberOfItemsInDropship + 1);
            Console.WriteLine("BUY " + name + " credits=" + terminal.groupCredits + " orders=" + terminal.orderedItemsFromTerminal.Count);
        }

        static void Print()
        {
            Console.WriteLine("PANEL");
            // An entry that spans several lines gets "| " on each of its lines.
            foreach (string text in GUI.LastPass) Console.WriteLine("| " + text.Replace("\n", "\n| "));
        }
    }
}
