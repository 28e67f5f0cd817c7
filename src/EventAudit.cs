/*
 * Collects, for each event of the current landing, the evidence that it really did something and
 * writes the verdicts to HostEvents-audit.txt in the mod loader's folder. Signals, errors and
 * delayed checks (Expect, run by Tick a few seconds later) fill the landing's record; EndRound
 * closes it with one verdict per event. CheckAll tests every catalogue event in orbit, and a test
 * run hands one untested event per landing to the director through ForMoon.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace HostEventsChat
{
    internal sealed class EventAudit
    {
        private sealed class Entry
        {
            public bool Confirmed;
            public readonly List<string> Details = new();
            public readonly List<string> Errors = new();
        }
        private readonly Plugin plugin;
        /// <summary>
        /// The landing's record by event id. Signals that come before Started (a route's arrival)
        /// are kept for the landing that opens next.
        /// </summary>
        private readonly Dictionary<string, Entry> record = new();
        private bool open;
        private int landings;
        private string moon = "";
        /// <summary>
        /// Checks waiting to run, each with the Time.time at which it is due.
        /// </summary>
        private readonly List<(string Id, Func<bool> Check, float Due)> expectations = new();
        private readonly List<string> report = new();
        private readonly List<string> tested = new();
        public string Summary { get; private set; } = "";
        public bool Sequence { get; private set; }

        public EventAudit(Plugin owner) { plugin = owner; }

        private Entry For(string id)
        {
            if (!record.TryGetValue(id, out var entry)) record[id] = entry = new Entry();
            return entry;
        }
        public void Started(List<EventDef> chosen)
        {
            open = true; landings++;
            moon = StartOfRound.Instance?.currentLevel?.PlanetName ?? "";
            foreach (var e in chosen) For(e.Id);
        }
        /// <summary>
        /// A detail repeated while a status lasts is kept once; confirmed marks the effect as seen.
        /// </summary>
        public void Signal(string id, string detail, bool confirmed = false)
        {
            var entry = For(id);
            if (!entry.Details.Contains(detail)) entry.Details.Add(detail);
            entry.Confirmed |= confirmed;
        }
        public void Error(string id, string message)
        {
            var entry = For(id);
            if (!entry.Errors.Contains(message)) entry.Errors.Add(message);
        }
        public void ObserveKind(string kind, string detail, bool confirmed)
        {
            foreach (var e in plugin.Director.Active.Where(e => e.Definition.Kind == kind).ToArray()) Signal(e.Definition.Id, detail, confirmed);
        }
        public void Expect(string id, Func<bool> check) { expectations.Add((id, check, Time.time + 3f)); }
        public void CancelPendingObservations() { expectations.Clear(); }
        public void Tick()
        {
            foreach (var item in expectations.Where(x => Time.time >= x.Due).ToArray())
            {
                expectations.Remove(item);
                try { bool seen = item.Check(); Signal(item.Id, seen ? "expectation_met" : "expectation_failed", seen); }
                catch (Exception error) { Error(item.Id, "EXPECT_FAILED: " + error.Message); }
            }
        }
        /// <summary>
        /// Writes one verdict per event of the open landing and saves the report.
        /// </summary>
        public void EndRound()
        {
            if (!open) return;
            open = false;
            report.Add($"LANDING {landings} moon={moon}");
            foreach (var e in plugin.Director.Active) For(e.Definition.Id);
            foreach (var pair in record)
            {
                string verdict = pair.Value.Errors.Count > 0 ? "ERROR" : pair.Value.Confirmed ? "CONFIRMED" : "NO_EVIDENCE";
                report.Add($"  {pair.Key}: {verdict}; {string.Join("; ", pair.Value.Details.Concat(pair.Value.Errors.Select(e => "error=" + e)))}");
            }
            record.Clear();
            Save();
        }
        public void Save()
        {
            try { File.WriteAllLines(Path.Combine(Paths.BepInExRootPath, "HostEvents-audit.txt"), new[] { "HostEvents audit, local.hostevents.chat 0.5.0" }.Concat(report)); }
            catch (Exception error) { plugin.LogWarning("AUDIT_SAVE_FAILED " + error.Message); }
        }
        /// <summary>
        /// Checks every catalogue event against the moon the ship is at: English text, availability
        /// and, for parameter kinds, a field probe. Also logs every player's carry weight.
        /// </summary>
        public void CheckAll()
        {
            plugin.Weights.Snapshot();
            SelectableLevel level = StartOfRound.Instance?.currentLevel;
            if (level == null) { Summary = plugin.T("Нет луны для проверки", "No moon to check"); return; }
            int available = 0, applied = 0, english = 0;
            report.Add("CHECK_ALL moon=" + level.PlanetName);
            foreach (EventDef e in EventCatalog.All)
            {
                bool hasEnglish = Localization.HasEnglish(e.Id), here = plugin.Director.Available(e, level);
                string detail = "UNAVAILABLE_HERE";
                if (here)
                {
                    try { if (plugin.Director.ProbeParameters(e, level, out detail)) applied++; }
                    catch (Exception error) { detail = "PROBE_ERROR: " + error.Message; }
                }
                if (hasEnglish) english++;
                if (here) available++;
                report.Add($"  {e.Id}: english={(hasEnglish ? "yes" : "NO")} available={(here ? "yes" : "no")} {detail}");
            }
            Summary = plugin.T($"Ивентов {EventCatalog.All.Length}: доступно {available}, параметры {applied}, англ. {english}",
                $"{EventCatalog.All.Length} events: {available} available, {applied} parameters applied, {english} in English");
            plugin.LogInfo("AUDIT_CHECK_ALL " + Summary);
            Save();
        }
        public void StartSequence()
        {
            Sequence = true; tested.Clear();
            plugin.LogInfo("AUDIT_SEQUENCE started");
        }
        /// <summary>
        /// Ends the run and reports which events were tested and which were not.
        /// </summary>
        public void StopSequence()
        {
            if (!Sequence) return;
            Sequence = false;
            report.Add("TEST_RUN tested=" + string.Join(",", tested));
            report.Add("TEST_RUN untested=" + string.Join(",", EventCatalog.All.Select(e => e.Id).Except(tested)));
            plugin.LogInfo("AUDIT_SEQUENCE stopped tested=" + tested.Count);
            Save();
        }
        /// <summary>
        /// The next untested event available on this moon while a test run is on; the run stops
        /// when none is left.
        /// </summary>
        public EventDef ForMoon(SelectableLevel level)
        {
            if (!Sequence) return null;
            EventDef next = EventCatalog.All.FirstOrDefault(e => !tested.Contains(e.Id) && plugin.Director.Available(e, level));
            if (next == null) { StopSequence(); return null; }
            tested.Add(next.Id);
            return next;
        }
    }
}
