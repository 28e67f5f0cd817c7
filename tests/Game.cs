/*
 * The host for the tests: one game per test run, loaded and joined through the example's host
 * program (plug-ins and Harmony patches are global, so it is loaded once). Fresh puts the game back
 * in orbit over Experimentation with the default settings; Run executes script commands and
 * returns what they printed.
 */
using System;
using System.IO;
using System.Linq;
using HostEventsChat;
using HostExample;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HostEventsTests
{
    internal static class Game
    {
        static readonly StringWriter output = new();
        public static string Folder { get; } = Path.Combine(Path.GetTempPath(), "hostevents-tests-" + Environment.ProcessId);
        public static string StartLog { get; private set; }
        public static Plugin LoadedPlugin => Plugin.Instance;
        public static StartOfRound Round => StartOfRound.Instance;
        public static RoundManager Manager => RoundManager.Instance;
        public static Terminal ShipTerminal => UnityEngine.Object.FindObjectOfType<Terminal>();

        static Game()
        {
            Directory.CreateDirectory(Folder);
            Directory.SetCurrentDirectory(Folder);
            Console.SetOut(output);
            HostProgram.Start();
            StartLog = Take();
        }

        static string Take() { string text = output.ToString(); output.GetStringBuilder().Clear(); return text; }

        /// <summary>
        /// Back in orbit over Experimentation on the given day with map seed 1234, hosting a new
        /// lobby, with default settings.
        /// </summary>
        public static void Fresh(int day = 0)
        {
            while (Round.travellingToNewLevel) EngineLoop.Frame();
            EngineLoop.Run(0.2f);
            if (Round.shipHasLanded) HostProgram.Execute("leave");
            HostProgram.Execute("host off"); HostProgram.Execute("host on");
            LoadedPlugin.ForceNext.Value = ""; LoadedPlugin.Language.Value = ModLanguage.Russian; LoadedPlugin.EventsEnabled.Value = true; LoadedPlugin.AddonChance.Value = 25;
            LoadedPlugin.ExperimentalEscape.Value = LoadedPlugin.ExperimentalInfection.Value = LoadedPlugin.ExperimentalMobile.Value = LoadedPlugin.ExperimentalSwap.Value = false;
            foreach (var e in EventCatalog.All) Switch(e.Id).Value = true;
            Round.currentLevel = Round.levels[1]; Round.gameStats.daysSpent = day; Round.randomMapSeed = 1234;
            ShipTerminal.groupCredits = 60;
            Take();
        }
        public static BepInEx.Configuration.ConfigEntry<bool> Switch(string id) => LoadedPlugin.Config.Bind("Event switches", id, true, "");

        /// <summary>
        /// Forces the events and lands.
        /// </summary>
        public static string Land(string events, params string[] then)
        {
            LoadedPlugin.ForceNext.Value = events;
            return Run(new[] { "land" }.Concat(then).ToArray());
        }
        public static string Run(params string[] commands)
        {
            foreach (string command in commands) HostProgram.Execute(command);
            return Take();
        }
        public static string[] Active => LoadedPlugin.Director.Active.Select(a => a.Definition.Id).ToArray();
    }
}
