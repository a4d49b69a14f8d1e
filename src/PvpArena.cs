/*
 * Stages PvP matches in a preset arena sector: a Harmony postfix on quest creation swaps the
 * starting sector for a chosen preset and stores it in _current, which every other method reads.
 * When the host enters the game, it marks the session in a room property and spawns each team's
 * salvage over several frames, with the red copy mirrored through the arena centre. Tick, run by
 * the host each round, checks one ship at a time against the rocks, places salvage that an earlier
 * host never placed, and fires the alloy drop. The drop's due time lives in room properties, so a
 * new host picks up the schedule.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Code.Gameplay;
using Gameplay.Quests;
using CG.Game.Scenarios;
using CG.Game.Scenarios.Actions;
using CG.Space;
using Photon.Pun;
using Photon.Realtime;
using ResourceAssets;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace VoidCrewFleet
{
    // PvP is played in a preset arena: a known sector with fixed salvage,
    // mirrored for both teams, and a timed supply drop between them.
    internal static class PvpArena
    {
        public const string Feature = "PvP arena";

        /// <summary>
        /// Room property keys. KeySpawned holds the session id whose salvage has been placed.
        /// KeyNextDrop and KeyDropMatch hold the next drop time and the session that time belongs
        /// to.
        /// </summary>
        private const string KeySpawned = "VCF_ArenaPoi";
        private const string KeyNextDrop = "VCF_ArenaDrop";
        private const string KeyDropMatch = "VCF_ArenaDropFor";
        /// <summary>
        /// 300000 ms is five minutes, counted in PhotonNetwork.ServerTimestamp units.
        /// </summary>
        private const int SupplyDropMilliseconds = 300000;

        // The salvage of one team's side: two containers at home, a wreck on
        // the flank, and either a rich far spot or an ammo container.
        private static PvpArena.Poi[] Standard(Vector3 home, Vector3 flank, Vector3? far)
        {
            // Offsets are added to world x and y and are not turned by the preset's yaw. For
            // example, home (-499, 500, -5248) puts the second container at (-439, 500, -5248).
            List<PvpArena.Poi> spots = new List<PvpArena.Poi>
            {
                new PvpArena.Poi(SuppliesContainer, home.x, home.y, home.z),
                new PvpArena.Poi(GenericContainer, home.x + 60f, home.y, home.z),
                new PvpArena.Poi(PipeWreck, flank.x, flank.y, flank.z)
            };
            // With a far spot, a team gets six points of interest; without one, it gets four.
            // Spawning doubles these for the mirrored side.
            if (far.HasValue) {
                Vector3 g = far.Value;
                spots.Add(new PvpArena.Poi(AsteroidBase, g.x, g.y, g.z));
                spots.Add(new PvpArena.Poi(AmmoContainer, g.x + 180f, g.y, g.z));
                spots.Add(new PvpArena.Poi(VoidFish, g.x, g.y + 250f, g.z));
            } else {
                spots.Add(new PvpArena.Poi(AmmoContainer, flank.x + 120f, flank.y, flank.z));
            }
            return spots.ToArray();
        }

        /// <summary>
        /// Runs after the quest generator returns. It only rewrites the quest's start sector, so
        /// the match loads straight into the arena.
        /// </summary>
        [GamePatch(Feature, "EndlessQuestGenerator", "CreateEndlessQuest", PatchKind.Postfix)]
        private static void QuestCreatedPostfix(Quest __result, int randomSeed)
        {
            // Cleared first, so a non-PvP quest, a failed load or an exception leaves no arena
            // from an earlier match active.
            _current = null;
            try
            {
                FleetPlan plan = FleetSession.Current;
                EndlessQuest quest = __result as EndlessQuest;
                if (plan == null || plan.Mode != FleetMode.PvP || quest == null || quest.StartSector == null) return;
                GameSessionSection section = quest.Context.CurrentSection;
                // The current section's solar system name is the second choice, after an explicit
                // arena id from the fleet plan.
                PvpArena.Preset wanted = Choose(plan.Arena, (section != null && section.SolarSystem != null) ? section.SolarSystem.name : null, randomSeed);
                if (wanted == null) return;
                // Resolves the preset's sector asset by GUID. A missing asset or environment keeps
                // the original start sector, and _current stays null.
                Sector arena = new ScriptableObjectRef(new GUIDUnion(wanted.SectorGuid)).Asset as Sector;
                if (arena == null || arena.EnvironmentObj == null || arena.EnvironmentObj.IsNull) {
                    Log.Warn("PvP arena " + wanted.Id + " could not be loaded; the match uses the empty starting sector.");
                    return;
                }
                GameSessionSector start = quest.StartSector;
                Log.Info("PvP arena: the match is in " + arena.name + " (" + wanted.Id + ") instead of " + ((start.SectorAsset != null) ? start.SectorAsset.name : "?") + ".");
                // Name, position and atmosphere are copied along with the asset, so the start
                // sector's stored fields match the arena.
                start.SectorAsset = arena;
                start.Name = arena.DisplayName;
                start.PositionAU = arena.PositionAU;
                start.AtmosphereData = arena.Atmosphere;
                _current = wanted;
            }
            catch (Exception ex)
            {
                Log.Failure("Choosing the PvP arena", ex);
            }
        }

        // The arena asked for by id, else the one in the current solar
        // system, else one picked by the seed; "off" means no arena.
        private static Preset Choose(string wanted, string system, int seed)
        {
            // Null or unknown ids fall through to the solar system match and then to the seed.
            if (string.Equals(wanted, "off", StringComparison.OrdinalIgnoreCase)) return null;
            Preset match = Presets.FirstOrDefault(p => string.Equals(p.Id, wanted, StringComparison.OrdinalIgnoreCase));
            if (match != null) return match;
            // The seed is masked with int.MaxValue to clear its sign bit, so the index is never
            // negative. For example, seed -5 becomes 2147483643, and 2147483643 % 4 = 3 picks the
            // fourth preset.
            return Presets.FirstOrDefault(p => system != null && p.SolarSystem == system)
                   ?? Presets[(seed & int.MaxValue) % Presets.Length];
        }

        // Where the two teams begin: on the arena's axis, pulled apart, both
        // facing inward. Returns false when no arena is active.
        public static bool StartPositions(float distance, out Vector3 blue, out Quaternion blueRotation, out Vector3 red, out Quaternion redRotation)
        {
            // The outputs are always assigned, even without a preset. In that case they sit on the
            // world z axis around the origin.
            Preset preset = _current;
            Vector3 centre = (preset != null) ? preset.Centre : Vector3.zero;
            Quaternion axis = Quaternion.Euler(0f, (preset != null) ? preset.Yaw : 0f, 0f);
            Vector3 along = axis * Vector3.forward;
            // Each team is half the distance from the centre. With distance 2000, centre (0, 500,
            // -3000) and yaw 0, blue gets (0, 500, -4000) facing +z, and red gets (0, 500, -2000)
            // turned 180 degrees to face -z.
            float half = distance * 0.5f;
            blue = centre - along * half;
            blueRotation = axis;
            red = centre + along * half;
            redRotation = axis * Quaternion.Euler(0f, 180f, 0f);
            return preset != null;
        }

        // The point reflected through the arena's centre, for the other team.
        private static Vector3 Mirror(Preset preset, Vector3 point)
        {
            // Reflects in the horizontal plane only and keeps the height. For example, centre (0,
            // 500, -3000) maps (-499, 500, -5248) to (499, 500, -752).
            return new Vector3(2f * preset.Centre.x - point.x, point.y, 2f * preset.Centre.z - point.z);
        }

        [GamePatch(Feature, "CG.GameLoopStateMachine.GameStates.GSIngame", "OnEnter", PatchKind.Postfix)]
        private static void InGamePostfix()
        {
            try
            {
                SyncSession();
                Preset preset = _current;
                GameSession session = GameSessionManager.ActiveSession;
                GameSessionSector sector = GameSessionManager.ActiveSector;
                // Only the master client places salvage, and only in the sector with Id 0, the
                // same test PlaceMissingSalvage uses.
                if (preset == null || !PhotonNetwork.IsMasterClient || !FleetSession.IsPvP || session == null || sector == null || sector.Id != 0) return;
                if (SalvagePlaced(session.GameSessionID)) return;
                // Starts the rock check 8 seconds of unscaled time after entering, beginning at
                // ship slot 0. KeepShipsClear then handles one slot per Tick.
                _checkAt = Time.unscaledTime + 8f;
                _checkSlot = 0;
                PlaceSalvage(preset, session, sector);
                // The first drop is scheduled from this moment and tied to this session's id.
                SetNextDrop(PhotonNetwork.ServerTimestamp + SupplyDropMilliseconds, session.GameSessionID);
            }
            catch (Exception ex)
            {
                Log.Failure("Placing the PvP arena's salvage", ex);
            }
        }

        // A new session resets the ship clearance check.
        private static void SyncSession()
        {
            object session = GameSessionManager.ActiveSession;
            // Compared by reference. Any new session object resets the check, even when the old
            // one had not finished.
            if (ReferenceEquals(session, _session)) return;
            _session = session;
            _checkAt = -1f;
            _checkSlot = 0;
        }

        // Whether this session's salvage is already placed or being placed,
        // by this process or, as the room property says, by an earlier host.
        private static bool SalvagePlaced(string sessionId)
        {
            // _placingSalvage covers a spawn coroutine still running, so a second call during it
            // does not start another.
            if (_placingSalvage || _salvageFor == sessionId) return true;
            Room room = PhotonNetwork.CurrentRoom;
            object value;
            // Caches the answer in _salvageFor, so later calls skip the room lookup.
            if (room != null && room.CustomProperties.TryGetValue(KeySpawned, out value) && value as string == sessionId) {
                _salvageFor = sessionId;
                return true;
            }
            return false;
        }

        private static void PlaceSalvage(Preset preset, GameSession session, GameSessionSector sector)
        {
            // Without the runtime object, nothing is marked, and a later Tick can try again
            // through PlaceMissingSalvage.
            if (FleetRuntime.Instance == null) return;
            // The session is marked locally and in the room before any object spawns. Later calls
            // on this process, or on a later host, see it as placed even if the coroutine stops
            // early.
            _salvageFor = session.GameSessionID;
            Room room = PhotonNetwork.CurrentRoom;
            Hashtable marker = new Hashtable();
            marker.Add(KeySpawned, session.GameSessionID);
            room.SetCustomProperties(marker);
            _placingSalvage = true;
            FleetRuntime.Instance.StartCoroutine(SpawnSalvage(preset, session, sector));
        }

        // Spawns one object per frame, alternating the blue spot and its
        // mirrored red one, and stops once this process is no longer host or
        // the session has moved on.
        private static IEnumerator SpawnSalvage(Preset preset, GameSession session, GameSessionSector sector)
        {
            try
            {
                Quaternion blueFacing = Quaternion.Euler(0f, preset.Yaw, 0f);
                Quaternion redFacing = Quaternion.Euler(0f, preset.Yaw + 180f, 0f);
                int spawned = 0;
                // Two passes per point of interest: i / 2 picks the point, and even i spawns the
                // blue spot while odd i spawns the mirrored red one. Six points give 12
                // iterations, and Defiance's four give 8.
                for (int i = 0; i < preset.Pois.Length * 2; i++) {
                    // Checked before every spawn because a frame passes between iterations. Host
                    // status, the session and the sector can all change during that frame.
                    if (!PhotonNetwork.IsMasterClient || GameSessionManager.ActiveSession != session || session.ActiveSector != sector) {
                        Log.Info("PvP arena: stopped placing the salvage after " + spawned + " objects (no longer host, or the match is over).");
                        yield break;
                    }
                    Poi spot = preset.Pois[i / 2];
                    // spawned adds the count that SpawnUtils.Spawn returns, so it can differ from
                    // the number of iterations.
                    if (i % 2 == 0) spawned += Spawn(sector, spot.Prefab, spot.Position, blueFacing);
                    else spawned += Spawn(sector, spot.Prefab, Mirror(preset, spot.Position), redFacing);
                    // Yielding one frame spreads the spawns out instead of creating them all in
                    // one frame.
                    yield return null;
                }
                Log.Info("PvP arena: placed " + spawned + " salvage spots, mirrored for both teams.");
            }
            finally
            {
                // Runs on completion, on yield break or on an exception, so SalvagePlaced stops
                // reporting a placement in progress.
                _placingSalvage = false;
            }
        }

        // Run by the host every round: keeps ships clear of the rocks, places
        // salvage a previous host left unplaced, and drops supplies on time.
        public static void Tick()
        {
            SyncSession();
            // A process that is not host drops its check schedule and its cached drop time. If it
            // becomes host later, it reads the drop time from the room.
            if (!PhotonNetwork.IsMasterClient) { _checkAt = -1f; _hostHasNextDrop = false; return; }
            PvpArena.Preset preset = _current;
            if (preset == null || !PvpCombat.Active) return;
            try {
                KeepShipsClear(preset);
                PlaceMissingSalvage(preset);
                // Drops only start once the teams are locked. The rock check and missing salvage
                // run before this test.
                if (!PvpTeams.Locked) return;
                GameSession session = GameSessionManager.ActiveSession;
                if (session == null) return;
                int next;
                // With no drop time for this session, for example after a new session or a host
                // without the room property, it schedules one five minutes out and waits.
                if (!NextDrop(session.GameSessionID, out next)) { SetNextDrop(PhotonNetwork.ServerTimestamp + SupplyDropMilliseconds, session.GameSessionID); return; }
                // The subtraction, rather than a direct comparison, keeps the test working when
                // the int server timestamp wraps around. A negative result means the drop is not
                // yet due.
                if (PhotonNetwork.ServerTimestamp - next < 0) return;
                // Rescheduled before spawning, so a throwing spawn is caught once and is not
                // retried every Tick.
                SetNextDrop(PhotonNetwork.ServerTimestamp + SupplyDropMilliseconds, session.GameSessionID);
                SpawnUtils.SpawnCarePackage(AlloyCluster, 2, preset.DropSpot);
                Notice.ShowAll("A supply drop of alloys is arriving between the teams. Shoot it open and grab the alloys!");
                Log.Info("PvP arena: a supply drop is arriving at " + preset.DropSpot + ".");
            }
            catch (Exception ex)
            {
                Log.Failure("Running the PvP arena", ex);
            }
        }

        private static void PlaceMissingSalvage(Preset preset)
        {
            GameSession session = GameSessionManager.ActiveSession;
            GameSessionSector sector = (session != null) ? session.ActiveSector : null;
            // Needs the sector with Id 0 and no placement recorded by this process or in the room.
            if (sector == null || sector.Id != 0 || SalvagePlaced(session.GameSessionID)) return;
            CG.GameLoopStateMachine.GameStateMachine game = ToolClasses.Singleton<CG.GameLoopStateMachine.GameStateMachine>.Instance;
            // Waits until the game state machine is in the in-game state, so spawning does not
            // start while the game is still loading.
            if (game == null || !(game.CurrentState is CG.GameLoopStateMachine.GameStates.GSIngame)) return;
            Log.Info("PvP arena: this match's salvage was never placed (its first host left while loading); the new host places it.");
            PlaceSalvage(preset, session, sector);
        }

        private static int Spawn(GameSessionSector sector, GUIDUnion prefab, Vector3 position, Quaternion rotation)
        {
            try
            {
                var result = SpawnUtils.Spawn(new SpawnSetup(new CloneStarObjectRef(prefab)),
                    new SpawnHandle(sector, position, rotation, null, null, null, null, false, false));
                // Returns the number of objects the spawn reports. A null result or an exception
                // counts as 0, and the failure is logged so the remaining salvage still spawns.
                return (result != null) ? result.Count : 0;
            }
            catch (Exception ex)
            {
                Log.Failure("Spawning PvP arena salvage " + prefab.AsHex(), ex);
                return 0;
            }
        }

        public static string Describe()
        {
            GameSessionSector sector = GameSessionManager.ActiveSector;
            // Diagnostic text. The rock count is the number of colliders on the rock layer mask
            // within 6000 of the centre, or "-" without an arena.
            return ((_current != null) ? _current.Id : "none") + ", sector "
                   + ((sector != null && sector.SectorAsset != null) ? sector.SectorAsset.name : "?")
                   + ", rocks near the centre " + ((_current != null) ? Physics.OverlapSphere(_current.Centre, 6000f, 1024, QueryTriggerInteraction.Ignore).Length.ToString() : "-");
        }

        private static readonly GUIDUnion SuppliesContainer = new GUIDUnion("1faa2a89e1fbe204aa6795d1d39284e4");
        private static readonly GUIDUnion GenericContainer = new GUIDUnion("71d99eb5d27424a42bb5fc15a1510834");
        private static readonly GUIDUnion AmmoContainer = new GUIDUnion("ee5f2badd858fa04abb02fd032d40452");
        private static readonly GUIDUnion PipeWreck = new GUIDUnion("93a24c8bac4cbde4e9bea38df82dfe0e");
        private static readonly GUIDUnion AsteroidBase = new GUIDUnion("d5fc3398f2236f34cb1953f11238e7f0");
        private static readonly GUIDUnion VoidFish = new GUIDUnion("c0d322724a23ac34fb4c3454792d2c38");
        private static readonly GUIDUnion AlloyCluster = new GUIDUnion("8dc9db663aad48142bc22b5114c0d4ca");

        /// <summary>
        /// Each preset gives its sector by GUID, a centre and yaw for the team axis, a drop spot,
        /// and blue-side salvage from Standard. Defiance passes no far spot, so it has four points
        /// of interest instead of six.
        /// </summary>
        private static readonly Preset[] Presets = new Preset[]
        {
            new Preset
            {
                Id = "Dz-A", SolarSystem = "Temperance", SectorGuid = "1398b9464af249c49898fff513e06a7e",
                Centre = new Vector3(0f, 500f, -3000f), Yaw = 15f,
                DropSpot = new Vector3(1545f, 800f, -3414f),
                Pois = Standard(new Vector3(-499f, 500f, -5248f), new Vector3(-1542f, 800f, -5278f), new Vector3(2266f, 800f, -3814f))
            },
            new Preset
            {
                Id = "Or-A", SolarSystem = "Vigilance", SectorGuid = "27679b89574e4424783c34494dba7cef",
                Centre = new Vector3(2500f, 250f, -3000f), Yaw = 30f,
                DropSpot = new Vector3(3106f, 550f, -3350f),
                Pois = Standard(new Vector3(1373f, 550f, -5352f), new Vector3(247f, 400f, -4702f), new Vector3(58f, 550f, -2629f))
            },
            new Preset
            {
                Id = "Oz-B", SolarSystem = "Bravery", SectorGuid = "441af99136f7a654586222e31dbb3f19",
                Centre = new Vector3(2250f, 500f, -250f), Yaw = 45f,
                DropSpot = new Vector3(2780f, 200f, -780f),
                Pois = Standard(new Vector3(58f, 200f, -1735f), new Vector3(-791f, 650f, -886f), new Vector3(-1003f, 200f, -109f))
            },
            new Preset
            {
                Id = "Defiance", SolarSystem = "Defiance", SectorGuid = "01e307992f03d3f4ea241409c5a5cfd9",
                Centre = new Vector3(250f, -500f, -500f), Yaw = 15f,
                DropSpot = new Vector3(878f, -800f, -668f),
                Pois = Standard(new Vector3(-1182f, -800f, -1980f), new Vector3(-1825f, -800f, -1290f), null)
            }
        };

        /// <summary>
        /// One blue-side salvage spot. The red spot is derived with Mirror and is never stored.
        /// </summary>
        private sealed class Poi
        {
            public GUIDUnion Prefab;
            public Vector3 Position;
            public Poi(GUIDUnion prefab, float x, float y, float z) { Prefab = prefab; Position = new Vector3(x, y, z); }
        }

        /// <summary>
        /// Read-only once built. _current points at one of the Presets entries, or is null when no
        /// arena is active.
        /// </summary>
        private sealed class Preset
        {
            public string Id;
            public string SolarSystem;
            public string SectorGuid;
            public Vector3 Centre;
            public float Yaw;
            public Vector3 DropSpot;
            public Poi[] Pois;
        }

        /// <summary>
        /// Set only by QuestCreatedPostfix. Every other method treats null as no arena.
        /// </summary>
        private static Preset _current;
        private static object _session;
        /// <summary>
        /// Unscaled time at which ship checks start. -1 means no check is pending.
        /// </summary>
        private static float _checkAt = -1f;
        /// <summary>
        /// Next fleet slot to check, advanced once per Tick.
        /// </summary>
        private static int _checkSlot;
        /// <summary>
        /// Session id whose salvage this process has placed or has seen marked in the room.
        /// </summary>
        private static string _salvageFor;
        private static bool _placingSalvage;
        /// <summary>
        /// The host's own copy of the last drop time it wrote, valid only while _hostHasNextDrop is
        /// set and for the room and session stored beside it.
        /// </summary>
        private static int _hostNextDrop;
        private static bool _hostHasNextDrop;
        private static string _hostDropRoom;
        private static string _hostDropSession;

        // One ship per round is checked; a ship that starts inside the rocks
        // is moved straight outward from the arena's centre, away from the
        // other ships.
        private static void KeepShipsClear(Preset preset)
        {
            // Does nothing until the start delay passes. It also does nothing once every slot has
            // been checked and _checkAt is back at -1.
            if (_checkAt < 0f || Time.unscaledTime < _checkAt) return;
            // Past the last slot, the check switches itself off for the rest of this session.
            if (_checkSlot >= FleetSession.ShipCount) { _checkAt = -1f; return; }
            KeepClear(preset, FleetShips.BySlot(_checkSlot++));
        }

        private static void KeepClear(Preset preset, PlayerControlledShip ship)
        {
            if (ship == null || ship.Platform == null) return;
            Vector3 position = ship.transform.position;
            // A ship passes when a sphere of radius 300 around it touches nothing on the rock
            // layer mask. Triggers are ignored.
            if (!Physics.CheckSphere(position, 300f, 1024, QueryTriggerInteraction.Ignore))
            {
                Log.Info("PvP arena: " + FleetShips.Describe(ship) + " starts clear of the rocks.");
                return;
            }
            // Flattened to the horizontal plane. A ship within 1 unit of the centre's vertical
            // line pushes along its own forward direction instead, because the direction would
            // otherwise be undefined.
            Vector3 outward = position - preset.Centre;
            outward.y = 0f;
            if (outward.sqrMagnitude < 1f) outward = ship.transform.forward;
            outward.Normalize();
            // Tries points 100 m apart out to 2000 m, and takes the first that is free of rocks
            // and not crowded by another ship. The ship keeps its rotation.
            for (int step = 1; step <= 20; step++)
            {
                Vector3 spot = position + outward * (100f * step);
                if (Physics.CheckSphere(spot, 300f, 1024, QueryTriggerInteraction.Ignore)) continue;
                if (NearAnotherShip(ship, spot)) continue;
                ship.Platform.Teleport(spot, ship.transform.rotation);
                Log.Info("PvP arena: moved " + FleetShips.Describe(ship) + " " + (100 * step) + " m out of the rocks.");
                return;
            }
            Log.Warn("PvP arena: " + FleetShips.Describe(ship) + " starts near rocks and no clear spot was found nearby.");
        }

        private static bool NearAnotherShip(PlayerControlledShip ship, Vector3 spot)
        {
            // Another ship within 80% of ShipSpawn.TeamSpacing counts as too close. Squared
            // distances are compared to avoid square roots.
            float spacing = ShipSpawn.TeamSpacing * 0.8f;
            foreach (PlayerControlledShip other in FleetShips.All)
            {
                if (other != null && other != ship && (other.transform.position - spot).sqrMagnitude < spacing * spacing) return true;
            }
            return false;
        }

        // The arena's salvage for both teams (team 0 blue, team 1 red, the
        // red spots mirrored across the centre), with the centre, the axis
        // and the drop spot. Returns "Id (System, sector X)", or null when
        // no arena is active.
        internal static string TourArena(out Vector3 centre, out Vector3 axis, out Vector3 dropSpot, List<TourSpot> spots)
        {
            Preset preset = _current;
            // The outputs are assigned even without an arena, with zero centre, drop spot and the
            // world forward axis, because out parameters must be set.
            centre = (preset != null) ? preset.Centre : Vector3.zero;
            axis = Quaternion.Euler(0f, (preset != null) ? preset.Yaw : 0f, 0f) * Vector3.forward;
            dropSpot = (preset != null) ? preset.DropSpot : Vector3.zero;
            if (preset == null) return null;
            // Appends to the caller's list without clearing it, two entries per point of interest,
            // in the same blue-then-red order that SpawnSalvage uses.
            foreach (Poi poi in preset.Pois)
            {
                spots.Add(new TourSpot { Label = "BLUE " + SalvageName(poi.Prefab), Prefab = poi.Prefab, Position = poi.Position, Team = 0 });
                spots.Add(new TourSpot { Label = "RED " + SalvageName(poi.Prefab), Prefab = poi.Prefab, Position = Mirror(preset, poi.Position), Team = 1 });
            }
            GameSessionSector sector = GameSessionManager.ActiveSector;
            return preset.Id + " (" + preset.SolarSystem + ", sector " + ((sector != null && sector.SectorAsset != null) ? sector.SectorAsset.name : "?") + ")";
        }

        /// <summary>
        /// One entry of the arena listing. Team is 0 for blue and 1 for red.
        /// </summary>
        internal sealed class TourSpot
        {
            public string Label;
            public GUIDUnion Prefab;
            public Vector3 Position;
            public int Team;
        }

        private static string SalvageName(GUIDUnion prefab)
        {
            if (prefab == SuppliesContainer) return "supplies container";
            if (prefab == GenericContainer) return "container";
            if (prefab == AmmoContainer) return "ammo container";
            if (prefab == PipeWreck) return "wreck";
            if (prefab == AsteroidBase) return "asteroid base";
            if (prefab == VoidFish) return "VoidFish";
            // Prefabs that are not listed here are shown by their GUID in hex.
            return prefab.AsHex();
        }

        // Pulls the next drop up to now.
        internal static void DropNowForTest()
        {
            GameSession session = GameSessionManager.ActiveSession;
            if (!PhotonNetwork.IsMasterClient || session == null || _current == null) return;
            // Sets the due time 1 ms in the past, so the next host Tick fires the drop, provided
            // the teams are locked.
            SetNextDrop(PhotonNetwork.ServerTimestamp - 1, session.GameSessionID);
        }

        // The next supply drop in server time: the host's own count while it
        // has one for this room and session, else the published room property.
        private static bool NextDrop(string sessionId, out int next)
        {
            next = 0;
            Room room = PhotonNetwork.CurrentRoom;
            if (room == null) return false;
            // The host prefers its own copy, so the value it just wrote counts at once without
            // waiting for the room property. A copy from another room or session is ignored.
            if (_hostHasNextDrop && PhotonNetwork.IsMasterClient && room.Name == _hostDropRoom && _hostDropSession == sessionId) { next = _hostNextDrop; return true; }
            // From here on, the copy is treated as stale, and the room properties decide.
            _hostHasNextDrop = false;
            object value;
            // The stored time only counts when KeyDropMatch names this session, so a drop time
            // left over from an earlier match is ignored.
            if (!room.CustomProperties.TryGetValue(KeyDropMatch, out value) || value as string != sessionId) return false;
            if (!room.CustomProperties.TryGetValue(KeyNextDrop, out value) || !(value is int)) return false;
            next = (int)value;
            return true;
        }

        /// <summary>
        /// Writes the time and its session id together in one property update. It then mirrors them
        /// into the host copy that NextDrop checks first.
        /// </summary>
        private static void SetNextDrop(int next, string sessionId)
        {
            Room room = PhotonNetwork.CurrentRoom;
            if (room == null) return;
            Hashtable values = new Hashtable();
            values.Add(KeyNextDrop, next);
            values.Add(KeyDropMatch, sessionId);
            room.SetCustomProperties(values);
            _hostNextDrop = next;
            _hostHasNextDrop = true;
            _hostDropRoom = room.Name;
            _hostDropSession = sessionId;
        }
    }
}
