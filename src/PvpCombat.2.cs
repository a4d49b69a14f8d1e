using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using CG;
using CG.Game;
using CG.Game.Player;
using CG.Objects;
using CG.Ship.Hull;
using CG.Ship.Modules;
using CG.Ship.Shield;
using CG.Ship.TargetLocking;
using CG.Space;
using CG.Space.Projectiles;
using CG.Utils;
using Gameplay.CompositeWeapons;
using Gameplay.Damage;
using Gameplay.Utilities;
using Photon.Pun;
using UnityEngine;

namespace VoidCrewFleet
{
    /// <summary>
    /// Two fleets fighting one another: each team's ships, their parts and their crews answer to one
    /// faction, and hits, missiles and hostility between the two fleets are settled here.
    /// </summary>
    internal static class PvpCombat
    {
        /// <summary>
        /// Team numbers and faction numbers share values: team 1 fights as faction 5, and any other
        /// team fights as faction 1.
        /// </summary>
        public const string Feature = "PvP ship combat";
        public const int BlueFaction = 1;
        public const int RedFaction = 5;

        private static readonly MethodInfo ImpactDamageReceiverMethod =
            GameMember.Method(typeof(WeaponProjectile), "ImpactDamageReceiver");
        private static readonly FieldInfo DamageReceivedField = GameMember.Field(typeof(OrbitObject), "DamageReceived");
        private static readonly FieldInfo BarrelDamageTypeField =
            GameMember.Field(typeof(WeaponBarrelBase), "modifiedDamageType");

        // Flags for hulls that have already been thickened, so a hull created again is not stacked on.
        private static readonly ConditionalWeakTable<OrbitObject, object> Toughened = new ConditionalWeakTable<OrbitObject, object>();

        // The shot on an enemy shield being reported right now, read by SendToHostPrefix.
        private static ShieldDamagable _shieldShot;
        private static float _shieldShotDamage;
        private static CompositeWeaponModule _shieldShotWeapon;

        // A shot this patch already resolved, so it does not penetrate further.
        private static WeaponProjectile _stoppedShot;

        /// <summary>True while a fleet fight is on; otherwise every patch here does nothing.</summary>
        public static bool Active { get { return FleetSession.IsPvP && FleetShips.Active; } }

        /// <summary>The faction a team's ships fight under.</summary>
        public static int FactionOfTeam(int team) { return team == BlueFaction ? RedFaction : BlueFaction; }
        public static int FactionOfSlot(int slot) { return FactionOfTeam(FleetShips.TeamOfSlot(slot)); }
        /// <summary>The faction of the team a player belongs to.</summary>
        public static int FactionOfActor(int actor) { return FactionOfTeam(FleetShips.TeamOfActor(actor)); }

        /// <summary>Two ships of this fight on opposite teams (a ship holding no slot is no one's enemy).</summary>
        public static bool Enemies(PlayerControlledShip a, PlayerControlledShip b)
        {
            // A ship is never its own enemy. A null ship is never an enemy either, so callers can
            // pass the result of OrbitObject lookups unchecked.
            if (a == null || b == null || a == b) { return false; }
            int sa = FleetShips.Slot(a), sb = FleetShips.Slot(b);
            // Both ships must hold a slot. A ship outside the fleet (slot -1) is hostile to no one
            // here.
            return sa >= 0 && sb >= 0 && FleetShips.TeamOfSlot(sa) != FleetShips.TeamOfSlot(sb);
        }

        private static DamageType DefaultDamageType
        {
            get { return DataTable<DamageTypesTable>.Instance.defaultDamageType; }
        }

        /// <summary>
        /// Thickens a player ship's hull by the fleet plan's hull multiplier, once per hull.
        /// </summary>
        [GamePatch(Feature, "GameSession", "ApplyGlobalOrbitObjectSpawnProperties", PatchKind.Postfix)]
        private static void SpawnPropertiesPostfix(OrbitObject target)
        {
            try
            {
                // This runs outside an active fight too, for every player ship spawned in a PvP
                // session, so hulls are already thickened when the fight starts.
                if (!(target is PlayerControlledShip) || !FleetSession.IsPvP) { return; }
                FleetPlan plan = FleetSession.Current;
                float factor = plan != null ? plan.HullMultiplier : 1f;
                object unwanted;
                // A factor of 1 or less adds no modifier at all. The weak table holds no reference
                // that keeps a destroyed ship alive, and it stops the scalar from being multiplied
                // in again on a respawn of the same object.
                if (factor <= 1f || Toughened.TryGetValue(target, out unwanted)) { return; }
                Toughened.Add(target, true);
                target.MaxHitPoints.AddModifier(FloatModifier.ScalarModifier(factor));
                Log.Info("PvP: " + FleetShips.Describe((PlayerControlledShip)target) + "'s hull has " + factor +
                    " times the hit points (" + target.MaxHitPointsValue.ToString("0") + ").");
            }
            catch (Exception ex) { Log.Failure("Making a PvP ship's hull tougher", ex); }
        }

        /// <summary>
        /// Keeps every fleet ship and every crew member on its team's faction.
        ///
        /// Ships are walked in full every two seconds, and in between only where the ship's own faction is wrong.
        /// </summary>
        public static void KeepFactions()
        {
            if (!Active) { return; }
            // NextFullWalk starts at 0, so the first call is always a full walk. After that, full
            // walks come at most once every 2 unscaled seconds, so pausing the game or changing
            // time scale does not stop them.
            bool full = Time.unscaledTime >= NextFullWalk;
            if (full) { NextFullWalk = Time.unscaledTime + 2; }
            foreach (PlayerControlledShip ship in FleetShips.All)
            {
                int slot = FleetShips.Slot(ship);
                if (slot < 0) { continue; }
                int faction = FactionOfSlot(slot);
                // Between full walks, only a ship whose own faction has drifted is rewalked. A
                // part that drifts on a ship that is still right waits for the next full walk.
                if (full || ship.faction != faction) { ApplyToShip(ship, faction); }
            }
            if (!(ClientGame.Current == null) && ClientGame.Current.Players != null)
            {
                foreach (Player player in ClientGame.Current.Players)
                {
                    if (player == null) { continue; }
                    int faction = FactionOfActor(player.ActorId);
                    // A crew member's faction follows the player, not the ship it is aboard.
                    if (player.faction != faction) { player.faction = faction; }
                }
            }
        }

        private static float NextFullWalk;

        /// <summary>
        /// Points a ship and every part of it - its hull, each module, its guns - at one faction.
        ///
        /// Only parts that currently have one of the two fleets' factions are changed.
        /// </summary>
        private static void ApplyToShip(PlayerControlledShip ship, int faction)
        {
            // The hull and the modules are walked again on their own because they may not sit
            // under the ship's transform. Inactive children are included (true), so parts that are
            // switched off are kept on the team too.
            int changed = Apply(ship.GetComponentsInChildren<OrbitObject>(true), faction);
            ShipHull hull = ship.Hull;
            if (hull != null) { changed += Apply(hull.GetComponentsInChildren<OrbitObject>(true), faction); }
            List<CellModule> modules = ship.GetAllModules();
            if (modules != null)
            {
                foreach (CellModule module in modules)
                {
                    if (module != null) { changed += Apply(module.GetComponentsInChildren<OrbitObject>(true), faction); }
                }
            }
            if (changed > 0)
            {
                Log.Verbose("PvP: " + changed + " parts of " + FleetShips.Describe(ship) + " are now faction " + faction + ".");
            }
        }

        private static int Apply(OrbitObject[] objects, int faction)
        {
            int changed = 0;
            foreach (OrbitObject obj in objects)
            {
                if (obj == null || obj.faction == faction) { continue; }
                if (obj is Player) { continue; } // crew are handled by player, not by ship (see KeepFactions)
                // Only parts already on one of the two fleet factions are moved. Neutral or
                // other-faction objects attached to the ship keep their own faction.
                if (obj.faction == BlueFaction || obj.faction == RedFaction)
                {
                    obj.faction = faction;
                    changed += 1;
                }
            }
            return changed;
        }

        /// <summary>
        /// Gives a ship's gun the faction of its ship's team when the gun starts.
        /// </summary>
        [GamePatch(Feature, "Gameplay.CompositeWeapons.CompositeWeaponModule", "Start", PatchKind.Postfix)]
        private static void WeaponStartPostfix(CompositeWeaponModule __instance)
        {
            try
            {
                if (!Active) { return; }
                int slot = FleetShips.Slot(FleetShips.OwnerOf(__instance));
                if (slot >= 0) { __instance.faction = FactionOfSlot(slot); }
            }
            catch (Exception ex) { Log.Failure("Giving a ship gun its team", ex); }
        }

        /// <summary>
        /// Resolves a bullet from one fleet hitting the other fleet's ship.
        ///
        /// A hit on an enemy shield is reported through ImpactDamageReceiver with the full damage and the
        /// shot is stopped there. A hit on a module, a carryable object or a socket is passed to the ship itself.
        /// </summary>
        [GamePatch(Feature, "Gameplay.CompositeWeapons.WeaponProjectile", "TryHit", PatchKind.Prefix)]
        private static bool TryHitPrefix(WeaponProjectile __instance, RaycastHit hit, ref IHitReceiver hitReceiver, float localWeaponDamageModifier, ref bool __result)
        {
            // Cleared on every hit, so a shot stopped earlier cannot stop an unrelated projectile
            // whose CanPenetrate runs later.
            _stoppedShot = null;
            if (!Active) { return true; }
            try
            {
                var component = hitReceiver as Component;
                if (component == null || __instance.SourceWeapon == null) { return true; }
                PlayerControlledShip them = FleetShips.OwnerOf(component);
                if (them == null) { return true; }
                PlayerControlledShip mine = FleetShips.OwnerOf(__instance.SourceWeapon);
                if (!Enemies(mine, them)) { return true; }

                var shield = hitReceiver as ShieldDamagable;
                if (shield != null)
                {
                    // Returning false skips the game's own TryHit. __result stays false here, so
                    // an invalid shield counts as a miss rather than a hit.
                    __result = false; // a shield that cannot be hit at all is a miss
                    if (!shield.Valid() || ImpactDamageReceiverMethod == null) { return false; }
                    // The weapon's local modifier and the target-lock bonus multiply. For example,
                    // 1.2 × 1.5 gives 1.8 times the projectile's damage.
                    float factor = localWeaponDamageModifier * LockBonus(__instance.SourceWeapon, mine, them);
                    // These fields are read by SendToHostPrefix while the Invoke below is running.
                    // The finally block clears the shield and weapon even if the call throws, so
                    // later host messages go out unchanged. _shieldShotDamage is left set, but it
                    // is only read while _shieldShot is set.
                    _shieldShot = shield;
                    _shieldShotDamage = factor * __instance.Damage;
                    _shieldShotWeapon = __instance.SourceWeapon;
                    try { ImpactDamageReceiverMethod.Invoke(__instance, new object[] { shield, hit.point, hit.normal, factor }); }
                    finally { _shieldShot = null; _shieldShotWeapon = null; }
                    _stoppedShot = __instance;
                    // The shot counts as a hit, and _stoppedShot makes the following CanPenetrate
                    // report false, so the shield is damaged once and the bullet goes no further.
                    __result = true;
                    return false;
                }

                // A hit on a part of the enemy ship goes to the ship instead.
                if (hitReceiver is CellModule || hitReceiver is CarryableObject || hitReceiver is CarryablesSocket)
                {
                    // Replacing the ref parameter makes the original TryHit deliver the hit to the
                    // enemy ship itself, and the shot is also kept from penetrating into further
                    // parts.
                    hitReceiver = them;
                    _stoppedShot = __instance;
                }
            }
            catch (Exception ex) { Log.Failure("Resolving a hit on the enemy ship", ex); }
            return true;
        }

        /// <summary>
        /// A locked foe is hit harder, by the shooter's Helm target lock damage.
        /// </summary>
        private static float LockBonus(CompositeWeaponModule weapon, PlayerControlledShip shooter, PlayerControlledShip target)
        {
            TargetLockComponent locks = weapon.TargetLockComponent;
            // Without a lock on this exact target, or without a Helm or its TargetLockDamage
            // value, the bonus is 1 and damage is unchanged.
            if (locks == null || !locks.IsTargetLocked(target)) { return 1f; }
            Helm helm = shooter.GetModule<Helm>();
            return helm != null && helm.TargetLockDamage != null ? helm.TargetLockDamage.Value : 1f;
        }

        /// <summary>
        /// A shot the prefix above already resolved does not penetrate any further.
        /// </summary>
        [GamePatch(Feature, "Gameplay.CompositeWeapons.PenetratingWeaponProjectile", "CanPenetrate", PatchKind.Postfix)]
        private static void CanPenetratePostfix(PenetratingWeaponProjectile __instance, ref bool __result)
        {
            // The flag is consumed by the first CanPenetrate call after it is set, whichever
            // projectile that call is for.
            if (_stoppedShot == null) { return; }
            if (_stoppedShot == __instance) { __result = false; }
            _stoppedShot = null;
        }

        /// <summary>
        /// While a hit on an enemy shield is being reported, the message to the host about that shield
        /// carries the full damage and the firing gun as its source.
        /// </summary>
        [GamePatch(Feature, "ProjectileDamageDistributor", "SendDamageToHost", PatchKind.Prefix)]
        private static void SendToHostPrefix(ref float damage, int targetIndex, ref int source)
        {
            if (_shieldShot == null) { return; }
            try
            {
                // Messages about any other target go out unchanged.
                if (targetIndex != _shieldShot.GetViewID()) { return; }
                damage = _shieldShotDamage;
                int id = _shieldShotWeapon != null ? _shieldShotWeapon.GetViewID() : 0;
                // A view ID of 0 means the gun has no view, and the message keeps the source it
                // already had.
                if (id != 0) { source = id; }
            }
            catch (Exception ex) { Log.Failure("Sending a hit on the enemy shield to the host", ex); }
        }

        /// <summary>
        /// On the host, damage from one fleet to an enemy shield is applied to the shield directly and taken
        /// out of the message; damage to an enemy ship is remembered so the postfix can report it to the ship.
        /// </summary>
        [GamePatch(Feature, "ProjectileDamageDistributor", "SendDamageData", PatchKind.Prefix)]
        private static void SendDamagePrefix(int[] targets, float[] damage, int sourceId, out List<EnemyHit> __state)
        {
            __state = null;
            // Only the host applies fleet damage. Clients send their messages through unchanged.
            if (!Active || !PhotonNetwork.IsMasterClient || targets == null || damage == null) { return; }
            try
            {
                OrbitObject spn = ObjectRegistry.FindByPhotonView<OrbitObject>(sourceId);
                PlayerControlledShip source = spn != null ? FleetShips.OwnerOf(spn) : null;
                if (source == null) { return; }
                // The loop stops at the shorter array, so mismatched lengths never index past
                // either one.
                for (int i = 0; i < targets.Length && i < damage.Length; i++)
                {
                    if (damage[i] <= 0f) { continue; }
                    PhotonView pv = PhotonView.Find(targets[i]);
                    if (pv == null) { continue; }
                    var shield = pv.GetComponent<ShieldDamagable>();
                    if (shield != null)
                    {
                        if (!Enemies(source, FleetShips.OwnerOf(shield))) { continue; }
                        // The shield takes the hit here, with the shot's damage type. Zeroing the
                        // entry then keeps the game's own handling from applying the same damage a
                        // second time.
                        shield.ApplyHitDamage(damage[i], spn, ShotDamageType(spn), shield.transform.position, Quaternion.identity, false);
                        damage[i] = 0f;
                        continue;
                    }
                    var target = pv.GetComponent<PlayerControlledShip>();
                    // Hits on an enemy ship are left in the message for the game to apply. They
                    // are only collected so the postfix can raise the ship's DamageReceived
                    // afterwards.
                    if (target == null || !Enemies(source, target)) { continue; }
                    (__state ?? (__state = new List<EnemyHit>())).Add(new EnemyHit { Ship = target, Damage = damage[i], Attacker = spn });
                }
            }
            catch (Exception ex) { Log.Failure("Applying an enemy gunner's damage", ex); }
        }

        /// <summary>
        /// __state is null when the prefix found no enemy ship hits or did not run its loop. In
        /// that case nothing is raised.
        /// </summary>
        [GamePatch(Feature, "ProjectileDamageDistributor", "SendDamageData", PatchKind.Postfix)]
        private static void SendDamagePostfix(List<EnemyHit> __state)
        {
            if (__state == null || DamageReceivedField == null) { return; }
            foreach (EnemyHit hit in __state)
            {
                try
                {
                    if (hit.Ship == null) { continue; }
                    // DamageReceived is read as its delegate field and invoked directly, because
                    // the event cannot be raised from outside its class. A field with no
                    // subscribers is null and is skipped.
                    var action = DamageReceivedField.GetValue(hit.Ship) as Action<float, Vector3, OrbitObject, DamageType>;
                    if (action != null) { action(hit.Damage, hit.Ship.transform.position, hit.Attacker, DefaultDamageType); }
                }
                catch (Exception ex) { Log.Failure("Counting an enemy hit toward defects", ex); }
            }
        }

        /// <summary>
        /// The damage type of a shot: the first barrel's modified damage type, else the weapon's own,
        /// else the game's default.
        /// </summary>
        private static DamageType ShotDamageType(OrbitObject attacker)
        {
            var weapon = attacker as CompositeWeaponModule;
            if (weapon == null) { return DefaultDamageType; }
            var collection = weapon.ActiveOutsideElementCollection;
            if (BarrelDamageTypeField != null && collection != null && collection.Barrels != null)
            {
                foreach (WeaponBarrelBase barrel in collection.Barrels)
                {
                    if (barrel == null) { continue; }
                    // The first barrel with a non-null modified type wins. Barrel order therefore
                    // decides the type when barrels differ.
                    var type = GameMember.Read<DamageType>(BarrelDamageTypeField, barrel);
                    if (type != null) { return type; }
                }
            }
            return weapon.DamageType ?? DefaultDamageType;
        }

        /// <summary>
        /// Gives a missile launched from a fleet ship that ship as its source and its faction.
        /// </summary>
        [GamePatch("Two player ships", "CG.Space.Projectiles.SyncedProjectilesSynchronizer", "RegisterNpcProjectile", PatchKind.Prefix)]
        private static void RegisterProjectilePrefix(SyncedProjectile projectile)
        {
            try
            {
                var missile = projectile as Missile;
                if (missile == null || missile.Launcher == null || !FleetShips.Active) { return; }
                PlayerControlledShip ship = FleetShips.OwnerOf(missile.Launcher);
                if (ship == null) { return; }
                projectile.Source = ship;
                projectile.Faction = ship.Faction;
            }
            catch (Exception ex) { Log.Failure("Giving a missile its ship", ex); }
        }

        [GamePatch(Feature, "CG.Ship.Modules.Weapons.ProjectileUtils", "GetPossibleMissileTargets", PatchKind.Prefix)]
        private static bool MissileTargetsPrefix(Vector3 firePosition, float maxMissileRange, TargetLockComponent targetLockComponent, int faction, ref List<OrbitObject> __result)
        {
            // Returning false replaces the game's target search with the list built here.
            if (!Active || targetLockComponent == null) { return true; }
            try
            {
                PlayerControlledShip ship = FleetShips.OwnerOf(targetLockComponent);
                if (ship == null) { return true; }
                int ownFaction = ship.Faction;
                var result = new List<OrbitObject>();
                // With any lock held, only locked targets from a different faction and within
                // range are candidates. Unlocked enemies are then never chosen.
                if (targetLockComponent.HasAnyTargetLocks())
                {
                    foreach (TargetLock targetLock in targetLockComponent.TargetLocks)
                    {
                        if (targetLock == null || !targetLock.HasTarget || targetLock.TargetObject == null) { continue; }
                        if (!targetLock.TargetObject.IsObjectFromDifferentFaction(ownFaction)) { continue; }
                        if ((targetLock.TargetObject.WorldPosition - firePosition).magnitude > maxMissileRange) { continue; }
                        result.Add(targetLock.TargetObject);
                    }
                }
                else if (GameSessionManager.ActiveSector != null)
                {
                    // With no locks, every targetable ship of an enemy faction within range is a
                    // candidate. With no active sector, the result is an empty list.
                    foreach (SpaceCraft spaceCraft in GameSessionManager.ActiveSector.GetSectorObjectCategory<TargetableShipsCategory>().SectorObjects)
                    {
                        if (spaceCraft == null || !spaceCraft.IsObjectFromEnemyFaction(ownFaction)) { continue; }
                        if ((spaceCraft.WorldPosition - firePosition).magnitude > maxMissileRange) { continue; }
                        result.Add(spaceCraft);
                    }
                }
                __result = result;
                return false;
            }
            catch (Exception ex) { Log.Failure("Choosing missile targets", ex); return true; }
        }

        /// <summary>Actor numbers of the clients already counted as told about the current pairings.</summary>
        private static readonly HashSet<int> HostilityToldTo = new HashSet<int>();

        // A fingerprint of the fielded ships, to notice when the pairings change.
        private static int _hostilityShips;

        /// <summary>
        /// On the host, makes every ship aggressive towards each living enemy ship and tells remote clients
        /// that have not yet been counted about every such pairing.
        /// </summary>
        public static void KeepHostility()
        {
            if (!Active || !PhotonNetwork.IsMasterClient || !PvpTeams.Locked) { return; }
            try
            {
                var ships = new List<PlayerControlledShip>(FleetShips.All);
                // When the fielded ships change, every client present is counted afresh.
                int fingerprint = 17;
                // The IDs are ordered first, so the same set of ships gives the same fingerprint
                // whatever order All returns. For example, IDs 3 and 7 give (17×31+3)×31+7 =
                // 16437.
                foreach (PlayerControlledShip ship in ships.OrderBy(FleetShips.ViewId)) { fingerprint = fingerprint * 31 + FleetShips.ViewId(ship); }
                if (fingerprint != _hostilityShips)
                {
                    _hostilityShips = fingerprint;
                    // Every client in the room when the ships change is marked as already told.
                    // Only clients that join afterwards are sent the pairings below.
                    HostilityToldTo.Clear();
                    foreach (Photon.Realtime.Player player in PhotonNetwork.PlayerList) { HostilityToldTo.Add(player.ActorNumber); }
                }
                var pairs = new List<KeyValuePair<PlayerControlledShip, PlayerControlledShip>>();
                foreach (PlayerControlledShip ship in ships)
                {
                    foreach (PlayerControlledShip other in ships)
                    {
                        // Same-faction pairs are skipped, so the pairing waits until KeepFactions
                        // has put both ships on their teams. Ships that have started dying are
                        // left out.
                        if (!Enemies(ship, other) ||
                            ship.faction == other.faction || ship.StartedDeath || other.StartedDeath) { continue; }
                        // Both directions of each pair are added, because the outer and inner
                        // loops each visit both ships.
                        pairs.Add(new KeyValuePair<PlayerControlledShip, PlayerControlledShip>(ship, other));
                        if (!ship.IsHostile(other)) { ship.SetAggressiveTowards(other); }
                    }
                }
                foreach (Photon.Realtime.Player player in PhotonNetwork.PlayerList)
                {
                    // Remote clients only: the host's ships are made aggressive just above, locally.
                    if (player.IsLocal || !HostilityToldTo.Add(player.ActorNumber)) { continue; }
                    foreach (KeyValuePair<PlayerControlledShip, PlayerControlledShip> pair in pairs)
                    {
                        pair.Key.photonView.RPC("NotifyAggressiveTowards", player, pair.Value.ViewID);
                    }
                }
            }
            catch (Exception ex) { Log.Failure("Making the teams' ships enemies", ex); }
        }

        // Carried from SendDamagePrefix to SendDamagePostfix - one damage message.
        private struct EnemyHit
        {
            public PlayerControlledShip Ship;
            public float Damage;
            public OrbitObject Attacker;
        }
    }
}
