/*
 * Registers every listener, per-frame hook, late hook, ship-loss handler and slow tick in one
 * fixed sequence, each under a name used in its log text. A registration tied to a feature switch
 * first asks Patcher whether that switch is ready, and is logged and skipped when it is not; the
 * rest always go to Plugin.Step. Several registrations share one switch, so turning "PvP ship
 * combat" off drops PvpPunch's listener and frame hook, FistPose.Late and both PvpCombat slow
 * ticks together. Every feature string used here is spelled exactly as an entry of All.
 */
using System;

namespace VoidCrewFleet
{
    // Feature switches. Listen() registers each feature's listeners and ticks,
    // in order; one that sits behind a switch is skipped when that switch is off.
    internal static class Features
    {
        /// <summary>
        /// Handlers join the FleetRuntime and ShipDeath events with +=, and a multicast delegate
        /// runs its handlers in the order they were added, so this sequence is also their call
        /// order; for example, PvpRoster.PublishLocalId runs before PvpRoster.Tick on every slow
        /// tick. Nothing here unsubscribes, so a second call to Listen would add every handler
        /// twice.
        /// </summary>
        public static void Listen()
        {
            Register("Notice.Listen", () => Notice.Listen());
            Register("HubFleet.Listen", () => HubFleet.Listen());
            Register("PvpTeams.Listen", () => PvpTeams.Listen());
            Register("VoidJumpLink.Listen", "Ships jump together", () => VoidJumpLink.Listen());
            Register("PvpMatch.Listen", "PvP match result", () => PvpMatch.Listen());
            Register("PvpSabotage.Listen", "PvP panel sabotage", () => PvpSabotage.Listen());
            Register("PvpPunch.Listen", "PvP ship combat", () => PvpPunch.Listen());
            Register("PvpTurrets.Listen", "PvP turrets shoot enemy players", () => PvpTurrets.Listen());
            Register("PvpHack.Listen", "PvP hacking terminal", () => PvpHack.Listen());

            Register("PvpPunch.Frame", "PvP ship combat", () => FleetRuntime.Frame += PvpPunch.Frame);
            Register("PvpTurrets.Frame", "PvP turrets shoot enemy players", () => FleetRuntime.Frame += PvpTurrets.Frame);
            Register("PvpHack.Frame", "PvP hacking terminal", () => FleetRuntime.Frame += PvpHack.Frame);
            Register("PvpVoice.Frame", "PvP proximity voice", () => FleetRuntime.Frame += PvpVoice.Frame);
            Register("ShipResources.Frame", "Per-ship resources", () => FleetRuntime.Frame += ShipResources.Frame);
            Register("Spectator.Frame", "Spectators", () => FleetRuntime.Frame += Spectator.Frame);
            Register("CrewList.Frame", () => FleetRuntime.Frame += CrewList.Frame);
            Register("FistPose.Late", "PvP ship combat", () => FleetRuntime.Late += FistPose.Late);

            // These five ShipLost handlers run in this order when the event fires, and each sits
            // behind its own switch, so any subset of them may be present.
            Register("ShipResources.OnShipLost", "Per-ship resources",
                () => ShipDeath.ShipLost += ShipResources.OnShipLost);
            Register("Spectator.OnShipLost", "Spectators",
                () => ShipDeath.ShipLost += Spectator.OnShipLost);
            Register("FleetReturn.OnShipLost", "Return to hub",
                () => ShipDeath.ShipLost += FleetReturn.OnShipLost);
            Register("ShipMarkers.OnShipLost", "Pings and ship markers per ship",
                () => ShipDeath.ShipLost += ShipMarkers.OnShipLost);
            Register("CloneTubeScreen.OnShipLost", "Several player ships",
                () => ShipDeath.ShipLost += CloneTubeScreen.OnShipLost);
            // This assigns rather than subscribes, so it replaces whatever HoldSpawns held. The
            // lambda reads PvpTeams.Choosing on every call and so follows its current value; with
            // "Several player ships" off, HoldSpawns is left as it was.
            Register("CloneTubes.HoldSpawns", "Several player ships",
                () => CloneTubes.HoldSpawns = () => PvpTeams.Choosing);

            Register("HackTerminal.EnsureRegistered", "PvP hacking terminal",
                () => FleetRuntime.Slow += HackTerminal.EnsureRegistered);
            Register("HubFleet.Poll", () => FleetRuntime.Slow += HubFleet.Poll);
            Register("PvpRoster.PublishLocalId", () => FleetRuntime.Slow += PvpRoster.PublishLocalId);
            Register("PvpRoster.Tick", () => FleetRuntime.Slow += PvpRoster.Tick);
            Register("CloneTubes.Recode", "Several player ships", () => FleetRuntime.Slow += CloneTubes.Recode);
            Register("ShipDeath.Tick", "Several player ships", () => FleetRuntime.Slow += ShipDeath.Tick);
            Register("PvpTeams.KeepHubTeamsComplete", () => FleetRuntime.Slow += PvpTeams.KeepHubTeamsComplete);
            Register("PvpTeamScreen.Tick", () => FleetRuntime.Slow += PvpTeamScreen.Tick);
            Register("CrewBadge.Tick", () => FleetRuntime.Slow += CrewBadge.Tick);
            Register("CrewList.Tick", () => FleetRuntime.Slow += CrewList.Tick);
            Register("PvpCombat.KeepFactions", "PvP ship combat", () => FleetRuntime.Slow += PvpCombat.KeepFactions);
            Register("PvpCombat.KeepHostility", "PvP ship combat", () => FleetRuntime.Slow += PvpCombat.KeepHostility);
            Register("PvpMatch.Tick", "PvP match result", () => FleetRuntime.Slow += PvpMatch.Tick);
            Register("PvpSabotage.Apply", "PvP panel sabotage", () => FleetRuntime.Slow += PvpSabotage.Apply);
            Register("PvpHack.Tick", "PvP hacking terminal", () => FleetRuntime.Slow += PvpHack.Tick);
            Register("PvpArena.Tick", "PvP arena", () => FleetRuntime.Slow += PvpArena.Tick);
            Register("PvpMarkers.Tick", "PvP enemy markers", () => FleetRuntime.Slow += PvpMarkers.Tick);
            Register("ShipMarkers.Tick", "Pings and ship markers per ship", () => FleetRuntime.Slow += ShipMarkers.Tick);
            Register("HelmIsolation.Tick", "Helm and outside camera per ship", () => FleetRuntime.Slow += HelmIsolation.Tick);
            Register("ProgressionGuard.Tick", "Progression pause", () => FleetRuntime.Slow += ProgressionGuard.Tick);
            Register("FleetApi.Tick", () => FleetRuntime.Slow += FleetApi.Tick);
            Register("AutoTest.Tick", () => FleetRuntime.Slow += AutoTest.Tick);
        }

        /// <summary>
        /// Registration with no switch: the action goes to Plugin.Step with a "Registering ..."
        /// label built from the name, which is the only use of that name here.
        /// </summary>
        private static void Register(string what, Action register) => Plugin.Step("Registering " + what, register);

        // A feature the player turned off is not registered at all.
        private static void Register(string what, string feature, Action register)
        {
            // The switch is read once, while Listen runs; handlers added past this point are not
            // checked against it again here. A skipped step logs both names, for example "Not
            // running PvpArena.Tick: PvP arena is off."
            if (!Patcher.IsReady(feature))
            {
                Log.Info("Not running " + what + ": " + feature + " is off.");
                return;
            }
            Register(what, register);
        }

        // Every feature switch, in order.
        public static readonly string[] All =
        {
            "48-player rooms", "Modded-session rules", "Progression pause",
            "Fleet session data", "Fleet choices in the hub",
            "Fleet loadout terminal", "Fleet missions on the galaxy map",
            "Several player ships", "Ships kept apart",
            "Pings and ship markers per ship", "Per-ship resources",
            "Ship voice and sounds per ship", "Helm and outside camera per ship",
            "Ships jump together", "Fleet Pilgrimage enemies",
            "Crew list per ship", "PvP ship combat", "PvP match result",
            "PvP boarding rules", "PvP panel sabotage", "PvP enemy markers",
            "PvP proximity voice", "PvP turrets shoot enemy players", "Spectators",
            "Return to hub", "PvP hacking terminal", "PvP arena",
        };
    }
}
