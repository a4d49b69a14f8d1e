/*
 * Registers and unregisters player ships as the game creates and destroys them, and renames a
 * ship's GameObject while its physics scene is set up. On the master client it then turns one
 * loaded ship into a fleet. The LoadShip prefix computes every start pose and arms the
 * _spawningShipA flag, so the InitializeShip call that makes ship 1 is moved to pose 0. The
 * LoadShip postfix spawns the other ships at their own poses and publishes the ship array and the
 * crew placement. All three hooks clear _spawningShipA, so a leftover flag never moves a later
 * ship.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using CG.Game.Player;
using CG.Space;
using Gameplay.SpacePlatforms;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace VoidCrewFleet
{
    // ---------------------------------------------------------------
    // Spawning the fleet
    //
    // The host keeps the ship the game makes as ship 1 and spawns the others from their own
    // loadout, or ship 1's, at their start positions. Then it publishes the ships and who
    // crews them.
    // ---------------------------------------------------------------
    internal static class ShipSpawn
    {
        /// <summary>
        /// Every patch in this class is tagged with this name.
        /// </summary>
        public const string Feature = "Several player ships";

        [GamePatch(Feature, "CG.Space.PlayerControlledShip", "Awake", PatchKind.Postfix)]
        static void ShipAwakePostfix(PlayerControlledShip __instance)
        {
            // The catch keeps an exception from this hook out of the ship's Awake.
            try { FleetShips.Register(__instance); }
            catch (Exception e) { Log.Failure("Registering a player ship", e); }
        }

        [GamePatch(Feature, "CG.Space.PlayerControlledShip", "OnDestroy", PatchKind.Prefix)]
        static void ShipDestroyPrefix(PlayerControlledShip __instance)
        {
            try { FleetShips.Unregister(__instance); }
            catch (Exception e) { Log.Failure("Unregistering a player ship", e); }
        }

        // While a ship's physics scene is set up, its GameObject carries its instance id in its
        // name, so the scenes of several ships get names of their own.
        [GamePatch(Feature, "Gameplay.SpacePlatforms.MovingSpacePlatform", "SetUpSimulationScene", PatchKind.Prefix)]
        static void SimulationScenePrefix(MovingSpacePlatform __instance, out string __state)
        {
            // Null tells the finalizer that no rename happened, both for platforms that are not
            // player ships and when renaming fails.
            __state = null;
            try
            {
                if (__instance.GetComponent<PlayerControlledShip>() == null) return;
                __state = __instance.gameObject.name;
                // Unity instance ids can be negative, so a ship named "Ship" with id -1234 becomes
                // "Ship_-1234".
                __instance.gameObject.name = __state + "_" + __instance.gameObject.GetInstanceID();
            }
            catch (Exception e) { Log.Failure("Naming a ship's physics scene", e); }
        }

        /// <summary>
        /// A finalizer runs even when SetUpSimulationScene throws, so the renamed GameObject always
        /// gets its old name back.
        /// </summary>
        [GamePatch(Feature, "Gameplay.SpacePlatforms.MovingSpacePlatform", "SetUpSimulationScene", PatchKind.Finalizer)]
        static void SimulationSceneFinalizer(MovingSpacePlatform __instance, string __state)
        {
            try
            {
                // Unity's null check also treats a platform destroyed during setup as null, and
                // then it is left alone.
                if (__state != null && __instance != null) __instance.gameObject.name = __state;
            }
            catch (Exception e) { Log.Failure("Naming a ship's physics scene", e); }
        }

        // The spacing of the ships within one PvP team, never less than 250.
        public static float TeamSpacing
        {
            // A ShipSpacing of 100 gives 250, and 400 stays 400.
            get { return Mathf.Max(Settings.ShipSpacing.Value, 250f); }
        }

        // Ship k of count on a line centred on the spawn, spaced along right. The same
        // formula on every machine: the host ships it and clients spawn the ships they are missing.
        public static Vector3 LineOffset(int index, int count, Vector3 right, float spacing)
        {
            // With count 3 and spacing 250, indices 0, 1 and 2 land at -250, 0 and +250 along
            // right. With count 2 they land at -125 and +125.
            return right * ((index - (count - 1) * 0.5f) * spacing);
        }

        // Where each ship is placed, by ship number. In PvP the even ship indices start on one
        // side and the odd ones on the other, each team on a line of its own.
        static void StartPoses(FleetPlan plan, out Vector3[] positions, out Quaternion[] rotations)
        {
            int count = plan.ShipCount;
            positions = new Vector3[count];
            rotations = new Quaternion[count];
            if (plan.Mode == FleetMode.PvP)
            {
                Vector3 s0Pos, s1Pos;
                Quaternion s0Rot, s1Rot;
                PvpArena.StartPositions(Settings.PvpStartDistance.Value, out s0Pos, out s0Rot, out s1Pos, out s1Rot);
                // Clamped to at least 1 so LineOffset always centres on a positive count.
                int team = Mathf.Max(1, plan.ShipsPerTeam);
                for (int i = 0; i < count; i++)
                {
                    bool sideOne = i % 2 == 0;
                    Quaternion rot = sideOne ? s0Rot : s1Rot;
                    // The slot within a team is i / 2, so ships 0, 2 and 4 take slots 0, 1 and 2
                    // on side one. Rotating right by the team's rotation lays the line across the
                    // direction the team faces.
                    positions[i] = (sideOne ? s0Pos : s1Pos) + LineOffset(i / 2, team, rot * Vector3.right, TeamSpacing);
                    rotations[i] = rot;
                }
                return;
            }

            // Outside PvP every ship faces identity, on one line along world x centred on the
            // origin, using the unclamped spacing.
            for (int i = 0; i < count; i++)
            {
                positions[i] = LineOffset(i, count, Vector3.right, Settings.ShipSpacing.Value);
                rotations[i] = Quaternion.identity;
            }
        }

        // The game's ship 1 goes through ShipLoadout.InitializeShip while GameSession.LoadShip
        // runs, so the host moves it to its start position there.
        static bool _spawningShipA;
        /// <summary>
        /// Pose 0 of StartPoses, written by the LoadShip prefix and read once by
        /// InitializeShipPrefix.
        /// </summary>
        static Vector3 _positionA;
        static Quaternion _rotationA;

        [GamePatch(Feature, "GameSession", "LoadShip", PatchKind.Prefix)]
        static void LoadShipPrefix()
        {
            // Cleared first, so a flag left by an earlier failed load cannot move this ship.
            _spawningShipA = false;
            try
            {
                FleetPlan plan = FleetSession.Current;
                // Only the master client with a fleet of at least two ships moves ship 1.
                // Otherwise the game places it as usual.
                if (!PhotonNetwork.IsMasterClient || plan == null || plan.Mode == FleetMode.OneShip || plan.ShipCount < 2) return;
                StartPoses(plan, out Vector3[] positions, out Quaternion[] rotations);
                _positionA = positions[0];
                _rotationA = rotations[0];
                // The flag is set last, so an exception in StartPoses leaves it false.
                _spawningShipA = true;
            }
            catch (Exception e) { Log.Failure("Placing ship 1", e); }
        }

        [GamePatch(Feature, "ShipLoadout", "InitializeShip", PatchKind.Prefix)]
        static void InitializeShipPrefix(ref Vector3 Position, ref Quaternion Rotation)
        {
            if (!_spawningShipA) return;
            // One-shot: only the first InitializeShip call inside LoadShip, which is ship 1, is
            // redirected. The ships that the postfix spawns through InitializeShip keep the poses
            // they are given.
            _spawningShipA = false;
            Position = _positionA;
            Rotation = _rotationA;
        }

        [GamePatch(Feature, "GameSession", "LoadShip", PatchKind.Postfix)]
        static void LoadShipPostfix(GameSession __instance, PlayerControlledShip __result)
        {
            // Cleared again in case InitializeShip was never reached during LoadShip.
            _spawningShipA = false;
            FleetPlan plan;
            try
            {
                if (!PhotonNetwork.IsMasterClient) return;
                plan = FleetSession.Current;
                if (plan == null || plan.Mode == FleetMode.OneShip || plan.ShipCount < 2)
                {
                    // Without a fleet, FleetShips.ClearRoom runs and no extra ships are spawned.
                    FleetShips.ClearRoom();
                    return;
                }
                if (__result == null) { Log.Warn("Ship 1 did not spawn, so the other ships are not spawned either."); return; }
            }
            catch (Exception e) { Log.Failure("Reading the fleet plan", e); return; }

            try
            {
                // The poses are recomputed from the same plan and settings as in the prefix, so
                // ship 1's pose matches index 0.
                StartPoses(plan, out Vector3[] positions, out Quaternion[] rotations);
                var ships = new PlayerControlledShip[plan.ShipCount];
                ships[0] = __result;
                for (int i = 1; i < ships.Length; i++)
                {
                    // A ship uses its own built loadout, or else the loadout the game just used
                    // for ship 1.
                    ShipLoadout load = plan.Ships[i].Built ?? __instance.ToLoadShipData;
                    // Each spawn has its own try, so one failure leaves a null slot and the loop
                    // goes on with the next ship.
                    try { ships[i] = load != null ? load.InitializeShip(positions[i], rotations[i]) : null; }
                    catch (Exception e) { Log.Failure("Spawning " + FleetSlots.Name(i, plan.Mode == FleetMode.PvP), e); }
                    if (ships[i] == null)
                        Notice.ShowAll(FleetSlots.Name(i, plan.Mode == FleetMode.PvP)
                            + " could not be spawned; its crew plays on another ship with room (or waits for a free place).");
                }

                bool pvp = plan.Mode == FleetMode.PvP;
                // PvP with the teams locked: the teams are kept and the crews placed onto them again.
                bool pvpRejoin = pvp && PvpTeams.Locked;
                if (pvp) PvpTeams.Reset(pvpRejoin);
                // The published array keeps null slots for ships that failed. Only the indices
                // that spawned go into affected, so crews are placed only on those ships.
                FleetShips.PublishShips(ships);
                var affected = new List<int>();
                for (int i = 0; i < ships.Length; i++) if (ships[i] != null) affected.Add(i);

                // Who is where is decided here, by the host, and handed to every client.
                Dictionary<int, CrewEntry> crews = pvp && !pvpRejoin
                    ? new Dictionary<int, CrewEntry>()
                    : CrewRules.PlaceEveryone(FleetShips.Crews(), PlayerActors(), affected, pvp);
                FleetShips.PublishCrew(crews);

                if (pvpRejoin)
                    Notice.ShowAll("Fleet Battle: " + PvpTeams.TeamName(0) + " " + crews.Values.Count(e => e.Team == 0)
                        + " against " + PvpTeams.TeamName(1) + " " + crews.Values.Count(e => e.Team == 1)
                        + ". Destroy every enemy ship to win!");

                Log.Info(affected.Count + " ships are in the world (" + plan + "); crews "
                    + string.Join(", ", crews.Values.Select(e => e.ToString()).ToArray()) + ".");
            }
            catch (Exception e) { Log.Failure("Spawning the fleet", e); Notice.ShowAll("The other ships could not be spawned; everyone plays on ship 1."); }
        }

        // Players by actor number (the host first); team and ship follow this order.
        public static List<int> PlayerActors()
        {
            // The order is ascending by actor number, and each call builds a new list.
            return PhotonNetwork.PlayerList.Select(p => p.ActorNumber).OrderBy(a => a).ToList();
        }
    }
}
