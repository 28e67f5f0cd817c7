/*
 * Simulates a timed ship power failure on the host. Begin saves the current light state, turns the
 * lights off and ejects whoever is at the terminal. Tick ejects the terminal user again once a
 * second until the deadline, then calls Reset, which puts back the saved light state. The Harmony
 * prefixes read the shared Active and BlocksTeleport flags to refuse light-on requests, terminal
 * use and purchases, and, from tier 2, teleports. Tick must be called regularly, or the failure
 * never ends on its own.
 */
using HarmonyLib;
using UnityEngine;

namespace HostEventsChat
{
    internal sealed class ShipFailure
    {
        private readonly Plugin plugin;
        private float until;
        private float nextKick;
        private int tier;
        private ShipLights lights;
        private bool previousLight;
        public bool Active { get; private set; }
        /// <summary>
        /// Teleports are blocked only at tier 2 or higher; tier 1 still cuts lights, terminal use
        /// and purchases.
        /// </summary>
        public bool BlocksTeleport => Active && tier >= 2;
        /// <summary>
        /// Seconds left, rounded up and floored at zero: with 10.2 s to go it reports 11, and after
        /// the deadline it reports 0 until the next Tick clears Active.
        /// </summary>
        public int Remaining => Mathf.Max(0, Mathf.CeilToInt(until - Time.time));

        public ShipFailure(Plugin owner) { plugin = owner; }

        public void Begin(int level, float duration)
        {
            // A second Begin during a failure is ignored, so the first tier, deadline and saved
            // light state stand.
            if (Active) return;
            lights = Object.FindObjectOfType<ShipLights>();
            // Saved before switching off so Reset can restore whatever the crew had; false when no
            // lights object exists.
            previousLight = lights != null && lights.areLightsOn;
            tier = level;
            until = Time.time + duration;
            Active = true;
            if (lights != null) lights.SetShipLightsClientRpc(false);
            // The first repeat kick is due one second later, matching the cadence Tick keeps.
            KickTerminal(); nextKick = Time.time + 1f;
            plugin.LogInfo($"SHIP_POWER_OFF tier={tier} duration={duration}");
        }

        public void KickTerminal()
        {
            Terminal terminal = Object.FindObjectOfType<Terminal>();
            if (terminal != null && terminal.IsSpawned) terminal.KickOffTerminalClientRpc();
        }

        public void Tick()
        {
            if (!Active) return;
            // Expiry is checked before kicking, so the last tick restores power instead of
            // ejecting again.
            if (Time.time >= until) { Reset(); return; }
            if (Time.time >= nextKick) { nextKick = Time.time + 1f; KickTerminal(); }
        }

        public void RejectLights(ShipLights instance) { instance.SetShipLightsClientRpc(false); }

        public void Reset()
        {
            if (!Active) return;
            Active = false;
            // Restoring is skipped off-host or once the lights object has despawned, but Active is
            // cleared either way.
            if (Plugin.IsHost && lights != null && lights.IsSpawned) lights.SetShipLightsClientRpc(previousLight);
            lights = null;
            plugin.LogInfo("SHIP_POWER_RESTORED");
        }
    }

    [HarmonyPatch(typeof(ShipLights), nameof(ShipLights.SetShipLightsServerRpc))]
    internal static class ShipLightFailurePatch
    {
        static bool Prefix(ShipLights __instance, bool setLightsOn)
        {
            // Only requests to turn lights on during a failure are refused; turning them off
            // passes through.
            if (!Plugin.IsHost || Plugin.Instance == null || !Plugin.Instance.Director.ShipPower.Active || !setLightsOn) return true;
            // Sends lights-off to every client instead of just dropping the request.
            Plugin.Instance.Director.ShipPower.RejectLights(__instance);
            return false;
        }
    }

    [HarmonyPatch(typeof(Terminal), nameof(Terminal.SetTerminalInUseServerRpc))]
    internal static class ShipTerminalFailurePatch
    {
        static bool Prefix(bool inUse)
        {
            // Only attempts to start using the terminal are refused, and the user is ejected
            // again; releasing it passes through.
            if (!Plugin.IsHost || Plugin.Instance == null || !Plugin.Instance.Director.ShipPower.Active || !inUse) return true;
            Plugin.Instance.Director.ShipPower.KickTerminal();
            return false;
        }
    }

    [HarmonyPatch(typeof(ShipTeleporter), nameof(ShipTeleporter.PressTeleportButtonServerRpc))]
    internal static class ShipTeleportFailurePatch
    {
        /// <summary>
        /// Returning false skips the original RPC, so a button press does nothing while
        /// BlocksTeleport holds.
        /// </summary>
        static bool Prefix() => !Plugin.IsHost || Plugin.Instance == null || !Plugin.Instance.Director.ShipPower.BlocksTeleport;
    }

    [HarmonyPatch(typeof(Terminal), nameof(Terminal.BuyItemsServerRpc))]
    internal static class ShipPurchaseFailurePatch
    {
        static bool Prefix(Terminal __instance)
        {
            if (!Plugin.IsHost || Plugin.Instance == null || !Plugin.Instance.Director.ShipPower.Active) return true;
            // Resends the unchanged credits and dropship count so clients keep showing the balance
            // from before the refused purchase.
            __instance.SyncGroupCreditsClientRpc(__instance.groupCredits, __instance.numberOfItemsInDropship);
            return false;
        }
    }

    [HarmonyPatch(typeof(Terminal), nameof(Terminal.BeginUsingTerminal))]
    internal static class HostTerminalFailurePatch
    {
        /// <summary>
        /// Stops the host itself from entering the terminal while the power is off.
        /// </summary>
        static bool Prefix() => !Plugin.IsHost || Plugin.Instance == null || !Plugin.Instance.Director.ShipPower.Active;
    }
}
