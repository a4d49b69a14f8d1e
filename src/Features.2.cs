/*
 * Holds the plugin's list of feature names and, in Listen, wires each feature's handlers to the
 * runtime's Frame, Late and Slow hooks and to the ship-lost event in one place.
 */
using CG.Ship;

namespace VoidCrewFleet
{
    /// <summary>
    /// The list of the plugin's features and the place where their handlers are
    /// hooked up.
    /// </summary>
    internal static class Features
    {
        public static readonly string[] All = new string[]
        {
            "24-player rooms",
            "Modded-session rules",
            "Progression pause",
            "Fleet session data",
            "Two ships in the hub",
            "Two-ship loadout terminal",
            "Fleet missions on the galaxy map",
            "Two player ships",
            "Ships kept apart",
            "Pings and ship markers per ship",
            "Per-ship resources",
            "Ship voice and sounds per ship",
            "Helm and outside camera per ship",
            "Two ships jump together",
            "Fleet Pilgrimage enemies",
            "PvP ship combat",
            "PvP match result",
            "PvP boarding rules",
            "PvP panel sabotage",
            "PvP enemy markers",
            "PvP proximity voice",
            "PvP turrets shoot enemy players",
            "Spectators",
            "Return to hub",
            "PvP hacking terminal",
            "PvP arena",
        };

        /// <summary>
        /// Meant to run once: each += adds another subscription, so a second call would make every
        /// handler run twice per tick.
        /// </summary>
        public static void Listen()
        {
            Notice.Listen();
            HubFleet.Listen();
            PvpTeams.Listen();
            PvpMatch.Listen();
            PvpSabotage.Listen();
            PvpPunch.Listen();
            PvpTurrets.Listen();
            PvpHack.Listen();
            // Each hook gets the methods named for it: Frame handlers here, Late for the fist
            // pose, and Slow handlers further down.
            FleetRuntime.Frame += PvpPunch.Frame;
            FleetRuntime.Frame += PvpTurrets.Frame;
            FleetRuntime.Frame += PvpHack.Frame;
            FleetRuntime.Frame += PvpVoice.Frame;
            FleetRuntime.Frame += ShipResources.Frame;
            FleetRuntime.Frame += Spectator.Frame;
            FleetRuntime.Late += FistPose.Late;
            // A lost ship is reported to three features: resources, spectators and the return to
            // hub.
            ShipDeath.ShipLost += ShipResources.OnShipLost;
            ShipDeath.ShipLost += Spectator.OnShipLost;
            ShipDeath.ShipLost += FleetReturn.OnShipLost;
            // An assignment, not +=, so it replaces any earlier hook; the lambda reads
            // PvpTeams.Choosing each time it is called, not once now.
            CloneTubes.HoldSpawns = () => PvpTeams.Choosing;
            FleetRuntime.Slow += HackTerminal.EnsureRegistered;
            FleetRuntime.Slow += HubFleet.Poll;
            FleetRuntime.Slow += PvpRoster.PublishLocalId;
            FleetRuntime.Slow += PvpRoster.Tick;
            FleetRuntime.Slow += CloneTubes.Recode;
            FleetRuntime.Slow += PvpTeams.KeepHubTeamsComplete;
            FleetRuntime.Slow += PvpTeamScreen.Tick;
            FleetRuntime.Slow += PvpCombat.KeepFactions;
            FleetRuntime.Slow += PvpCombat.KeepHostility;
            FleetRuntime.Slow += PvpMatch.Tick;
            FleetRuntime.Slow += PvpSabotage.Apply;
            FleetRuntime.Slow += PvpHack.Tick;
            FleetRuntime.Slow += PvpArena.Tick;
            FleetRuntime.Slow += PvpMarkers.Tick;
            FleetRuntime.Slow += ShipMarkers.Tick;
            FleetRuntime.Slow += HelmIsolation.Tick;
            FleetRuntime.Slow += FleetApi.Tick;
            FleetRuntime.Slow += AutoTest.Tick;
        }
    }
}
