/*
 * Picks vents so that each is used evenly. A vent is unavailable for 60 seconds after its last
 * use, and among the available ones a random vent with the lowest use count is chosen. Record must
 * be called after each pick, or neither rule takes effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace HostEventsChat
{
    internal sealed class VentRotation
    {
        private readonly Dictionary<int, (int count, float time)> used = new Dictionary<int, (int count, float time)>();
        public bool Available(int id, float now) =>
            !used.TryGetValue(id, out var state) || now - state.time >= 60f;

        public int? Pick(IEnumerable<int> candidates, float now, Random rng)
        {
            // Duplicates are removed first so an id listed twice gets no extra chance.
            int[] available = candidates.Distinct().Where(id => Available(id, now)).ToArray();
            if (available.Length == 0) return null;
            int min = available.Min(id => used.TryGetValue(id, out var state) ? state.count : 0);
            int[] fair = available.Where(id => (used.TryGetValue(id, out var state) ? state.count : 0) == min).ToArray();
            return fair[rng.Next(fair.Length)];
        }
        public void Record(int id, float now) =>
            used[id] = (used.TryGetValue(id, out var state) ? state.count + 1 : 1, now);
        public void Reset() => used.Clear();
    }
}
