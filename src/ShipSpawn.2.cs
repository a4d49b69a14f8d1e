/*
 * Spawns the extra player ships on the master client by hooking the game's ship loading. The
 * LoadShip prefix works out ship 1's start pose and sets a one-shot flag, and the InitializeShip
 * prefix uses that flag to move ship 1 as the game spawns it. The LoadShip postfix then spawns
 * ships 2 and up at their own poses and publishes the ship array and the crew placement. The Awake
 * and OnDestroy hooks keep FleetShips' register in step with ship lifetimes, and the physics-scene
 * hooks rename each player ship only while its scene is set up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CG.Space;
using Gameplay.SpacePlatforms;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace VoidCrewFleet;

// The game's own ShipLoadout.InitializeShip spawns the extra ships after ship 1 has loaded,
// ship 1 is placed at its own start pose, and the crews are published for every ship.
internal static class ShipSpawn
{
    public const string Feature = "Two player ships";

    // PvP ships stand on their team's line at least this far apart.
    public static float TeamSpacing => Mathf.Max(Settings.ShipSpacing.Value, 250f);

    // Offsets centre the line on zero.
    public static Vector3 LineOffset(int index, int count, Vector3 right, float spacing)
    {
        // Example with spacing 100 and count 3: index 0 gives (0 - 1) * 100 = -100, index 1 gives
        // 0, index 2 gives +100. With count 2 the ships sit at -50 and +50.
        return right * ((index - (count - 1) * 0.5f) * spacing);
    }

    /// <summary>
    /// Both arrays have ShipCount entries. Without PvP the ships stand on a line along world X,
    /// centred on the origin, with identity rotation.
    /// </summary>
    private static void StartPoses(FleetPlan plan, out Vector3[] positions, out Quaternion[] rotations)
    {
        int n = plan.ShipCount;
        positions = new Vector3[n];
        rotations = new Quaternion[n];
        if (plan.Mode == FleetMode.PvP)
        {
            PvpArena.StartPositions(Settings.PvpStartDistance.Value, out Vector3 posA, out Quaternion rotA,
                                    out Vector3 posB, out Quaternion rotB);
            // A ShipsPerTeam of zero or less is treated as 1 so the centring formula still gets a
            // positive count.
            int perTeam = Mathf.Max(1, plan.ShipsPerTeam);
            for (int i = 0; i < n; i++)
            {
                // Even indices go to team A and odd indices to team B, and i / 2 is the slot on
                // the team's line. With four ships and two per team, ships 0 and 2 take A's slots
                // 0 and 1, and ships 1 and 3 take B's.
                bool teamA = i % 2 == 0;
                Quaternion rot = teamA ? rotA : rotB;
                // Each team's line runs along its own rotated right axis, so the ships stand side
                // by side across their facing.
                positions[i] = (teamA ? posA : posB) + LineOffset(i / 2, perTeam, rot * Vector3.right, TeamSpacing);
                rotations[i] = rot;
            }
        }
        else
        {
            for (int i = 0; i < n; i++)
            {
                positions[i] = LineOffset(i, n, Vector3.right, Settings.ShipSpacing.Value);
                rotations[i] = Quaternion.identity;
            }
        }
    }

    // --- ship 1 --------------------------------------------------------------------------

    private static bool _spawningShipA;
    /// <summary>
    /// These are set by LoadShipPrefix and read once by InitializeShipPrefix within the same
    /// LoadShip call.
    /// </summary>
    private static Vector3 _positionA;
    private static Quaternion _rotationA;

    [GamePatch(Feature, "CG.Space.PlayerControlledShip", "Awake", PatchKind.Postfix)]
    private static void ShipAwakePostfix(PlayerControlledShip __instance) => FleetShips.Register(__instance);

    [GamePatch(Feature, "CG.Space.PlayerControlledShip", "OnDestroy", PatchKind.Prefix)]
    private static void ShipDestroyPrefix(PlayerControlledShip __instance) => FleetShips.Unregister(__instance);

    // A ship's physics scene is set up while its object carries a unique name; the name is
    // restored afterwards.
    [GamePatch(Feature, "Gameplay.SpacePlatforms.MovingSpacePlatform", "SetUpSimulationScene", PatchKind.Prefix)]
    private static void SimulationScenePrefix(MovingSpacePlatform __instance, out string __state)
    {
        __state = null;
        try
        {
            if (__instance.GetComponent<PlayerControlledShip>() == null) return;
            __state = __instance.gameObject.name;
            // Adding the instance ID makes the name differ between two ships that share a base
            // name.
            __instance.gameObject.name = __state + "_" + __instance.gameObject.GetInstanceID();
        }
        catch (Exception ex) { Log.Failure("Naming a ship's physics scene", ex); }
    }

    [GamePatch(Feature, "Gameplay.SpacePlatforms.MovingSpacePlatform", "SetUpSimulationScene", PatchKind.Postfix)]
    private static void SimulationScenePostfix(MovingSpacePlatform __instance, string __state)
    {
        // A null state means the ship was not a player ship or the rename failed, so there is
        // nothing to restore.
        if (__state != null && __instance != null) __instance.gameObject.name = __state;
    }

    // The master client works out ship 1's start pose before the game spawns it.
    [GamePatch(Feature, "GameSession", "LoadShip", PatchKind.Prefix)]
    private static void LoadShipPrefix()
    {
        // The flag is cleared first, so a flag left over from an earlier load cannot move a ship
        // in this one.
        _spawningShipA = false;
        try
        {
            FleetPlan plan = FleetSession.Current;
            if (!PhotonNetwork.IsMasterClient || plan == null || plan.Mode == FleetMode.Alone || plan.ShipCount < 2) return;
            StartPoses(plan, out Vector3[] positions, out Quaternion[] rotations);
            _positionA = positions[0];
            _rotationA = rotations[0];
            _spawningShipA = true;
        }
        catch (Exception ex) { Log.Failure("Placing ship 1", ex); }
    }

    // Ship 1 is turned onto its own spot when the game spawns it.
    [GamePatch(Feature, "ShipLoadout", "InitializeShip", PatchKind.Prefix)]
    private static void InitializeShipPrefix(ref Vector3 Position, ref Quaternion Rotation)
    {
        // The flag is cleared before use, so only the first InitializeShip call after the prefix,
        // which is ship 1, is moved. The postfix's own calls pass their poses through unchanged.
        if (!_spawningShipA) return;
        _spawningShipA = false;
        Position = _positionA;
        Rotation = _rotationA;
    }

    // --- others and the crew ------------------------------------------------------------

    [GamePatch(Feature, "GameSession", "LoadShip", PatchKind.Postfix)]
    private static void LoadShipPostfix(GameSession __instance, PlayerControlledShip __result)
    {
        // The flag is cleared again in case the game never called InitializeShip.
        _spawningShipA = false;
        if (!PhotonNetwork.IsMasterClient) return;
        FleetPlan plan = FleetSession.Current;

        if (plan == null || plan.Mode == FleetMode.Alone || plan.ShipCount < 2)
        {
            FleetShips.ClearRoom();
            return;
        }

        if (__result == null)
        {
            Log.Warn("Ship 1 did not spawn, so the other ships are not spawned either.");
            return;
        }

        try
        {
            StartPoses(plan, out Vector3[] positions, out Quaternion[] rotations);
            PlayerControlledShip[] ships = new PlayerControlledShip[plan.ShipCount];
            ships[0] = __result;

            for (int i = 1; i < ships.Length; i++)
            {
                // A slot uses its own built loadout if it has one, and otherwise the loadout the
                // session is loading.
                ShipLoadout loadout = plan.Ships[i].Built ?? __instance.ToLoadShipData;
                try { ships[i] = loadout != null ? loadout.InitializeShip(positions[i], rotations[i]) : null; }
                catch (Exception ex) { Log.Failure("Spawning " + FleetSlots.Name(i, plan.Mode == FleetMode.PvP), ex); }
                // A failed slot stays null and is left out of the spawned list, so no crew is
                // placed on it.
                if (ships[i] == null)
                    Notice.ShowAll(FleetSlots.Name(i, plan.Mode == FleetMode.PvP)
                        + " could not be spawned; its crew plays on another ship.");
            }

            bool pvp = plan.Mode == FleetMode.PvP;
            bool teams = pvp && PvpTeams.Locked;
            if (pvp) PvpTeams.Reset(teams);
            FleetShips.PublishShips(ships);

            List<int> spawned = new List<int>();
            for (int i = 0; i < ships.Length; i++)
                if (ships[i] != null) spawned.Add(i);

            // In PvP without locked teams an empty crew map is published. Otherwise every player
            // is placed on one of the spawned indices.
            Dictionary<int, CrewEntry> crews = pvp && !teams
                ? new Dictionary<int, CrewEntry>()
                : CrewRules.PlaceEveryone(FleetShips.Crews(), PlayerActors(), spawned, pvp);
            FleetShips.PublishCrew(crews);

            if (teams)
                Notice.ShowAll("Fleet Battle: " + PvpTeams.TeamName(0) + " " + crews.Values.Count(e => e.Team == 0)
                    + " against " + PvpTeams.TeamName(1) + " " + crews.Values.Count(e => e.Team == 1)
                    + ". Destroy every enemy ship to win!");

            Log.Info(spawned.Count + " ships are in the world (" + plan?.ToString() + "); crews "
                     + string.Join(", ", crews.Values.Select(e => e.ToString()).ToArray()) + ".");
        }
        catch (Exception ex)
        {
            Log.Failure("Spawning the fleet", ex);
            Notice.ShowAll("The other ships could not be spawned; everyone plays on ship 1.");
        }
    }

    public static List<int> PlayerActors()
    {
        // Actor numbers are sorted so that every call lists the players in the same order.
        return PhotonNetwork.PlayerList.Select(p => p.ActorNumber).OrderBy(a => a).ToList();
    }
}
