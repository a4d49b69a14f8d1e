/*
 * Makes ship turrets target and damage enemy players floating in space while PvP is active, and
 * gives auto turrets their own aiming, sight and lead logic against an enemy ship. Game patches on
 * point defence target choice and projectile impact, and on the auto turret's target search,
 * per-step update and occlusion check, all rely on the same helpers. EnemiesInSpace picks the
 * candidates, InSight and ShipInSight test lines of fire, and HullCentreLocal supplies a cached
 * aim point for each ship. Hits are never applied where they are counted: on the host, AddDamage
 * adds them to PendingDamage, Frame sends one batched message per actor, and the handler
 * registered by Listen applies it to the local player. OnPlayer links the aim step to the barrel's
 * shoot postfix, which counts a shot only if the aim was refreshed within OnTargetSeconds.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Gameplay.CompositeWeapons;
using Photon.Pun;
using UnityEngine;

namespace VoidCrewFleet
{
    /// <summary>
    /// PvP: the ships' turrets (their point defence and their auto turrets) shoot enemy players.
    /// </summary>
    internal static class PvpTurrets
    {
        /// <summary>
        /// Label given to every GamePatch in this class, so all of the patches belong to one
        /// feature.
        /// </summary>
        public const string Feature = "PvP turrets shoot enemy players";

        private const float PlayerRange = 250f;        // within this, a player is a threat to a turret
        private const float PointDefenseHit = 0.25f;   // a point defence round clipping a player
        private const float AutoTurretDamagePerSecond = 0.25f; // a player under an auto turret
        private const float HitChanceClose = 0.7f;     // chance an auto round hits at this range
        private const float HitChanceCloseRange = 25f;
        private const float HitChanceFar = 0.2f;       // chance an auto round hits at range
        private const float MinFireRate = 1f;          // damage per shot is divided by the fire rate, clamped to these
        private const float MaxFireRate = 30f;
        /// <summary>
        /// A shot counts only if the aim step saw the player this recently; LastOnTarget is
        /// refreshed in each fixed step while the barrel stays within OnTargetDelta.
        /// </summary>
        private const float OnTargetSeconds = 0.1f;    // still counts as on a player with the barrel raised
        /// <summary>
        /// Compared with the magnitude of GetPerspectiveDeltaToTarget: under this the trigger is
        /// held and the aim recorded, and over 5 the trigger is released.
        /// </summary>
        private const float OnTargetDelta = 2.5f;
        private const float SendSeconds = 0.25f;       // how often pending hits are sent
        private const int SightMask = 134222848;       // layers 10, 12 and 27
        private const int ShotMask = 5120;             // layers 10 and 12

        /// <summary>
        /// Reflection handles for private controller methods. Each call goes through ?. so a handle
        /// that is not found makes that call do nothing, and a missing IsAThreat counts as no
        /// threat.
        /// </summary>
        private static readonly MethodInfo SetActiveTargetMethod = GameMember.Method(typeof(AutoShootingTurretController), "SetActiveTarget");
        private static readonly MethodInfo CheckMagazineMethod = GameMember.Method(typeof(AutoShootingTurretController), "CheckMagazine");
        private static readonly MethodInfo IsAThreatMethod = GameMember.Method(typeof(AutoShootingTurretController), "IsAThreat");
        private static readonly MethodInfo UpdateActiveElementsMethod = GameMember.Method(typeof(AutoShootingTurretController), "UpdateActiveElements");
        /// <summary>
        /// One buffer reused by every ShipInSight raycast; when there are more than 16 hits, the
        /// extra ones are not reported.
        /// </summary>
        private static readonly RaycastHit[] SightHits = new RaycastHit[16];
        /// <summary>
        /// Ship instance ID to local-space hull centre. Entries are only ever added, so each ship
        /// is measured once.
        /// </summary>
        private static readonly Dictionary<int, Vector3> HullCentres = new Dictionary<int, Vector3>();
        /// <summary>
        /// Turret instance ID to that turret's latest aim at a player. The entry is removed at the
        /// start of each step, written again while on target, and cleared by Frame once PvP is off.
        /// </summary>
        private static readonly Dictionary<int, PlayerAim> OnPlayer = new Dictionary<int, PlayerAim>();
        /// <summary>
        /// Actor number to damage summed since the last send; only the host adds to it.
        /// </summary>
        private static readonly Dictionary<int, float> PendingDamage = new Dictionary<int, float>();
        /// <summary>
        /// Actor number to the position of the last source that hit them; each hit overwrites it,
        /// so a batch carries the most recent shooter.
        /// </summary>
        private static readonly Dictionary<int, Vector3> PendingFrom = new Dictionary<int, Vector3>();
        private static float _nextSend;
        /// <summary>
        /// Starts far in the past so the first hit shows the warning at once.
        /// </summary>
        private static float _lastWarning = -100f;

        /// <summary>Enemy players that are in space.</summary>
        private static IEnumerable<CG.Game.Player.Player> EnemiesInSpace(CG.Space.PlayerControlledShip ship)
        {
            // An iterator: none of these checks run until a caller enumerates it, and they run
            // again on each enumeration.
            CG.Game.ClientGame game = CG.Game.ClientGame.Current;
            if (ship == null || game == null) yield break;
            if (game.Players == null) yield break;
            foreach (CG.Game.Player.Player player in game.Players)
            {
                if (player == null || player.IsDead || !player.IsInSpace) continue;
                int actor = ActorOf(player);
                // A negative actor means the player has no network owner and cannot be matched to
                // a team.
                if (actor < 0 || !PvpBoarding.IsEnemyOf(actor, ship)) continue;
                // A player inside a ship's interior is not shot at.
                if (FleetShips.InteriorAt(player.transform.position) != null) continue;
                yield return player;
            }
        }

        private static int ActorOf(CG.Game.Player.Player player)
        {
            // Returns -1 when any link to the owner is missing; every caller treats a negative
            // actor as not a target.
            return player != null && player.photonView != null && player.photonView.Owner != null
                ? player.photonView.Owner.ActorNumber
                : -1;
        }

        private static CustomCharacterHealth HealthOf(CG.Game.Player.Player player)
        {
            // May be null; every caller skips the player in that case.
            return player != null ? player.GetComponentInChildren<CustomCharacterHealth>() : null;
        }

        /// <summary>True when nothing solid is between this pivot and this spot in space.</summary>
        private static bool InSight(Vector3 from, Vector3 to, CG.Game.Player.Player player)
        {
            Vector3 delta = to - from;
            float distance = delta.magnitude;
            // Under 2 m the line is too short to test and counts as clear.
            if (distance < 2f) return true;
            // The cast starts 1.5 m along the line, so colliders right next to the pivot are not
            // seen. At 100 m it starts at from + direction × 1.5.
            if (!Physics.Linecast(from + delta / distance * 1.5f, to, out RaycastHit hit,
                    SightMask, QueryTriggerInteraction.Ignore))
                return true;
            // A hit on the target player's own collider still counts as a clear line.
            return hit.collider != null
                && hit.collider.GetComponentInParent<CG.Game.Player.Player>() == player;
        }

        /// <summary>When a point defence asks what to shoot at, it may now be an enemy player.</summary>
        [GamePatch(Feature, "CG.Ship.Modules.Weapons.ProjectileUtils", "GetValidPointDefenseTargets", PatchKind.Postfix)]
        private static void PointDefenseTargetsPostfix(WeaponPivot pivot,
            float trackingRange, List<CG.Space.IDamageReceiver> excludeList, ref CG.Space.IDamageReceiver __result)
        {
            // Players are considered only when the game found no target of its own, so regular
            // targets always come first.
            if (__result != null || pivot == null || !PvpCombat.Active) return;
            try
            {
                CG.Space.PlayerControlledShip own = FleetShips.OwnerOf(pivot);
                Vector3 origin = pivot.transform.position;
                // Capped at PlayerRange: a tracking range of 400 gives 250, and 100 stays 100.
                float range = Mathf.Min(trackingRange, PlayerRange);
                CustomCharacterHealth best = null;
                float nearest = float.MaxValue;
                foreach (CG.Game.Player.Player player in EnemiesInSpace(own))
                {
                    CustomCharacterHealth health = HealthOf(player);
                    if (health == null) continue;
                    if (excludeList != null && excludeList.Contains(health)) continue;
                    Vector3 to = health.CentralPosition;
                    float distance = Vector3.Distance(to, origin);
                    // Keeps the nearest player. The distance test comes first, so the arc and
                    // sight checks run only on players closer than the best so far.
                    if (distance > range || distance >= nearest
                        || !pivot.IsOrbitObjectInFiringArc(to) || !InSight(origin, to, player)) continue;
                    best = health;
                    nearest = distance;
                }
                if (best != null) __result = best;
            }
            catch (Exception ex) { Log.Failure("A point defense looking for enemy players", ex); }
        }

        /// <summary>A point defence round reaching a player.</summary>
        [GamePatch(Feature, "CG.Ship.Modules.Weapons.ProjectileUtils", "DestroyProjectile", PatchKind.Prefix)]
        private static bool DestroyProjectilePrefix(CG.Space.IDamageReceiver target, CG.Space.OrbitObject source)
        {
            CustomCharacterHealth health = target as CustomCharacterHealth;
            // Targets that are not character health go through the game's own handling.
            if (health == null) return true;
            try
            {
                // Every client skips the game's handling for a player target, but only the host
                // records damage, and only when the round has a source whose owner is an enemy of
                // that player.
                if (PvpCombat.Active && PhotonNetwork.IsMasterClient && source != null)
                {
                    CG.Game.Player.Player player = health.GetComponentInParent<CG.Game.Player.Player>();
                    int actor = ActorOf(player);
                    if (player != null && !player.IsDead && actor >= 0
                        && PvpBoarding.IsEnemyOf(actor, FleetShips.OwnerOf(source)))
                        AddDamage(actor, PointDefenseHit, source.transform.position);
                }
            }
            catch (Exception ex) { Log.Failure("A point defense hitting a player", ex); }
            // Returning false stops the original DestroyProjectile from running for player
            // targets.
            return false;
        }

        /// <summary>When an auto turret has nothing in range, it may find a player.</summary>
        [GamePatch(Feature, "AutoShootingTurretController", "TryFindAnyPotentialTargets", PatchKind.Postfix)]
        private static void AutoTurretTargetsPostfix(List<WeaponTarget> ___potentialTargets,
            CompositeWeaponModule ___turret, WeaponPivot ___activePivot, WeaponBarrelProjectile ___activeBarrel,
            WeaponTarget ___activeTarget, ref int ___currentTargetPriority)
        {
            if (!PvpCombat.Active || ___potentialTargets == null) return;
            // Players are added only when the game's own search came back empty, so any regular
            // target crowds them out.
            if (___potentialTargets.Count > 0)
            {
                if (___activeTarget.TargetedUnit is CG.Game.Player.Player)
                    ___currentTargetPriority = -1;
                return;
            }
            if (___turret == null || ___activePivot == null || ___activeBarrel == null) return;
            try
            {
                CG.Space.PlayerControlledShip own = FleetShips.OwnerOf(___turret);
                Vector3 muzzle = Muzzle(___activeBarrel);
                // A turret with no Range value uses PlayerRange; either way the result never
                // exceeds 250.
                float range = Mathf.Min(___turret.Range != null ? ___turret.Range.Value : PlayerRange, PlayerRange);
                foreach (CG.Game.Player.Player player in EnemiesInSpace(own))
                {
                    CustomCharacterHealth health = HealthOf(player);
                    if (health == null) continue;
                    Vector3 to = health.CentralPosition;
                    if (Vector3.Distance(to, muzzle) > range) continue;
                    if (!___activePivot.IsOrbitObjectInFiringArc(to) || !InSight(muzzle, to, player)) continue;
                    // The health component is stored as the shooting element. The occlusion patch
                    // and the aim step read it back from there.
                    ___potentialTargets.Add(new WeaponTarget { TargetedUnit = player, ShootingElement = health });
                }
            }
            catch (Exception ex) { Log.Failure("An auto-turret looking for enemy players", ex); }
        }

        /// <summary>
        /// An auto turret's step: it tracks and fires at a player target, and at a ship target during PvP.
        /// </summary>
        [GamePatch(Feature, "AutoShootingTurretController", "FixedUpdate", PatchKind.Prefix)]
        private static bool AutoTurretStepPrefix(AutoShootingTurretController __instance,
            CompositeWeaponModule ___turret, WeaponTarget ___activeTarget, WeaponTarget ___noTarget,
            ref WeaponPivot ___activePivot, ref WeaponBarrelProjectile ___activeBarrel,
            BulletMagazine ___magazine, float ___trackingSpeed, CG.Ship.TargetLocking.TargetLockComponent ___targetLockComponent,
            ref bool ___reloading)
        {
            // The entry is dropped before any check, so a turret that loses its player, or gets
            // diverted to a ship, stops counting shots on the next step.
            if (OnPlayer.Count > 0 && ___turret != null) OnPlayer.Remove(___turret.GetInstanceID());

            // A ship target is handled by ShipStep while PvP is on.
            CG.Space.PlayerControlledShip targetShip = ___activeTarget.TargetedUnit as CG.Space.PlayerControlledShip;
            // During PvP every ship target goes to ShipStep, whether or not a player is involved.
            if (targetShip != null && PvpCombat.Active) return ShipStep(__instance, ___turret,
                targetShip, ___noTarget, ref ___activePivot,
                ref ___activeBarrel, ___trackingSpeed, ___targetLockComponent, ref ___reloading);

            CG.Game.Player.Player player = ___activeTarget.TargetedUnit as CG.Game.Player.Player;
            // Targets that are neither a ship nor a player keep the game's own step.
            if (player == null) return true;
            try
            {
                // Only the client that controls the turret steers it. An unpowered turret, or PvP
                // being off, falls back to the original step.
                if (___turret == null || ___turret.photonView == null || !___turret.photonView.AmController
                    || !___turret.IsPowered || !PvpCombat.Active) return true;
                // Lets the controller refresh its magazine state before the fire decision below.
                CheckMagazineMethod?.Invoke(__instance, null);
                CustomCharacterHealth health = ___activeTarget.ShootingElement as CustomCharacterHealth;
                CG.Space.PlayerControlledShip own = FleetShips.OwnerOf(___turret);
                int actor = ActorOf(player);
                Vector3 muzzle = Muzzle(___activeBarrel);
                Vector3 to = health != null ? health.CentralPosition : player.transform.position;
                // Players are picked up within PlayerRange (250 m) but dropped only beyond 300 m.
                // A player found at 240 m who drifts to 280 m stays targeted.
                bool valid = health != null && ___activePivot != null && ___activeBarrel != null
                    && !player.IsDead && player.IsInSpace && actor >= 0
                    && PvpBoarding.IsEnemyOf(actor, own)
                    && FleetShips.InteriorAt(player.transform.position) == null
                    // Give up if it has stepped under cover or got too far away.
                    && Vector3.Distance(to, muzzle) <= 300f
                    && ___activePivot.IsOrbitObjectInFiringArc(to) && InSight(muzzle, to, player);
                if (!valid)
                {
                    // Uses the controller's own setter to clear the target, and releases the
                    // trigger so it does not keep firing at empty space.
                    SetActiveTargetMethod?.Invoke(__instance, new object[] { ___noTarget });
                    ___turret.SendInput(WeaponActionType.Trigger, false);
                    return false;
                }
                Vector2 delta = ___activePivot.GetPerspectiveDeltaToTarget(to);
                // Turn per step is capped by tracking speed × fixed delta. With speed 60 and a
                // step of 0.02 s it moves at most 1.2; a delta of 0.5 is covered exactly.
                float step = Time.fixedDeltaTime * ___trackingSpeed;
                ___turret.SendInput(WeaponActionType.MoveRotate, delta.normalized * Mathf.Min(step, delta.magnitude));
                // Treated as able to fire when there is no magazine, or when the magazine is not
                // reloading and has at least one shot.
                bool fires = ___magazine == null || (!___magazine.IsReloading && ___magazine.AvailableShotsLeft >= 1);
                // Between 2.5 and 5 the trigger keeps its previous state, but the aim is not
                // refreshed, so shots in that band stop counting after OnTargetSeconds.
                if (delta.magnitude < OnTargetDelta && fires)
                {
                    OnPlayer[___turret.GetInstanceID()] = new PlayerAim
                    {
                        Actor = actor,
                        Muzzle = muzzle,
                        Distance = Vector3.Distance(to, muzzle),
                        LastOnTarget = Time.time
                    };
                    ___turret.SendInput(WeaponActionType.Trigger, true);
                }
                else if (delta.magnitude > 5f || !fires)
                {
                    ___turret.SendInput(WeaponActionType.Trigger, false);
                }
                return false;
            }
            catch (Exception ex)
            {
                Log.Failure("An auto-turret shooting at a player", ex);
                // After a failure the game's own step runs instead.
                return true;
            }
        }

        /// <summary>
        /// When an auto turret's barrel fires while it is on a player, the host may count a hit.
        /// The damage of one shot is spread over the turret's fire rate.
        /// </summary>
        [GamePatch(Feature, "Gameplay.CompositeWeapons.WeaponBarrelBase", "Shoot", PatchKind.Postfix)]
        private static void BarrelShootPostfix(WeaponBarrelBase __instance, int __result)
        {
            // A result of zero or less means no round left the barrel, so nothing is counted.
            if (OnPlayer.Count == 0 || __result <= 0) return;
            try
            {
                CompositeWeaponModule turret = __instance.WeaponBase;
                if (turret == null || !OnPlayer.TryGetValue(turret.GetInstanceID(), out PlayerAim aim)) return;
                // Aims older than OnTargetSeconds are ignored, and only the host turns shots into
                // damage.
                if (Time.time - aim.LastOnTarget > OnTargetSeconds || !PvpCombat.Active || !PhotonNetwork.IsMasterClient) return;
                // Hit chance falls linearly from 0.7 at 25 m to 0.2 at 250 m and is clamped
                // outside that range. At 137.5 m it is 0.45.
                float hit = Mathf.Lerp(HitChanceClose, HitChanceFar,
                    Mathf.InverseLerp(HitChanceCloseRange, PlayerRange, aim.Distance));
                // Random.value lies in [0, 1], so with a chance of 0.45 about 45% of shots count.
                if (UnityEngine.Random.value >= hit) return;
                // A missing fire rate counts as MinFireRate.
                float fireRate = turret.FireRate != null ? turret.FireRate.Value : MinFireRate;
                if (!(fireRate >= MinFireRate)) fireRate = MinFireRate;   // also rejects NaN
                if (fireRate > MaxFireRate) fireRate = MaxFireRate;
                // Per-shot damage is the per-second rate divided by fire rate. At 10 rounds/s each
                // counted shot adds 0.025; a rate of 0.5 is raised to 1 (0.25 per shot), and 60 is
                // cut to 30 (about 0.0083).
                AddDamage(aim.Actor, AutoTurretDamagePerSecond / fireRate, aim.Muzzle);
            }
            catch (Exception ex) { Log.Failure("An auto-turret's shot at a player", ex); }
        }

        /// <summary>
        /// What an auto turret does when it is shooting at the other ship.
        /// </summary>
        private static bool ShipStep(AutoShootingTurretController controller, CompositeWeaponModule turret,
            CG.Space.PlayerControlledShip ship, WeaponTarget noTarget, ref WeaponPivot pivot,
            ref WeaponBarrelProjectile barrel, float trackingSpeed, CG.Ship.TargetLocking.TargetLockComponent locks,
            ref bool reloading)
        {
            try
            {
                // Non-controllers and unpowered turrets keep the game's step.
                if (turret == null || turret.photonView == null || !turret.photonView.AmController
                    || !turret.IsPowered) return true;
                CheckMagazineMethod?.Invoke(controller, null);
                CG.Space.PlayerControlledShip own = FleetShips.OwnerOf(turret);
                // The ship is a valid target only if the controller's threat test passes or the
                // ship is locked. Without the IsAThreat handle, only a lock qualifies.
                bool threat = IsAThreatMethod != null && (bool)IsAThreatMethod.Invoke(controller, new object[] { ship });
                bool locked = locks != null && locks.IsTargetLocked(ship);
                bool valid = CG.CGExtensions.Valid(ship) && !ship.StartedDeath && own != null
                    && ship.Sector == own.Sector && !ship.IsInvulnerable && (threat || locked);
                if (valid && !ShipVisible(turret, own, ship, pivot, barrel))
                {
                    // Not visible from this pivot: try the other one before giving up on the ship.
                    turret.TogglePivot(true);
                    UpdateActiveElementsMethod?.Invoke(controller, null);
                    if (!ShipVisible(turret, own, ship, pivot, barrel))
                    {
                        // Neither pivot sees the ship, so the pivot is swapped back before the
                        // target is dropped.
                        turret.TogglePivot(true);
                        UpdateActiveElementsMethod?.Invoke(controller, null);
                        valid = false;
                    }
                }
                if (!valid || pivot == null || barrel == null)
                {
                    SetActiveTargetMethod?.Invoke(controller, new object[] { noTarget });
                    turret.SendInput(WeaponActionType.Trigger, false);
                    return false;
                }
                Vector3 muzzle = Muzzle(barrel);
                // Projectile speed defaults to 1000 when the turret has none.
                Vector3 aim = LeadPoint(ship, muzzle, turret.ProjectileSpeed != null ? turret.ProjectileSpeed.Value : 1000f);
                Vector2 delta = pivot.GetPerspectiveDeltaToTarget(aim);
                turret.SendInput(WeaponActionType.MoveRotate,
                    delta.normalized * Mathf.Min(Time.fixedDeltaTime * trackingSpeed, delta.magnitude));
                bool onTarget = pivot.IsOrbitObjectInFiringArc(aim);
                // Fires under a delta of 2, and releases over 4, off the arc, or while reloading.
                // Between 2 and 4 the trigger keeps its state.
                if (delta.magnitude < 2f && onTarget && !reloading) turret.SendInput(WeaponActionType.Trigger, true);
                else if (delta.magnitude > 4f || !onTarget || reloading) turret.SendInput(WeaponActionType.Trigger, false);
                return false;
            }
            catch (Exception ex)
            {
                Log.Failure("An auto-turret shooting at the enemy ship", ex);
                return true;
            }
        }

        /// <summary>True when this turret can see the ship's hull (a shield between them does not count).</summary>
        private static bool ShipVisible(CompositeWeaponModule turret, CG.Space.PlayerControlledShip own,
            CG.Space.PlayerControlledShip ship, WeaponPivot pivot, WeaponBarrelProjectile barrel)
        {
            if (pivot == null || barrel == null) return false;
            Vector3 muzzle = Muzzle(barrel);
            Vector3 centre = HullCentre(ship);
            // Range defaults to 1000. Visibility is judged at the hull centre, not at the lead
            // point.
            float range = turret.Range != null ? turret.Range.Value : 1000f;
            return Vector3.Distance(centre, muzzle) <= range && pivot.IsOrbitObjectInFiringArc(centre)
                && ShipInSight(own, muzzle, centre, ship);
        }

        /// <summary>The turret's line-of-fire check, for player targets and for ship targets during PvP.</summary>
        [GamePatch(Feature, "AutoShootingTurretController", "IsOccluded", PatchKind.Prefix)]
        private static bool IsOccludedPrefix(WeaponTarget target, CompositeWeaponModule ___turret,
            WeaponBarrelProjectile ___activeBarrel, ref bool __result)
        {
            // Outside PvP, or without an active barrel, the game's own check runs.
            if (!PvpCombat.Active || ___turret == null || ___activeBarrel == null) return true;
            try
            {
                CG.Game.Player.Player player = target.TargetedUnit as CG.Game.Player.Player;
                if (player != null)
                {
                    CustomCharacterHealth health = target.ShootingElement as CustomCharacterHealth;
                    // A player target without health counts as occluded, so the turret gives it
                    // up.
                    __result = health == null || !InSight(Muzzle(___activeBarrel), health.CentralPosition, player);
                    return false;
                }
                CG.Space.PlayerControlledShip ship = target.TargetedUnit as CG.Space.PlayerControlledShip;
                if (ship == null) return true;
                // A ship target whose shooting element is not the ship itself is reported
                // occluded, so only whole-ship targets pass during PvP.
                if (!ReferenceEquals(target.ShootingElement, ship))
                {
                    __result = true;
                    return false;
                }
                __result = !ShipInSight(FleetShips.OwnerOf(___turret), Muzzle(___activeBarrel), HullCentre(ship), ship);
                return false;
            }
            catch (Exception ex)
            {
                Log.Failure("An auto-turret checking its line of fire", ex);
                return true;
            }
        }

        /// <summary>
        /// Can a round from the muzzle reach the ship's hull?
        ///
        /// The nearest collider on the shot layers decides; the firing ship's own shields are passed
        /// through. The line is clear when nothing is hit or the nearest hit belongs to the target.
        /// </summary>
        private static bool ShipInSight(CG.Space.PlayerControlledShip own, Vector3 from, Vector3 to,
            CG.Space.PlayerControlledShip target)
        {
            Vector3 delta = to - from;
            float distance = delta.magnitude;
            if (distance < 1f) return true;
            // The ray runs 2 m past the hull centre, so a collider sitting right at the centre is
            // still hit.
            int count = Physics.RaycastNonAlloc(from, delta / distance, SightHits, distance + 2f,
                ShotMask, QueryTriggerInteraction.Ignore);
            Collider nearest = null;
            float nearestDistance = float.MaxValue;
            // Raycast results are not sorted by distance, so the loop finds the nearest accepted
            // hit itself.
            for (int i = 0; i < count; i++)
            {
                Collider threat = SightHits[i].collider;
                if (threat == null || SightHits[i].distance >= nearestDistance) continue;
                // Shields belonging to the firing ship are passed over, so a turret can shoot out
                // through its own shield.
                if (own != null && threat.GetComponentInParent<CG.Ship.Shield.ShieldDamagable>() != null
                    && FleetShips.OwnerOf(threat) == own) continue;
                nearestDistance = SightHits[i].distance;
                nearest = threat;
            }
            // A clear line, or a nearest hit owned by the target ship, counts as in sight.
            return nearest == null || FleetShips.OwnerOf(nearest) == target;
        }

        /// <summary>
        /// A human-readable account of the ship's hull centre and its shields, for the log.
        /// </summary>
        public static string DescribeShip(CG.Space.PlayerControlledShip ship)
        {
            if (ship == null) return "no ship";
            Vector3 centre = HullCentreLocal(ship);
            float furthest = 0f;
            int segments = 0;
            // Includes inactive shield objects. The distance is each shield transform's local
            // position from the ship's origin.
            foreach (CG.Ship.Shield.ShieldDamagable shield in
                     ship.GetComponentsInChildren<CG.Ship.Shield.ShieldDamagable>(true))
            {
                segments++;
                furthest = Mathf.Max(furthest, shield.transform.localPosition.magnitude);
            }
            return "hull centre " + centre.ToString("F1") + ", " + segments + " shield segments, furthest "
                   + furthest.ToString("0.0") + " m off the ship";
        }

        /// <summary>Where the hull is, in world space.</summary>
        private static Vector3 HullCentre(CG.Space.PlayerControlledShip ship)
        {
            return ship.transform.TransformPoint(HullCentreLocal(ship));
        }

        private static Vector3 HullCentreLocal(CG.Space.PlayerControlledShip ship)
        {
            // Cached by instance ID, so the collider scan and the log line happen once per ship.
            int key = ship.GetInstanceID();
            if (HullCentres.TryGetValue(key, out Vector3 cached)) return cached;
            Transform t = ship.transform;
            Bounds bounds = default;
            bool any = false;
            // Only active colliders are scanned.
            foreach (Collider collider in ship.GetComponentsInChildren<Collider>(false))
            {
                if (collider == null || collider.isTrigger) continue;
                if (collider.gameObject.layer != 12) continue;
                // Skips colliders whose nearest damage receiver is not the ship itself, such as
                // attached parts that take damage on their own.
                if (collider.GetComponentInParent<CG.Space.IDamageReceiver>() != ship) continue;
                // The corners of each of the ship's own colliders, in the ship's space.
                Bounds box = collider.bounds;
                // The three low bits of i pick the sign on each axis: i = 0 gives (−,−,−) and i =
                // 5 (binary 101) gives (+,−,+).
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = box.center + Vector3.Scale(box.extents, new Vector3(
                        (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    // World corners are moved into ship space, so the box grows along the ship's
                    // own axes.
                    Vector3 point = t.InverseTransformPoint(corner);
                    if (!any) { bounds = new Bounds(point, Vector3.zero); any = true; }
                    else bounds.Encapsulate(point);
                }
            }
            // Without such colliders the ship's own origin is used.
            cached = any ? bounds.center : Vector3.zero;
            HullCentres[key] = cached;
            Log.Info("PvP: " + FleetShips.Describe(ship) + "'s hull centre is " + cached.ToString("F1")
                     + " in its own space (auto-turrets aim there).");
            return cached;
        }

        /// <summary>Where to aim so a round that travels at this speed reaches the hull.</summary>
        private static Vector3 LeadPoint(CG.Space.PlayerControlledShip ship, Vector3 muzzle, float speed)
        {
            Transform t = ship.transform;
            // The hull offset is turned into world space by the ship's rotation, so it can be
            // rotated further below.
            Vector3 offset = t.rotation * HullCentreLocal(ship);
            Vector3 velocity = ship.Velocity;
            // Only spin about the vertical axis is taken into account.
            float spin = ship.AngularVelocity.y;
            // Speed is floored at 1 so the flight time stays finite.
            speed = Mathf.Max(speed, 1f);
            Vector3 point = t.position + offset;
            // Each pass recomputes flight time to the last predicted point, capped at 3 s. At 500
            // m and 1000 m/s the time is 0.5 s, so a ship moving at (10, 0, 0) is led by 5 m along
            // x.
            for (int pass = 0; pass < 3; pass++)
            {
                float time = Mathf.Min(Vector3.Distance(muzzle, point) / speed, 3f);
                point = t.position + velocity * time + Quaternion.AngleAxis(spin * time, t.up) * offset;
            }
            return point;
        }

        private static Vector3 Muzzle(WeaponBarrelProjectile barrel)
        {
            // A missing barrel puts the muzzle at the world origin.
            if (barrel == null) return Vector3.zero;
            return barrel.ProjectileSpawnTransform != null
                ? barrel.ProjectileSpawnTransform.position
                : barrel.transform.position;
        }

        private static void AddDamage(int actor, float amount, Vector3 from)
        {
            // A missing key leaves total at 0, so the first hit starts the sum.
            PendingDamage.TryGetValue(actor, out float total);
            PendingDamage[actor] = total + amount;
            PendingFrom[actor] = from;
        }

        /// <summary>
        /// Sent at a slow rate rather than as every shot. A full turret arrives as many rounds a
        /// second; each one is a message and a camera shake, so they are batched per player.
        /// </summary>
        public static void Frame()
        {
            // Aims left over from a finished PvP round are dropped.
            if (OnPlayer.Count > 0 && !PvpCombat.Active) OnPlayer.Clear();
            // Sends at most once per SendSeconds of unscaled time, and only when something is
            // pending.
            if (PendingDamage.Count == 0 || Time.unscaledTime < _nextSend) return;
            _nextSend = Time.unscaledTime + SendSeconds;
            // A client that is not the host, or a round that has ended, throws its pending damage
            // away instead of sending it.
            if (!PvpCombat.Active || !PhotonNetwork.IsMasterClient)
            {
                PendingDamage.Clear();
                return;
            }
            foreach (KeyValuePair<int, float> pending in PendingDamage)
            {
                // Totals under 0.005 are not sent, and the clear below discards them.
                if (pending.Value < 0.005f) continue;
                PendingFrom.TryGetValue(pending.Key, out Vector3 from);
                // Each batch is capped at 1, so 1.4 pending arrives as 1. A missing source
                // position stays at zero.
                Net.ToActor(pending.Key, Msg.TurretHit, new object[] { Mathf.Min(pending.Value, 1f), from });
            }
            PendingDamage.Clear();
            PendingFrom.Clear();
        }

        /// <summary>Applies the turret hits the host sends to the local player.</summary>
        public static void Listen()
        {
            Net.On(Msg.TurretHit, (sender, data) =>
            {
                // Only messages from the host are applied.
                if (!PvpCombat.Active || !Net.FromHost(sender)) return;
                CG.Game.Player.LocalPlayer local = CG.Game.Player.LocalPlayer.Instance;
                // A dead player takes no turret damage here.
                if (local == null || local.IsDead) return;
                // Clamped again on receipt, so a malformed value cannot exceed 1 or heal.
                float damage = Mathf.Clamp(Net.Get<float>(data, 0, 0f), 0f, 1f);
                if (damage <= 0f) return;
                // The hit comes from the direction of the turret that fired.
                Vector3 from = Net.Get<Vector3>(data, 1, local.transform.position);
                Vector3 along = local.transform.position - from;
                // Points back toward the turret that fired, or along the player's forward
                // direction when the offset is nearly zero.
                Quaternion direction = Quaternion.LookRotation(along.sqrMagnitude > 1e-3f ? -along.normalized : local.transform.forward);
                local.ApplyHitDamage(damage, null, local.ImpactDamageType, local.transform.position + local.transform.up, direction, true);
                PvpPunch.Shake(0.35f);
                // The warning appears at most once every 15 s of unscaled time, however many hits
                // arrive.
                if (Time.unscaledTime - _lastWarning > 15f)
                {
                    _lastWarning = Time.unscaledTime;
                    Notice.Show("The enemy ship's turrets are shooting at you! Get inside or out of their sight.");
                }
            });
        }

        /// <summary>
        /// One turret's latest lock on a player. Distance sets the hit chance, Muzzle becomes the
        /// hit's source, and LastOnTarget is checked against OnTargetSeconds.
        /// </summary>
        private struct PlayerAim
        {
            public int Actor;
            public Vector3 Muzzle;
            public float Distance;
            public float LastOnTarget;
        }
    }
}
