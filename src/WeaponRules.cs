/*
 * Recognises the four melee weapon item names, ignoring case; any other name, including null,
 * counts as not melee.
 */
using System;

namespace HostEventsChat
{
    internal static class WeaponRules
    {
        public static bool MeleeName(string name) =>
            string.Equals(name, "Shovel", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(name, "Kitchen knife", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(name, "Stop sign", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(name, "Yield sign", StringComparison.OrdinalIgnoreCase);
    }
}
