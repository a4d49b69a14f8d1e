/*
 * Lets a ship's point defences and auto-turrets treat enemy players floating in space as targets
 * during a fight, and makes auto-turrets aim at an enemy hull's centre with lead. Harmony patches
 * hook the game's target searches, the turret's FixedUpdate, its occlusion test, barrel shots and
 * projectile destruction. These patches share per-hull enemy scans, line-of-sight caches and the
 * OnPlayer map, which carries aim data from AutoTurretStepPrefix to BarrelShootPostfix. On the
 * master client, hits collect in PendingDamage through AddDamage, and Frame sends each player's
 * total every SendSeconds as a TurretHit message. The handler registered by Listen applies that
 * damage on the receiving client; Frame also empties the caches whenever no fight is active.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using CG;
using CG.Game;
using CG.Game.Player;
using CG.Game.SpaceObjects;
using CG.Objects;
using CG.Ship.Modules;
using CG.Ship.Modules.Weapons;
using CG.Ship.Shield;
using CG.Ship.TargetLocking;
using CG.Space;
using Gameplay.CompositeWeapons;
using Opsive.Shared.Game;
using UnityEngine;

namespace VoidCrewFleet
{
	/// <summary>
	/// In a fight between ships, lets a ship's point defences and auto-turrets
	/// shoot enemy players who are out in space, and makes auto-turrets aim at
	/// the centre of an enemy ship's hull. Damage to players is worked out on
	/// the master client and sent to them in batches.
	/// </summary>
	internal static class PvpTurrets
	{
		/// <summary>
		/// The name every GamePatch attribute in this class is registered under.
		/// </summary>
		public const string Feature = "PvP turrets shoot enemy players";

		/// <summary>How far from a gun (metres) a player in space can be picked as a target.</summary>
		private const float PlayerRange = 250f;
		/// <summary>What a point-defence hit takes off a player.</summary>
		private const float PointDefenseHit = 0.25f;
		/// <summary>An auto-turret's damage to a player per second, shared out over the turret's fire rate.</summary>
		private const float AutoTurretDamagePerSecond = 0.25f;
		/// <summary>The chance that an auto-turret shot hits a player: HitChanceClose up to HitChanceCloseRange metres, falling to HitChanceFar at PlayerRange.</summary>
		private const float HitChanceClose = 0.7f;
		private const float HitChanceCloseRange = 25f;
		private const float HitChanceFar = 0.2f;
		/// <summary>The range the fire rate is clamped to when a shot's damage is worked out.</summary>
		private const float MinFireRate = 1f;
		private const float MaxFireRate = 30f;
		/// <summary>How recently a turret must have been on a player for its shot to count.</summary>
		private const float OnTargetSeconds = 0.1f;
		/// <summary>How long a hull's list of enemy players in space is reused before it is built again.</summary>
		private const float EnemyScanSeconds = 0.25f;
		/// <summary>How long a line-of-fire result for a gun and a player is reused.</summary>
		private const float SightSeconds = 0.1f;
		/// <summary>Past this many entries a cache is dropped.</summary>
		private const int MaxCached = 4096;
		/// <summary>How close to a player a turret must be pointing before it fires.</summary>
		private const float OnTargetDelta = 2.5f;
		/// <summary>How often the damage owed to players is sent.</summary>
		private const float SendSeconds = 0.25f;
		/// <summary>Layers that block a line of fire to a player, and to a ship.</summary>
		private const int SightMask = 134222848;
		private const int ShotMask = 5120;
		/// <summary>
		/// Unscaled time before which Frame sends nothing; it starts at zero, so the first batch
		/// goes out at once.
		/// </summary>
		private static float _nextSend;
		public static void Frame()
		{
			if (!PvpCombat.Active)
			{
				/* Outside a fight the caches are dropped. */
				if (OnPlayer.Count > 0) OnPlayer.Clear();
				if (LastRoll.Count > 0) LastRoll.Clear();
				if (Scans.Count > 0) Scans.Clear();
				if (Sights.Count > 0) Sights.Clear();
				if (PointDefenseOn.Count > 0) PointDefenseOn.Clear();
				if (ShieldShips.Count > 0) ShieldShips.Clear();
				if (HullCentres.Count > 0) HullCentres.Clear();
			}
			// The interval runs on unscaledTime, so a changed time scale does not stretch or
			// shrink the gap between batches.
			if (PendingDamage.Count == 0 || Time.unscaledTime < _nextSend) return;
			_nextSend = Time.unscaledTime + SendSeconds;
			// Only the master sends hits, so any other client, or any client outside a fight,
			// throws away what it gathered.
			if (!PvpCombat.Active || !PhotonNetwork.IsMasterClient)
			{
				PendingDamage.Clear();
				PendingFrom.Clear();
				return;
			}
			foreach (KeyValuePair<int, float> pending in PendingDamage)
			{
				// Totals under 0.005 are skipped but still cleared below, so such small amounts
				// are dropped rather than carried into the next batch.
				if (pending.Value < 0.005f) continue;
				Vector3 from;
				// AddDamage always writes both maps together, so a position is normally found; if
				// not, from stays Vector3.zero.
				PendingFrom.TryGetValue(pending.Key, out from);
				// A batch is capped at 1, so 1.3 owed is sent as 1 and the remaining 0.3 is lost
				// when the maps are cleared.
				Net.ToActor(pending.Key, Msg.TurretHit, Mathf.Min(pending.Value, 1f), from);
			}
			PendingDamage.Clear();
			PendingFrom.Clear();
		}
		/// <summary>
		/// The living players who are enemies of the ship, in space and outside
		/// every ship's interior, with their health components. Kept per hull and
		/// built again at most every EnemyScanSeconds.
		/// </summary>
		private static EnemyScan EnemiesInSpace(PlayerControlledShip ship)
		{
			// A null ship gets the shared NoEnemies, whose lists are never filled.
			if (ship == null) return NoEnemies;
			EnemyScan scan;
			int key = ship.GetInstanceID();
			// Scans are cached per hull, keyed by instance ID, and reused until Frame clears them.
			if (!Scans.TryGetValue(key, out scan)) Scans[key] = scan = new EnemyScan();
			// Uses scaled Time.time: a scan made at 10.0 is returned as-is at 10.2 and rebuilt at
			// 10.3.
			if (Time.time - scan.At < EnemyScanSeconds) return scan;
			// The timestamp is set before the rebuild, so even an empty result when there is no
			// game is kept for EnemyScanSeconds.
			scan.At = Time.time;
			scan.Players.Clear();
			scan.Healths.Clear();
			ClientGame game = ClientGame.Current;
			if (game == null || game.Players == null) return scan;
			foreach (Player player in game.Players)
			{
				if (player == null || PlayerLife.IsDead(player) || !player.IsInSpace) continue;
				int actor = PvpCombat.ActorOf(player);
				// A negative actor means no network actor was found for the player, and such a
				// player is never targeted.
				if (actor < 0 || !PvpBoarding.IsEnemyOf(actor, ship)) continue;
				// A player inside any ship's interior is skipped even when IsInSpace is true.
				if (FleetShips.InteriorAt(player.transform.position) != null) continue;
				CustomCharacterHealth health = HealthOf(player);
				if (health == null) continue;
				// Players and Healths stay parallel lists: callers read index i from both and rely
				// on them matching.
				scan.Players.Add(player);
				scan.Healths.Add(health);
			}
			return scan;
		}
		private static CustomCharacterHealth HealthOf(Player player)
		{
			return player != null ? player.GetComponentInChildren<CustomCharacterHealth>() : null;
		}
		/// <summary>
		/// Whether nothing but the player is between two points. A Linecast that hits
		/// nothing is a clear line; one that hits the player's own colliders is too.
		/// </summary>
		private static bool InSight(Vector3 from, Vector3 to, Player player)
		{
			Vector3 delta = to - from;
			float distance = delta.magnitude;
			// Points under 2 m apart count as in sight without a cast.
			if (distance < 2f) return true;
			RaycastHit hit;
			/* Started a little clear of the muzzle. */
			if (!Physics.Linecast(from + delta / distance * 1.5f, to, out hit, SightMask, QueryTriggerInteraction.Ignore)) return true;
			// Only the first blocking hit matters; when it belongs to this same player (any child
			// collider of him), the line is clear.
			return hit.collider != null && hit.collider.GetComponentInParent<Player>() == player;
		}
		/// <summary>
		/// InSight, remembered for each pivot and player for SightSeconds.
		/// </summary>
		private static bool InSightCached(WeaponPivot pivot, Vector3 from, Vector3 to, Player player)
		{
			// Packs the pivot ID into the high 32 bits and the player ID into the low 32; the uint
			// cast stops a negative player ID from sign-extending over the pivot half.
			long key = ((long)pivot.GetInstanceID() << 32) | (uint)player.GetInstanceID();
			float now = Time.time;
			Sight seen;
			// The positions are not part of the key, so within SightSeconds a stored result is
			// reused even if the gun or player has moved.
			if (Sights.TryGetValue(key, out seen) && now - seen.At < SightSeconds) return seen.Clear;
			bool clear = InSight(from, to, player);
			// At MaxCached entries the whole dictionary is dropped rather than trimmed.
			if (Sights.Count >= MaxCached) Sights.Clear();
			Sights[key] = new Sight { Clear = clear, At = now };
			return clear;
		}
		/// <summary>
		/// When a point defence finds nothing to shoot, the nearest enemy player in
		/// space within its tracking range, firing arc and line of fire.
		/// </summary>
		[GamePatch(Feature, "CG.Ship.Modules.Weapons.ProjectileUtils", "GetValidPointDefenseTargets", PatchKind.Postfix)]
		private static void PointDefenseTargetsPostfix(WeaponPivot pivot, float trackingRange, List<IDamageReceiver> excludeList, ref IDamageReceiver __result)
		{
			// Runs only when the game's own search returned nothing, so the targets it finds
			// itself always win over players.
			if (__result != null || pivot == null || !PvpCombat.Active) return;
			try
			{
				EnemyScan scan = EnemiesInSpace(FleetShips.OwnerOf(pivot));
				if (scan.Players.Count == 0) return;
				Vector3 from = pivot.transform.position;
				// The smaller of the gun's tracking range and PlayerRange: a tracking range of 400
				// gives 250.
				float range = Mathf.Min(trackingRange, PlayerRange);
				CustomCharacterHealth best = null;
				float bestDistance = float.MaxValue;
				for (int i = 0; i < scan.Players.Count; i++)
				{
					Player player = scan.Players[i];
					CustomCharacterHealth health = scan.Healths[i];
					if (player == null || health == null || PlayerLife.IsDead(player)) continue;
					if (excludeList != null && excludeList.Contains(health))
					{
						/* An excluded player stays excluded only while the point defence that took him is still on him. */
						if (PointDefenseStillOn(health)) continue;
						// The player is taken off the caller's exclude list, so this pivot may
						// pick him again.
						excludeList.Remove(health);
					}
					Vector3 target = health.CentralPosition;
					float distance = Vector3.Distance(target, from);
					if (distance > range) continue;
					// The cheap distance tests come before the firing-arc and raycast tests, so
					// those costlier checks run only on a closer candidate.
					if (distance >= bestDistance) continue;
					if (!pivot.IsOrbitObjectInFiringArc(target)) continue;
					if (!InSightCached(pivot, from, target, player)) continue;
					best = health;
					bestDistance = distance;
				}
				if (best == null) return;
				__result = best;
				/* Remembers which point defence took this player. */
				PointDefenseOn[best.GetInstanceID()] = pivot.GetComponentInParent<KineticPointDefenseModule>();
			}
			catch (Exception e) { Log.Failure("A point defense looking for enemy players", e); }
		}
		/// <summary>
		/// Whether the point defence that last took this player is still acquiring
		/// or releasing him.
		/// </summary>
		private static bool PointDefenseStillOn(CustomCharacterHealth health)
		{
			KineticPointDefenseModule module;
			// A destroyed or missing module fails Unity's null check and so counts as no longer on
			// him.
			if (!PointDefenseOn.TryGetValue(health.GetInstanceID(), out module) || module == null) return false;
			KineticPointDefenseModule.LogicState state = module.State;
			// Any state besides acquiring or releasing means the module has finished with this
			// player.
			if (state != KineticPointDefenseModule.LogicState.AcquiringTarget && state != KineticPointDefenseModule.LogicState.ReleaseTarget) return false;
			// If the _targetProjectile field could not be bound, the state alone decides;
			// otherwise the module's current target must still be this health.
			return PointDefenseTarget == null || PointDefenseTarget(module) == health;
		}
		/// <summary>
		/// A point defence "destroying" a player: on the master, an enemy player who
		/// is in space, outside every interior and in the gun's sight takes a
		/// point-defence hit. The game's own destroy is skipped for players.
		/// </summary>
		[GamePatch(Feature, "CG.Ship.Modules.Weapons.ProjectileUtils", "DestroyProjectile", PatchKind.Prefix)]
		private static bool DestroyProjectilePrefix(IDamageReceiver target, OrbitObject source)
		{
			CustomCharacterHealth health = target as CustomCharacterHealth;
			// Anything that is not a player's health goes on to the game's own destroy.
			if (health == null) return true;
			try
			{
				// Damage is decided only on the master; other clients add nothing but still skip
				// the game's destroy.
				if (PvpCombat.Active && PhotonNetwork.IsMasterClient && source != null)
				{
					Player player = health.GetComponentInParent<Player>();
					int actor = PvpCombat.ActorOf(player);
					// Every condition is checked again, since the player may have moved inside or
					// out of sight after he was picked; the hit is recorded as coming from the
					// source's position.
					if (player != null && !PlayerLife.IsDead(player) && actor >= 0 && PvpBoarding.IsEnemyOf(actor, FleetShips.OwnerOf(source)) && player.IsInSpace && FleetShips.InteriorAt(player.transform.position) == null && InSight(PointDefenseOrigin(source), health.CentralPosition, player)) AddDamage(actor, PointDefenseHit, source.transform.position);
				}
			}
			catch (Exception e) { Log.Failure("A point defense hitting a player", e); }
			// Returned for every player target, even when no damage was added, so the game's
			// destroy never runs on a player.
			return false;
		}
		/// <summary>
		/// Where a point-defence shot comes from: the module's pivot, or else the
		/// source itself.
		/// </summary>
		private static Vector3 PointDefenseOrigin(OrbitObject source)
		{
			KineticPointDefenseModule module = source as KineticPointDefenseModule;
			WeaponPivot pivot = module != null ? module.Pivot : null;
			return pivot != null ? pivot.transform.position : source.transform.position;
		}
		/// <summary>
		/// When an auto-turret finds no targets, adds the enemy players in space who
		/// are within its range, firing arc and line of fire.
		/// </summary>
		[GamePatch(Feature, "AutoShootingTurretController", "TryFindAnyPotentialTargets", PatchKind.Postfix)]
		private static void AutoTurretTargetsPostfix(List<WeaponTarget> ___potentialTargets, CompositeWeaponModule ___turret, WeaponPivot ___activePivot, WeaponBarrelProjectile ___activeBarrel, WeaponTarget ___activeTarget, ref int ___currentTargetPriority)
		{
			// Out of a fight, or with no list to fill, the game's search stands as it is.
			if (!PvpCombat.Active || ___potentialTargets == null) return;
			if (___potentialTargets.Count > 0)
			{
				/* The game found other targets: a turret on a player drops its priority so it can switch to them. */
				if (___activeTarget.TargetedUnit is Player) ___currentTargetPriority = -1;
				return;
			}
			// The muzzle, arc and range all need the turret, its active pivot and its barrel.
			if (___turret == null || ___activePivot == null || ___activeBarrel == null) return;
			try
			{
				EnemyScan scan = EnemiesInSpace(FleetShips.OwnerOf(___turret));
				if (scan.Players.Count == 0) return;
				Vector3 from = Muzzle(___activeBarrel);
				// A turret without a Range stat uses PlayerRange, and any range is capped at
				// PlayerRange.
				float range = Mathf.Min(___turret.Range != null ? ___turret.Range.Value : PlayerRange, PlayerRange);
				for (int i = 0; i < scan.Players.Count; i++)
				{
					Player player = scan.Players[i];
					CustomCharacterHealth health = scan.Healths[i];
					if (player == null || health == null || PlayerLife.IsDead(player)) continue;
					Vector3 target = health.CentralPosition;
					if (Vector3.Distance(target, from) > range) continue;
					if (!___activePivot.IsOrbitObjectInFiringArc(target)) continue;
					if (!InSight(from, target, player)) continue;
					// The player goes in as the targeted unit and his health as the shooting
					// element; AutoTurretStepPrefix and IsOccludedPrefix read these two fields
					// back.
					___potentialTargets.Add(new WeaponTarget { TargetedUnit = player, ShootingElement = health });
				}
			}
			catch (Exception e) { Log.Failure("An auto-turret looking for enemy players", e); }
		}
		/// <summary>
		/// The auto-turret step: an enemy ship in a fight is handled by ShipStep, a
		/// player here; anything else is left to the game.
		/// </summary>
		[GamePatch(Feature, "AutoShootingTurretController", "FixedUpdate", PatchKind.Prefix)]
		private static bool AutoTurretStepPrefix(AutoShootingTurretController __instance, CompositeWeaponModule ___turret, WeaponTarget ___activeTarget, WeaponTarget ___noTarget, ref WeaponPivot ___activePivot, ref WeaponBarrelProjectile ___activeBarrel, BulletMagazine ___magazine, float ___trackingSpeed, TargetLockComponent ___targetLockComponent, ref bool ___reloading)
		{
			/* The turret is marked as on a player again only while it is firing at one. */
			if (OnPlayer.Count > 0 && ___turret != null) OnPlayer.Remove(___turret.GetInstanceID());
			// Enemy ships are taken over only during a fight; otherwise the game handles them as
			// usual.
			PlayerControlledShip ship = ___activeTarget.TargetedUnit as PlayerControlledShip;
			if (ship != null && PvpCombat.Active) return ShipStep(__instance, ___turret, ship, ___noTarget, ref ___activePivot, ref ___activeBarrel, ___trackingSpeed, ___targetLockComponent, ref ___reloading);
			Player player = ___activeTarget.TargetedUnit as Player;
			// A target that is neither an enemy ship in a fight nor a player is left wholly to the
			// game's step.
			if (player == null) return true;
			try
			{
				/* A turret that is gone, unpowered or not ours is left to the game. */
				if (___turret == null || ___turret.photonView == null || !___turret.photonView.AmController || !___turret.IsPowered || !PvpCombat.Active) return true;
				// Returning false below skips the game's step, so its CheckMagazine is called
				// here, whenever it could be bound.
				if (CheckMagazineCall != null) CheckMagazineCall(__instance);
				CustomCharacterHealth health = ___activeTarget.ShootingElement as CustomCharacterHealth;
				PlayerControlledShip own = FleetShips.OwnerOf(___turret);
				int actor = PvpCombat.ActorOf(player);
				Vector3 muzzle = Muzzle(___activeBarrel);
				Vector3 point = health != null ? health.CentralPosition : player.transform.position;
				// A player picked within 250 m stays a target until he passes 300 m, as long as
				// every other test still holds.
				bool onTarget = health != null && ___activePivot != null && ___activeBarrel != null && !PlayerLife.IsDead(player) && player.IsInSpace && actor >= 0 && PvpBoarding.IsEnemyOf(actor, own) && FleetShips.InteriorAt(player.transform.position) == null && Vector3.Distance(point, muzzle) <= 300f && ___activePivot.IsOrbitObjectInFiringArc(point) && InSightCached(___activePivot, muzzle, point, player);
				if (!onTarget)
				{
					// Dropping the target means setting the controller's no-target value and
					// stopping fire; returning false keeps the game's step from running this tick.
					if (SetActiveTargetCall != null) SetActiveTargetCall(__instance, ___noTarget);
					___turret.SendInput(WeaponActionType.Shoot, false);
					return false;
				}
				/* Turns toward the player at the tracking speed and fires once close enough, while the magazine has shots. */
				Vector2 delta = ___activePivot.GetPerspectiveDeltaToTarget(point);
				// The largest move allowed this tick: with fixedDeltaTime 0.02 and trackingSpeed
				// 50 the step is 1, so a delta of 3 moves 1 toward the player, while a delta of
				// 0.4 moves only 0.4 and does not overshoot.
				float step = Time.fixedDeltaTime * ___trackingSpeed;
				___turret.SendInput(WeaponActionType.Move, delta.normalized * Mathf.Min(step, delta.magnitude));
				// A turret with no magazine counts as always supplied.
				bool supplied = ___magazine == null || (!___magazine.IsReloading && ___magazine.AvailableShotsLeft >= 1);
				// Fires inside 2.5 and stops beyond 5; between the two the shoot input is left as
				// it was, so a firing turret keeps firing through small wobbles.
				if (delta.magnitude < OnTargetDelta & supplied)
				{
					// This entry is what lets BarrelShootPostfix count the turret's shots; it
					// holds the actor, muzzle, distance and time, and is removed again at the
					// start of the next step.
					OnPlayer[___turret.GetInstanceID()] = new PlayerAim { Actor = actor, Muzzle = muzzle, Distance = Vector3.Distance(point, muzzle), LastOnTarget = Time.time };
					___turret.SendInput(WeaponActionType.Shoot, true);
				}
				else if (delta.magnitude > 5f || !supplied)
				{
					___turret.SendInput(WeaponActionType.Shoot, false);
				}
				return false;
			}
			catch (Exception e)
			{
				Log.Failure("An auto-turret shooting at a player", e);
				return true;
			}
		}
		/// <summary>
		/// A shot from a turret that is on a player: on the master it rolls for a hit,
		/// at most once per half a fire interval, with a chance that falls off with
		/// distance, and a hit adds the turret's share of damage.
		/// </summary>
		[GamePatch(Feature, "Gameplay.CompositeWeapons.WeaponBarrelBase", "Shoot", PatchKind.Postfix)]
		private static void BarrelShootPostfix(WeaponBarrelBase __instance, int __result)
		{
			// A Shoot result of zero or less is ignored, as is any shot while no turret is on a
			// player.
			if (OnPlayer.Count == 0 || __result <= 0) return;
			try
			{
				CompositeWeaponModule module = __instance.WeaponBase;
				if (module == null) return;
				// The barrel's WeaponBase is looked up under its instance ID, the same key the
				// step prefix stored for the turret.
				int cell = module.GetInstanceID();
				PlayerAim aim;
				if (!OnPlayer.TryGetValue(cell, out aim)) return;
				// A shot more than OnTargetSeconds after the turret was last on the player, or any
				// shot off the master or outside a fight, rolls nothing.
				if (Time.time - aim.LastOnTarget > OnTargetSeconds || !PvpCombat.Active || !PhotonNetwork.IsMasterClient) return;
				// A missing FireRate counts as MinFireRate, and any rate is then clamped to 1..30.
				float fireRate = module.FireRate != null ? module.FireRate.Value : MinFireRate;
				if (fireRate < MinFireRate) fireRate = MinFireRate;
				if (fireRate > MaxFireRate) fireRate = MaxFireRate;
				float last;
				// At a fire rate of 10 a roll can happen at most every 0.05 s; other shots in that
				// window are ignored.
				if (LastRoll.TryGetValue(cell, out last) && Time.time - last < 0.5f / fireRate) return;
				LastRoll[cell] = Time.time;
				// InverseLerp clamps, so 25 m or closer gives 0.7, 250 m or farther gives 0.2, and
				// 137.5 m gives 0.45.
				float chance = Mathf.Lerp(HitChanceClose, HitChanceFar, Mathf.InverseLerp(HitChanceCloseRange, PlayerRange, aim.Distance));
				if (UnityEngine.Random.value >= chance) return;
				// Each hit is 0.25 divided by the fire rate: at 10 shots a second a hit is 0.025,
				// so one hit per shot adds up to 0.25 a second.
				AddDamage(aim.Actor, AutoTurretDamagePerSecond / fireRate, aim.Muzzle);
			}
			catch (Exception e) { Log.Failure("An auto-turret's shot at a player", e); }
		}
		/// <summary>
		/// The auto-turret step against an enemy ship: while the ship is alive, in
		/// the same sector, not invulnerable, a threat or locked, and visible, the
		/// turret aims at the ship's hull centre with lead and fires when on it;
		/// otherwise the target is dropped.
		/// </summary>
		private static bool ShipStep(AutoShootingTurretController controller, CompositeWeaponModule turret, PlayerControlledShip ship, WeaponTarget noTarget, ref WeaponPivot pivot, ref WeaponBarrelProjectile barrel, float trackingSpeed, TargetLockComponent locks, ref bool reloading)
		{
			try
			{
				// A turret that is gone, has no view we control, or is unpowered is handed back to
				// the game's step.
				if (turret == null || turret.photonView == null || !turret.photonView.AmController || !turret.IsPowered) return true;
				if (CheckMagazineCall != null) CheckMagazineCall(controller);
				PlayerControlledShip own = FleetShips.OwnerOf(turret);
				// If IsAThreat could not be bound, a target lock is the only thing that keeps the
				// ship valid.
				bool threat = IsAThreatCall != null && IsAThreatCall(controller, ship);
				bool tracked = locks != null && locks.IsTargetLocked(ship);
				// The ship must be valid, not dying, in the turret's own ship's sector and not
				// invulnerable; a turret with no owning ship never keeps the target.
				bool valid = ship.Valid() && !ship.StartedDeath && own != null && ship.Sector == own.Sector && !ship.IsInvulnerable && (threat || tracked);
				/* A ship out of sight: the pivot is toggled and the active elements updated, and if it is still out of sight the target is dropped. */
				if (valid && !ShipVisible(turret, own, ship, pivot, barrel))
				{
					turret.TogglePivot(true);
					if (UpdateActiveElementsCall != null) UpdateActiveElementsCall(controller);
					if (!ShipVisible(turret, own, ship, pivot, barrel))
					{
						turret.TogglePivot(true);
						if (UpdateActiveElementsCall != null) UpdateActiveElementsCall(controller);
						valid = false;
					}
				}
				// A missing pivot or barrel also drops the target, since no muzzle or aim can be
				// worked out without them.
				if (!valid || pivot == null || barrel == null)
				{
					if (SetActiveTargetCall != null) SetActiveTargetCall(controller, noTarget);
					turret.SendInput(WeaponActionType.Shoot, false);
					return false;
				}
				Vector3 muzzle = Muzzle(barrel);
				// Without a ProjectileSpeed stat, the lead is worked out for a shot at 1000.
				Vector3 point = LeadPoint(ship, muzzle, turret.ProjectileSpeed != null ? turret.ProjectileSpeed.Value : 1000f);
				Vector2 delta = pivot.GetPerspectiveDeltaToTarget(point);
				turret.SendInput(WeaponActionType.Move, delta.normalized * Mathf.Min(Time.fixedDeltaTime * trackingSpeed, delta.magnitude));
				bool fired = pivot.IsOrbitObjectInFiringArc(point);
				// Fires inside 2 and stops beyond 4, out of arc, or while reloading; between 2 and
				// 4 the shoot input keeps its last value. The arc test uses the lead point, not
				// the hull centre.
				if (delta.magnitude < 2f & fired && !reloading) turret.SendInput(WeaponActionType.Shoot, true);
				else if (delta.magnitude > 4f || !fired || reloading) turret.SendInput(WeaponActionType.Shoot, false);
				return false;
			}
			catch (Exception e)
			{
				Log.Failure("An auto-turret shooting at the enemy ship", e);
				return true;
			}
		}
		/// <summary>Whether the ship's hull centre is within the turret's range, in its firing arc and in its line of fire.</summary>
		private static bool ShipVisible(CompositeWeaponModule turret, PlayerControlledShip own, PlayerControlledShip ship, WeaponPivot pivot, WeaponBarrelProjectile barrel)
		{
			if (pivot == null || barrel == null) return false;
			Vector3 muzzle = Muzzle(barrel);
			Vector3 hull = HullCentre(ship);
			// Unlike players, ships have no PlayerRange cap; a turret without a Range stat uses
			// 1000.
			float range = turret.Range != null ? turret.Range.Value : 1000f;
			return Vector3.Distance(hull, muzzle) <= range && pivot.IsOrbitObjectInFiringArc(hull) && ShipInSight(own, muzzle, hull, ship);
		}
		/// <summary>
		/// The auto-turret's line-of-fire test in a fight: for a player, InSight to his
		/// centre; for an enemy ship, ShipInSight to its hull centre. Anything else is
		/// left to the game.
		/// </summary>
		[GamePatch(Feature, "AutoShootingTurretController", "IsOccluded", PatchKind.Prefix)]
		private static bool IsOccludedPrefix(WeaponTarget target, CompositeWeaponModule ___turret, WeaponBarrelProjectile ___activeBarrel, ref bool __result)
		{
			// Out of a fight, or without a turret and barrel, the game's own occlusion test runs.
			if (!PvpCombat.Active || ___turret == null || ___activeBarrel == null) return true;
			try
			{
				Player player = target.TargetedUnit as Player;
				if (player != null)
				{
					CustomCharacterHealth health = target.ShootingElement as CustomCharacterHealth;
					// A player with no health element counts as occluded; a player's line uses the
					// uncached InSight.
					__result = health == null || !InSight(Muzzle(___activeBarrel), health.CentralPosition, player);
					return false;
				}
				PlayerControlledShip ship = target.TargetedUnit as PlayerControlledShip;
				if (ship == null) return true;
				/* A target element other than the ship itself counts as occluded. */
				if (!ReferenceEquals(target.ShootingElement, ship))
				{
					__result = true;
					return false;
				}
				__result = !ShipInSight(FleetShips.OwnerOf(___turret), Muzzle(___activeBarrel), HullCentre(ship), ship);
				return false;
			}
			catch (Exception e)
			{
				Log.Failure("An auto-turret checking its line of fire", e);
				return true;
			}
		}
		private static bool ShipInSight(PlayerControlledShip own, Vector3 from, Vector3 to, PlayerControlledShip target)
		{
			Vector3 delta = to - from;
			float distance = delta.magnitude;
			// Points under 1 m apart count as in sight.
			if (distance < 1f) return true;
			/* The nearest hit counts, leaving out the shields of the turret's own side. */
			int count = Physics.RaycastNonAlloc(from, delta / distance, SightHits, distance + 2f, ShotMask, QueryTriggerInteraction.Ignore);
			Collider hit = null;
			float nearest = float.MaxValue;
			for (int i = 0; i < count; i++)
			{
				Collider collider = SightHits[i].collider;
				if (collider == null || SightHits[i].distance >= nearest) continue;
				// Shields of the turret's own ship and of ships that are not its enemies are
				// passed over; an enemy shield can still be the nearest hit.
				if (own != null && IsTeamShield(own, collider)) continue;
				nearest = SightHits[i].distance;
				hit = collider;
			}
			// Clear when nothing was hit or when the nearest hit belongs to the target itself,
			// including its own shield; a hit on anything else, with another owner or none, blocks
			// the shot.
			return hit == null || FleetShips.OwnerOf(hit) == target;
		}
		private static bool IsTeamShield(PlayerControlledShip own, Collider collider)
		{
			PlayerControlledShip owner = ShieldShip(collider);
			// A shield counts as friendly when its ship is not an enemy of ours, which includes
			// our own ship.
			return owner != null && !PvpCombat.Enemies(own, owner);
		}
		/// <summary>The ship a shield collider belongs to, remembered per collider; null for a collider that is no shield.</summary>
		private static PlayerControlledShip ShieldShip(Collider collider)
		{
			int key = collider.GetInstanceID();
			PlayerControlledShip owner;
			if (ShieldShips.TryGetValue(key, out owner)) return owner;
			bool shield = collider.GetComponentInParent<ShieldDamagable>() != null;
			owner = shield ? FleetShips.OwnerOf(collider) : null;
			// A shield whose ship is not found is not cached, so its lookup is repeated on later
			// calls.
			if (shield && owner == null) return null;
			if (ShieldShips.Count >= MaxCached) ShieldShips.Clear();
			// Non-shield colliders are stored as null, so later calls return from TryGetValue
			// without another GetComponentInParent.
			ShieldShips[key] = owner;
			return owner;
		}
		/// <summary>
		/// For the selftest: a description of where a ship's hull is centred and
		/// how far out her shield segments sit.
		/// </summary>
		public static string DescribeShip(PlayerControlledShip ship)
		{
			if (ship == null) return "no ship";
			float reach = 0f;
			int segments = 0;
			// Counts inactive shield segments as well, and keeps the largest localPosition length
			// among them.
			foreach (ShieldDamagable segment in ship.GetComponentsInChildren<ShieldDamagable>(true))
			{
				segments++;
				reach = Mathf.Max(reach, segment.transform.localPosition.magnitude);
			}
			return "hull centre " + HullCentreLocal(ship).ToString("F1") + ", " + segments + " shield segments, furthest " + reach.ToString("0.0") + " m off the ship";
		}
		private static Vector3 HullCentre(PlayerControlledShip ship)
		{
			// Turns the cached local centre into world space using the ship's current transform.
			return ship.transform.TransformPoint(HullCentreLocal(ship));
		}
		/// <summary>The ship's hull centre in its own space: the centre of the bounds of the ship's own solid colliders on the shield layer, worked out once per ship. A ship with none has its origin.</summary>
		private static Vector3 HullCentreLocal(PlayerControlledShip ship)
		{
			// Cached per ship until Frame clears HullCentres outside a fight.
			int key = ship.GetInstanceID();
			Vector3 centre;
			if (HullCentres.TryGetValue(key, out centre)) return centre;
			Transform space = ship.transform;
			Bounds bounds = default(Bounds);
			bool found = false;
			// Only active colliders are taken.
			foreach (Collider collider in ship.GetComponentsInChildren<Collider>(false))
			{
				if (collider == null || collider.isTrigger || collider.gameObject.layer != ShieldLayer) continue;
				// The collider's nearest damage receiver must be the ship itself; casting to
				// object compares plain references.
				if ((object)collider.GetComponentInParent<IDamageReceiver>() != (object)ship) continue;
				Bounds b = collider.bounds;
				// A world bounds box is axis-aligned in world space, so all 8 corners are moved
				// into ship space before they are merged. Bit 0 picks the x sign, bit 1 the y sign
				// and bit 2 the z sign: corner 5 (101 in binary) is +x, -y, +z.
				for (int corner = 0; corner < 8; corner++)
				{
					Vector3 point = b.center + Vector3.Scale(b.extents, new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
					Vector3 local = space.InverseTransformPoint(point);
					// The first corner seeds the bounds, so the origin that default(Bounds) would
					// contain is left out.
					if (!found) { bounds = new Bounds(local, Vector3.zero); found = true; }
					else bounds.Encapsulate(local);
				}
			}
			centre = found ? bounds.center : Vector3.zero;
			HullCentres[key] = centre;
			// Logged once per ship for each time the centre is worked out.
			Log.Info("PvP: " + FleetShips.Describe(ship) + "'s hull centre is " + centre.ToString("F1") + " in its own space (auto-turrets aim there).");
			return centre;
		}
		/// <summary>
		/// The hull centre carried along the ship's velocity and yaw to where it will
		/// be when a shot at the given speed reaches it, refined over a few iterations.
		/// </summary>
		private static Vector3 LeadPoint(PlayerControlledShip ship, Vector3 muzzle, float speed)
		{
			Transform transform = ship.transform;
			// The local centre is rotated into world orientation, so it can be turned again by the
			// ship's yaw below.
			Vector3 offset = transform.rotation * HullCentreLocal(ship);
			Vector3 velocity = ship.Velocity;
			float yaw = ship.AngularVelocity.y;
			// A speed of at least 1 keeps the flight time finite.
			speed = Mathf.Max(speed, 1f);
			Vector3 point = transform.position + offset;
			// Each pass takes the distance to the previous guess: for a target 500 m away and a
			// shot at 1000, t is 0.5, so a ship moving at (10,0,0) is led 5 m along x, and its
			// offset turned by yaw*0.5 about its up axis.
			for (int i = 0; i < 3; i++)
			{
				// Flight time is capped at 3 s, whatever the distance or speed.
				float t = Mathf.Min(Vector3.Distance(muzzle, point) / speed, 3f);
				// Quaternion.AngleAxis takes degrees, so yaw times t is applied as degrees.
				point = transform.position + velocity * t + Quaternion.AngleAxis(yaw * t, transform.up) * offset;
			}
			return point;
		}
		/// <summary>Where a barrel fires from: its projectile spawn point, or else the barrel itself.</summary>
		private static Vector3 Muzzle(WeaponBarrelProjectile barrel)
		{
			// A null barrel gives the world origin.
			if (barrel == null) return Vector3.zero;
			return barrel.ProjectileSpawnTransform != null ? barrel.ProjectileSpawnTransform.position : barrel.transform.position;
		}
		/// <summary>Adds damage owed to a player, with where it was fired from.</summary>
		private static void AddDamage(int actor, float amount, Vector3 from)
		{
			float pending;
			// A player with nothing owed yet starts from 0.
			PendingDamage.TryGetValue(actor, out pending);
			PendingDamage[actor] = pending + amount;
			// Only the latest origin is kept, so a batch from several guns reports the last one.
			PendingFrom[actor] = from;
		}
		public static void Listen()
		{
			Net.On(Msg.TurretHit, (sender, data) =>
			{
				// Hits are taken only while a fight is active and only from the host.
				if (!PvpCombat.Active || !Net.FromHost(sender)) return;
				LocalPlayer local = LocalPlayer.Instance;
				// A dead player, or one on board a ship, takes no damage from a message.
				if (local == null || PlayerLife.IsDead(local) || (local.InteractionState.ActiveModes & InteractionModes.OnBoardShip) != 0) return;
				// Read as a float with a default of 0; a missing or non-positive power is ignored.
				float power = Mathf.Clamp(Net.Get<float>(data, 0, 0f), 0f, 1f);
				if (power <= 0f) return;
				// With no origin sent, the player's own position is used, which gives a zero
				// direction and so his facing.
				Vector3 from = Net.Get<Vector3>(data, 1, local.transform.position);
				Vector3 away = local.transform.position - from;
				/* The hit faces from the player toward where the shot came from; with no direction, along the player's facing. */
				Quaternion direction = Quaternion.LookRotation(away.sqrMagnitude > 0.001f ? -away.normalized : local.transform.forward);
				// The hit is placed one unit up along the player's up axis from his position.
				local.ApplyHitDamage(power, null, local.ImpactDamageType, local.transform.position + local.transform.up, direction, true);
				PvpPunch.Shake(0.35f);
				// The warning shows at most every 15 s of unscaled time; _lastWarning starts at
				// -100, so the first hit shows it.
				if (Time.unscaledTime - _lastWarning > 15f)
				{
					_lastWarning = Time.unscaledTime;
					Notice.Show("The enemy ship's turrets are shooting at you! Get inside or out of their sight.");
				}
			});
		}
		/// <summary>The game's own auto-turret and point-defence members the patches above call.</summary>
		private static readonly Action<AutoShootingTurretController, WeaponTarget> SetActiveTargetCall = PvpCombat.Bind<Action<AutoShootingTurretController, WeaponTarget>>(GameMember.Method(typeof(AutoShootingTurretController), "SetActiveTarget"));
		private static readonly Action<AutoShootingTurretController> CheckMagazineCall = PvpCombat.Bind<Action<AutoShootingTurretController>>(GameMember.Method(typeof(AutoShootingTurretController), "CheckMagazine"));
		private static readonly Func<AutoShootingTurretController, OrbitObject, bool> IsAThreatCall = PvpCombat.Bind<Func<AutoShootingTurretController, OrbitObject, bool>>(GameMember.Method(typeof(AutoShootingTurretController), "IsAThreat"));
		private static readonly Action<AutoShootingTurretController> UpdateActiveElementsCall = PvpCombat.Bind<Action<AutoShootingTurretController>>(GameMember.Method(typeof(AutoShootingTurretController), "UpdateActiveElements"));
		/// <summary>
		/// Reads a point defence's _targetProjectile, its current target, in PointDefenseStillOn.
		/// </summary>
		private static readonly AccessTools.FieldRef<KineticPointDefenseModule, IDamageReceiver> PointDefenseTarget = PvpCombat.FieldRef<KineticPointDefenseModule, IDamageReceiver>(GameMember.Field(typeof(KineticPointDefenseModule), "_targetProjectile"));
		/// <summary>The layer of the colliders a ship's hull centre is measured from.</summary>
		private const int ShieldLayer = 12;
		/// <summary>
		/// Hull centres in ship space, keyed by ship instance ID.
		/// </summary>
		private static readonly Dictionary<int, Vector3> HullCentres = new Dictionary<int, Vector3>();
		/// <summary>The ship each shield collider belongs to (null: none).</summary>
		private static readonly Dictionary<int, PlayerControlledShip> ShieldShips = new Dictionary<int, PlayerControlledShip>();
		/// <summary>
		/// One shared hit buffer for ShipInSight; hits beyond 16 are dropped.
		/// </summary>
		private static readonly RaycastHit[] SightHits = new RaycastHit[16];
		/// <summary>
		/// Line-of-fire results keyed by the packed pivot and player IDs of InSightCached.
		/// </summary>
		private static readonly Dictionary<long, Sight> Sights = new Dictionary<long, Sight>();
		/// <summary>The point defence that last took each player.</summary>
		private static readonly Dictionary<int, KineticPointDefenseModule> PointDefenseOn = new Dictionary<int, KineticPointDefenseModule>();
		/// <summary>The auto-turrets that are on a player, and how.</summary>
		private static readonly Dictionary<int, PlayerAim> OnPlayer = new Dictionary<int, PlayerAim>();
		/// <summary>When each turret last rolled for a hit.</summary>
		private static readonly Dictionary<int, float> LastRoll = new Dictionary<int, float>();
		/// <summary>The damage owed to each player and not yet sent.</summary>
		private static readonly Dictionary<int, float> PendingDamage = new Dictionary<int, float>();
		/// <summary>Where each player's owed damage was last fired from.</summary>
		private static readonly Dictionary<int, Vector3> PendingFrom = new Dictionary<int, Vector3>();
		/// <summary>
		/// Unscaled time of the last on-screen warning.
		/// </summary>
		private static float _lastWarning = -100f;
		/// <summary>The enemy players in space, per hull.</summary>
		private static readonly Dictionary<int, EnemyScan> Scans = new Dictionary<int, EnemyScan>();
		/// <summary>
		/// An empty scan returned for a null ship; it is never filled.
		/// </summary>
		private static readonly EnemyScan NoEnemies = new EnemyScan();
		/// <summary>
		/// One hull's scan: when it was built and the parallel player and health lists.
		/// </summary>
		private sealed class EnemyScan
		{
			/// <summary>
			/// Starts at negative infinity, so the first request for a hull always builds the scan.
			/// </summary>
			public float At = float.NegativeInfinity;
			public readonly List<Player> Players = new List<Player>();
			public readonly List<CustomCharacterHealth> Healths = new List<CustomCharacterHealth>();
		}
		/// <summary>
		/// What a turret was aiming at when it last fired at a player: the player's actor, the
		/// muzzle, the distance and the time it was on him.
		/// </summary>
		private struct PlayerAim
		{
			public int Actor;
			public Vector3 Muzzle;
			public float Distance;
			public float LastOnTarget;
		}
		/// <summary>
		/// A stored line-of-fire result and the time it was worked out.
		/// </summary>
		private struct Sight
		{
			public bool Clear;
			public float At;
		}
	}
}
