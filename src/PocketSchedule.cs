/*
 * Draws a random wait and a weighted random pair of player ids, remembering the last two pairs so
 * that repeats come up less often. It also cuts a price by 15% per impact, so 200 after two hits
 * becomes 140.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.AI;

public sealed class PocketSchedule {
  string last, previous;
  /// <summary>
  /// The mean of two uniform draws gives 30 to 200 seconds, with values near 115 most likely.
  /// </summary>
  public double Delay(Random rng) { return 30 + 170 * (rng.NextDouble() + rng.NextDouble()) / 2; }
  public (ulong, ulong)? Pair(IEnumerable<ulong> eligible, Random rng) {
    var ids = eligible.Distinct().OrderBy(x => x).ToArray();
    var pairs = new List<(ulong First, ulong Second, string Key, double Weight)>();
    for (var i = 0; i < ids.Length; i++)
      for (var j = i + 1; j < ids.Length; j++) {
        // The ids are sorted, so a pair gets the same key whatever order the input lists them in.
        var key = ids[i] + ":" + ids[j];
        pairs.Add((ids[i], ids[j], key, key == last ? .25 : key == previous ? .65 : 1));
      }
    if (pairs.Count == 0) return null;
    var r = rng.NextDouble() * pairs.Sum(p => p.Weight);
    foreach (var p in pairs) {
      r -= p.Weight;
      if (r < 0) {
        previous = last;
        last = p.Key;
        return (p.First, p.Second);
      }
    }
    throw new InvalidOperationException();
  }
}
public static class FragilePrice { public static int AfterImpacts(int original, int hits) { return (int)(Math.Max(0, original) * Math.Max(0, 100 - 15L * Math.Max(0, hits)) / 100); } }
