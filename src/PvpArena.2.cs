/*
 * Sets up PvP matches around fixed arena presets. When the game builds an endless quest in PvP
 * mode, the postfix picks a preset and rewrites the quest's start sector to that preset's sector
 * asset. It stores the preset in _current, which the rest of the class reads as the sign that an
 * arena is in use. On entering the game, the master places each preset salvage spot twice: at its
 * position and mirrored through the arena centre. It marks the session in a room property so this
 * happens once per session. Tick acts only on the master while PvP combat is active: it nudges
 * ships out of rocks once, then spawns periodic supply drops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CG.Game.Scenarios;
using CG.Game.Scenarios.Actions;
using CG.Space;
using Code.Gameplay;
using ExitGames.Client.Photon;
using Gameplay.Quests;
using Photon.Pun;
using ResourceAssets;
using UnityEngine;

namespace VoidCrewFleet
{
	/// <summary>
	/// PvP arenas: moves a PvP match's start sector into a chosen sector of one of the
	/// game's solar systems, places salvage mirrored for both teams, keeps the ships'
	/// starts clear of rocks and sends supply drops between the teams during the match.
	/// </summary>
	internal static class PvpArena
	{
		public const string Feature = "PvP arena";

		/// <summary>
		/// Room property whose value is the GameSessionID that already got its salvage, so entering
		/// the game again in the same session does not spawn it twice.
		/// </summary>
		private const string KeySpawned = "VCF_ArenaPoi";
		/// <summary>
		/// Seconds between supply drops, measured in unscaled time.
		/// </summary>
		private const float SupplyDropSeconds = 300f;
		/// <summary>
		/// Radius of the sphere tested for rock colliders around a ship's start and around each
		/// candidate spot.
		/// </summary>
		private const float ClearRadius = 300f;

		// Salvage the game ships with.
		private static readonly GUIDUnion SuppliesContainer = new GUIDUnion("1faa2a89e1fbe204aa6795d1d39284e4");
		private static readonly GUIDUnion GenericContainer = new GUIDUnion("71d99eb5d27424a42bb5fc15a1510834");
		private static readonly GUIDUnion AmmoContainer = new GUIDUnion("ee5f2badd858fa04abb02fd032d40452");
		private static readonly GUIDUnion PipeWreck = new GUIDUnion("93a24c8bac4cbde4e9bea38df82dfe0e");
		private static readonly GUIDUnion AsteroidBase = new GUIDUnion("d5fc3398f2236f34cb1953f11238e7f0");
		private static readonly GUIDUnion VoidFish = new GUIDUnion("c0d322724a23ac34fb4c3454792d2c38");
		private static readonly GUIDUnion AlloyCluster = new GUIDUnion("8dc9db663aad48142bc22b5114c0d4ca");

		/// <summary>
		/// Centre is both the midpoint between the team starts and the point salvage is mirrored
		/// through, and Yaw turns the team axis. Pois hold one team's salvage only. The last preset
		/// passes no far spot, so it gets four spots per side instead of six.
		/// </summary>
		private static readonly Preset[] Presets = new Preset[]
		{
			new Preset
			{
				Id = "Dz-A",
				SolarSystem = "Temperance",
				SectorGuid = "1398b9464af249c49898fff513e06a7e",
				Centre = new Vector3(0f, 500f, -3000f),
				Yaw = 15f,
				DropSpot = new Vector3(1545f, 800f, -3414f),
				Pois = Standard(new Vector3(-499f, 500f, -5248f), new Vector3(-1542f, 800f, -5278f),
					new Vector3(2266f, 800f, -3814f)),
			},
			new Preset
			{
				Id = "Or-A",
				SolarSystem = "Vigilance",
				SectorGuid = "27679b89574e4424783c34494dba7cef",
				Centre = new Vector3(2500f, 250f, -3000f),
				Yaw = 30f,
				DropSpot = new Vector3(3106f, 550f, -3350f),
				Pois = Standard(new Vector3(1373f, 550f, -5352f), new Vector3(247f, 400f, -4702f),
					new Vector3(58f, 550f, -2629f)),
			},
			new Preset
			{
				Id = "Oz-B",
				SolarSystem = "Bravery",
				SectorGuid = "441af99136f7a654586222e31dbb3f19",
				Centre = new Vector3(2250f, 500f, -250f),
				Yaw = 45f,
				DropSpot = new Vector3(2780f, 200f, -780f),
				Pois = Standard(new Vector3(58f, 200f, -1735f), new Vector3(-791f, 650f, -886f),
					new Vector3(-1003f, 200f, -109f)),
			},
			new Preset
			{
				Id = "Defiance",
				SolarSystem = "Defiance",
				SectorGuid = "01e307992f03d3f4ea241409c5a5cfd9",
				Centre = new Vector3(250f, -500f, -500f),
				Yaw = 15f,
				DropSpot = new Vector3(878f, -800f, -668f),
				Pois = Standard(new Vector3(-1182f, -800f, -1980f), new Vector3(-1825f, -800f, -1290f), null),
			},
		};

		/// <summary>The arena chosen for the current match, or null when the match uses the
		/// game's own start sector.</summary>
		private static Preset _current;
		private static float _nextDrop;
		private static float _checkAt = -1f;

		/// <summary>
		/// Builds one side's salvage. The supplies and generic containers sit 60 apart at home, and
		/// the pipe wreck goes at the flank. With a far spot, the asteroid base goes there, ammo
		/// 180 along x and the void fish 250 above. Without one, ammo goes 120 along x from the
		/// flank. For example, Dz-A's home (-499, 500, -5248) puts the generic container at (-439,
		/// 500, -5248).
		/// </summary>
		private static Poi[] Standard(Vector3 home, Vector3 flank, Vector3? far)
		{
			var pois = new List<Poi>
			{
				new Poi(SuppliesContainer, home.x, home.y, home.z),
				new Poi(GenericContainer, home.x + 60f, home.y, home.z),
				new Poi(PipeWreck, flank.x, flank.y, flank.z),
			};
			if (far.HasValue)
			{
				var f = far.Value;
				pois.Add(new Poi(AsteroidBase, f.x, f.y, f.z));
				pois.Add(new Poi(AmmoContainer, f.x + 180f, f.y, f.z));
				pois.Add(new Poi(VoidFish, f.x, f.y + 250f, f.z));
			}
			else
			{
				pois.Add(new Poi(AmmoContainer, flank.x + 120f, flank.y, flank.z));
			}
			return pois.ToArray();
		}

		/// <summary>Swaps a PvP match's start sector for the chosen arena's sector.</summary>
		[GamePatch(Feature, "EndlessQuestGenerator", "CreateEndlessQuest", PatchKind.Postfix)]
		private static void QuestCreatedPostfix(Quest __result, int randomSeed)
		{
			// Cleared first, so a non-PvP quest or a failed choice leaves no arena from an earlier
			// match.
			_current = null;
			try
			{
				FleetPlan plan = FleetSession.Current;
				EndlessQuest quest = __result as EndlessQuest;
				if (plan == null || plan.Mode != FleetMode.PvP || quest == null || __result.StartSector == null)
				{
					return;
				}
				GameSessionSection section = quest.Context.CurrentSection;
				// With no section or solar system the name is null, and Choose then falls back to
				// the seed.
				Preset preset = Choose(plan.Arena, section != null && section.SolarSystem != null ? section.SolarSystem.name : null, randomSeed);
				if (preset == null)
				{
					return;
				}
				// The sector is loaded by its asset GUID and rejected if it has no environment
				// object, leaving the game's own start sector in place.
				Code.Gameplay.Sector asset = new ScriptableObjectRef(new GUIDUnion(preset.SectorGuid)).Asset as Code.Gameplay.Sector;
				if (asset == null || asset.EnvironmentObj == null || asset.EnvironmentObj.IsNull)
				{
					Log.Warn("PvP arena " + preset.Id + " could not be loaded; the match uses the empty starting sector.");
					return;
				}
				GameSessionSector start = __result.StartSector;
				Log.Info("PvP arena: the match is in " + asset.name + " (" + preset.Id + ") instead of "
					+ (start.SectorAsset != null ? start.SectorAsset.name : "?") + ".");
				// Only the asset, name, position and atmosphere of the start sector are replaced.
				// _current is set last, so it is non-null only when the swap finished.
				start.SectorAsset = asset;
				start.Name = ((UniverseLocation)asset).DisplayName;
				start.PositionAU = asset.PositionAU;
				start.AtmosphereData = asset.Atmosphere;
				_current = preset;
			}
			catch (Exception e)
			{
				Log.Failure("Choosing the PvP arena", e);
			}
		}

		/// <summary>The arena named in the settings, else the one in the match's solar
		/// system, else one picked by the seed; null when arenas are off.</summary>
		private static Preset Choose(string wanted, string system, int seed)
		{
			// The setting value "off", in any case, turns arenas off entirely.
			if (string.Equals(wanted, "off", StringComparison.OrdinalIgnoreCase))
			{
				return null;
			}
			Preset named = Presets.FirstOrDefault(p => string.Equals(p.Id, wanted, StringComparison.OrdinalIgnoreCase));
			if (named != null)
			{
				return named;
			}
			// For example, an unmatched name with system "Bravery" picks Oz-B. With an unknown
			// system and seed -7, masking off the sign bit gives 2147483641, and 2147483641 % 4 =
			// 1 picks Or-A. The mask keeps the index non-negative.
			return Presets.FirstOrDefault(p => system != null && p.SolarSystem == system)
				?? Presets[(seed & int.MaxValue) % Presets.Length];
		}

		/// <summary>The two teams' start spots, facing each other across the arena's centre.
		/// False when no arena was chosen (the spots are then around the origin).</summary>
		public static bool StartPositions(float distance, out Vector3 blue, out Quaternion blueRotation, out Vector3 red, out Quaternion redRotation)
		{
			Preset preset = _current;
			Vector3 centre = preset != null ? preset.Centre : Vector3.zero;
			Quaternion facing = Quaternion.Euler(0f, preset != null ? preset.Yaw : 0f, 0f);
			Vector3 forward = facing * Vector3.forward;
			float half = distance * 0.5f;
			blue = centre - forward * half;
			blueRotation = facing;
			red = centre + forward * half;
			redRotation = facing * Quaternion.Euler(0f, 180f, 0f);
			return preset != null;
		}

		private static Vector3 Mirror(Preset preset, Vector3 point)
		{
			// Point reflection through the centre in the horizontal plane, keeping height. For
			// example, Dz-A's home (-499, 500, -5248) mirrors to (499, 500, -752).
			return new Vector3(2f * preset.Centre.x - point.x, point.y, 2f * preset.Centre.z - point.z);
		}

		/// <summary>Schedules the rock check and the first supply drop; the master also
		/// spawns the arena's salvage once per session.</summary>
		[GamePatch(Feature, "CG.GameLoopStateMachine.GameStates.GSIngame", "OnEnter", PatchKind.Postfix)]
		private static void InGamePostfix()
		{
			// Both timers are reset on every entry into the game, even without an arena; Tick
			// ignores them unless _current is set.
			_checkAt = Time.unscaledTime + 8f;
			_nextDrop = Time.unscaledTime + SupplyDropSeconds;
			try
			{
				Preset preset = _current;
				GameSession session = GameSessionManager.ActiveSession;
				GameSessionSector sector = GameSessionManager.ActiveSector;
				// Salvage is placed only by the master, in PvP, in the sector whose Id is 0.
				if (preset == null || !PhotonNetwork.IsMasterClient || !FleetSession.IsPvP || session == null || sector == null || sector.Id != 0)
				{
					return;
				}
				Hashtable props = PhotonNetwork.CurrentRoom.CustomProperties;
				if (props.TryGetValue(KeySpawned, out object done) && done as string == session.GameSessionID)
				{
					return;
				}
				int placed = 0;
				foreach (Poi poi in preset.Pois)
				{
					// Each spot is spawned twice, the copy turned 180 degrees, so both teams face
					// the same layout.
					placed += Spawn(sector, poi.Prefab, poi.Position, Quaternion.Euler(0f, preset.Yaw, 0f));
					placed += Spawn(sector, poi.Prefab, Mirror(preset, poi.Position), Quaternion.Euler(0f, preset.Yaw + 180f, 0f));
				}
				// Written after the loop, so the marker exists only once the spawning pass has
				// run.
				PhotonNetwork.CurrentRoom.SetCustomProperties(
					new Hashtable { { KeySpawned, session.GameSessionID } });
				Log.Info("PvP arena: placed " + placed + " salvage spots, mirrored for both teams.");
			}
			catch (Exception e)
			{
				Log.Failure("Placing the PvP arena's salvage", e);
			}
		}

		/// <summary>Spawns one salvage prefab and returns how many objects it made.</summary>
		private static int Spawn(GameSessionSector sector, GUIDUnion prefab, Vector3 position, Quaternion rotation)
		{
			try
			{
				List<OrbitObject> objects = SpawnUtils.Spawn(new SpawnSetup(new CloneStarObjectRef(prefab)),
					new SpawnHandle(sector, position, rotation, null, null, null, null, false, false));
				// A null result counts as zero objects, and a failed spawn is logged and also
				// counts as zero, so one bad prefab doesn't stop the rest.
				return objects == null ? 0 : objects.Count;
			}
			catch (Exception e)
			{
				Log.Failure("Spawning PvP arena salvage " + prefab.AsHex(), e);
				return 0;
			}
		}

		/// <summary>On the master: moves the ships clear of rocks a few seconds after the
		/// match has entered, then sends a supply drop between the teams every few minutes.</summary>
		public static void Tick()
		{
			Preset preset = _current;
			if (preset == null || !PhotonNetwork.IsMasterClient || !PvpCombat.Active)
			{
				return;
			}
			try
			{
				// A value of -1 means the check is done. It is cleared before the loop, so the
				// rock check runs once even if moving a ship throws.
				if (_checkAt > 0f && Time.unscaledTime >= _checkAt)
				{
					_checkAt = -1f;
					foreach (PlayerControlledShip ship in FleetShips.All)
					{
						KeepClear(preset, ship);
					}
				}
				// Drops wait until the teams are locked. If locking comes after the time has
				// passed, the first drop is immediate, and the next follows 300 seconds later.
				if (PvpTeams.Locked && Time.unscaledTime >= _nextDrop)
				{
					_nextDrop = Time.unscaledTime + SupplyDropSeconds;
					SpawnUtils.SpawnCarePackage(AlloyCluster, 2, preset.DropSpot);
					Notice.ShowAll("A supply drop of alloys is arriving between the teams. Shoot it open and grab the alloys!");
					Log.Info("PvP arena: a supply drop is arriving at " + preset.DropSpot + ".");
				}
			}
			catch (Exception e)
			{
				Log.Failure("Running the PvP arena", e);
			}
		}

		/// <summary>Moves a ship that starts inside rocks outward from the arena's centre,
		/// in 100 m steps, to the first spot free of rocks and other ships.</summary>
		private static void KeepClear(Preset preset, PlayerControlledShip ship)
		{
			if (ship == null || ship.Platform == null)
			{
				return;
			}
			Vector3 start = ship.transform.position;
			// A ship with no rock collider within ClearRadius of its start is left where it is.
			if (!Physics.CheckSphere(start, ClearRadius, 1024, QueryTriggerInteraction.Ignore))
			{
				Log.Info("PvP arena: " + FleetShips.Describe(ship) + " starts clear of the rocks.");
				return;
			}
			// The push is horizontal and away from the centre. A ship within 1 unit of the centre
			// uses its own forward instead, since that offset is too short to normalise.
			Vector3 outward = start - preset.Centre;
			outward.y = 0f;
			if (outward.sqrMagnitude < 1f)
			{
				outward = ship.transform.forward;
			}
			outward.Normalize();
			// Up to 20 steps of 100, so a ship moves at most 2000 from its start; for example, the
			// first free spot at step 3 moves it 300.
			for (int step = 1; step <= 20; step++)
			{
				Vector3 spot = start + outward * (100f * step);
				if (!Physics.CheckSphere(spot, ClearRadius, 1024, QueryTriggerInteraction.Ignore) && !NearAnotherShip(ship, spot))
				{
					// The ship keeps its rotation, so it still faces the way StartPositions set
					// it.
					ship.Platform.Teleport(spot, ship.transform.rotation);
					Log.Info("PvP arena: moved " + FleetShips.Describe(ship) + " " + (100 * step) + " m out of the rocks.");
					return;
				}
			}
			Log.Warn("PvP arena: " + FleetShips.Describe(ship) + " starts near rocks and no clear spot was found nearby.");
		}

		private static bool NearAnotherShip(PlayerControlledShip ship, Vector3 spot)
		{
			// Spots within 80% of the team spacing of another ship are refused; squared distances
			// are compared, so no square root is needed.
			float range = ShipSpawn.TeamSpacing * 0.8f;
			foreach (PlayerControlledShip other in FleetShips.All)
			{
				if (other != null && other != ship && (other.transform.position - spot).sqrMagnitude < range * range)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>A one-line summary of the current arena for status reports.</summary>
		public static string Describe()
		{
			GameSessionSector sector = GameSessionManager.ActiveSector;
			// Counts colliders within 6000 of the arena centre on the same layer mask as the rock
			// checks, or shows "-" when no arena is set.
			return (_current != null ? _current.Id : "none")
				+ ", sector " + (sector != null && sector.SectorAsset != null ? sector.SectorAsset.name : "?")
				+ ", rocks near the centre "
				+ (_current != null ? Physics.OverlapSphere(_current.Centre, 6000f, 1024, QueryTriggerInteraction.Ignore).Length.ToString() : "-");
		}

		/// <summary>
		/// One salvage spot on one team's side; the other side's copy comes from Mirror at spawn
		/// time.
		/// </summary>
		private sealed class Poi
		{
			public GUIDUnion Prefab;
			public Vector3 Position;

			public Poi(GUIDUnion prefab, float x, float y, float z)
			{
				Prefab = prefab;
				Position = new Vector3(x, y, z);
			}
		}

		/// <summary>
		/// One arena: the sector asset to load by GUID, the centre and yaw the teams are placed
		/// around, where supply drops land, and one side's salvage.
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
	}
}
