/*
 * Puts the two teams of fleet ships at war with each other by changing factions and by steering
 * hits through Harmony patches. KeepFactions moves every fleet ship's parts and its players onto
 * their team's faction, and it also spreads a slower full re-walk of one ship over many calls.
 * KeepHostility, on the master client, marks ships of different teams as aggressive toward each
 * other and tells players who join later. The hit patches share static fields that are set only
 * for the length of one patched call: TryHitPrefix fills the shield fields that SendToHostPrefix
 * reads, and sets the stopped shot that CanPenetratePostfix reads. A shot without a launcher is
 * passed along a chain: a payload throw or a dying projectile names a ship on the master client,
 * FireProjectilePrefix writes that ship's slot into the launcher id, FireProjectileInternalPrefix
 * reads it back on arrival, and RegisterProjectilePrefix gives the projectile that ship and its
 * faction.
 */
using CG.Game;
using CG.Game.Player;
using CG.Game.SpaceObjects;
using CG.Objects;
using CG.Ship;
using CG.Ship.Hull;
using CG.Ship.Modules;
using CG.Ship.Modules.Weapons;
using CG.Ship.Shield;
using CG.Ship.TargetLocking;
using CG.Space;
using CG.Space.Projectiles;
using CG.Utils;
using Gameplay.CompositeWeapons;
using Gameplay.Damage;
using Gameplay.Utilities;
using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace VoidCrewFleet
{
    /// <summary>
    /// Clan battles: each team's ships are the enemies of the other's.
    ///
    /// Every ship of a team, every part of it, its guns and its players are put on that team's
    /// faction, so the game's own faction checks tell the two teams apart. Hits, shield damage,
    /// damage reported by gunners and missile targets are resolved between the teams here.
    /// </summary>
    internal static class PvpCombat
    {
        /// <summary>
        /// Feature name passed to every GamePatch attribute here, except the projectile
        /// registration patch, which uses its own name.
        /// </summary>
        public const string Feature = "PvP ship combat";

        /// <summary>The factions the two teams are put on.</summary>
        public const int BlueFaction = 1;
        /// <summary>
        /// Any team other than 1 maps to BlueFaction (see FactionOfTeam), so 1 and 5 are the only
        /// factions that Apply moves parts between.
        /// </summary>
        public const int RedFaction = 5;
        /// <summary>
        /// The shield being hit, the shot's damage to it and the gun that fired it, while the hit is
        /// applied, so the damage sent to the host for that shield is the shot's.
        /// </summary>
        private static ShieldDamagable _shieldShot;
        private static float _shieldShotDamage;
        private static CompositeWeaponModule _shieldShotWeapon;
        /// <summary>
        /// The shot that has just hit the enemy ship, so that it doesn't penetrate on into it.
        /// Cleared once it has been asked about.
        /// </summary>
        private static WeaponProjectile _stoppedShot;

        /// <summary>Once in a while, a player's ship is walked whole - all of its parts, on whatever team the player is on now.</summary>
        private const float RewalkSeconds = 5f;
        /// <summary>
        /// How many of a ship's transforms are walked per tick, so a ship is done over a few ticks
        /// and not one.
        /// </summary>
        private const int RewalkPerTick = 400;
        /// <summary>
        /// Unscaled time after which Rewalk may start on the next ship, so pausing or slowing game
        /// time does not hold it back.
        /// </summary>
        private static float _nextRewalk;
        /// <summary>
        /// Round-robin counter that picks the ship for the next re-walk, as an index modulo the
        /// ship count.
        /// </summary>
        private static int _rewalkTurn;
        /// <summary>
        /// Ship whose transforms are being re-walked, or null between walks. If it is destroyed
        /// mid-walk, Unity's null check makes Rewalk drop the rest of its walk.
        /// </summary>
        private static PlayerControlledShip _rewalkShip;
        /// <summary>
        /// Faction the current re-walk applies, fixed when the walk starts, so a change of team
        /// halfway through does not mix two factions in one walk.
        /// </summary>
        private static int _rewalkFaction;
        /// <summary>
        /// Number of parts changed so far in the current re-walk, logged once the walk finishes.
        /// </summary>
        private static int _rewalkChanged;

        /// <summary>
        /// A shot without a launcher is sent with the launcher id -1; a fleet ship's is sent as this
        /// number minus the ship's slot, for slots under <see cref="MaxSlots"/>.
        /// </summary>
        private const int ShipInLauncher = -1000;
        /// <summary>
        /// Worked example: slot 3 is sent as -1000 - 3 = -1003 and read back as -1000 - (-1003) =
        /// 3. Only ids from -1000 down to -1063 carry a slot, so -1 and the ordinary ids are left
        /// alone.
        /// </summary>
        private const int MaxSlots = 64;
        /// <summary>
        /// The ship a thrown payload's missile is fired for, while the master client spawns it.
        /// </summary>
        private static PlayerControlledShip _thrownShip;
        /// <summary>
        /// The fleet ship's projectile whose own shots are being made as it dies, so their shots are
        /// that ship's too. Set by the master client only, around the call that makes them, and
        /// cleared by a finalizer.
        /// </summary>
        private static SyncedProjectile _dyingProjectile;
        /// <summary>The slot of the fleet ship a shot being made arrived for, or -1.</summary>
        private static int _arrivingSlot = -1;

        public const int SightMask = 1 << 27 | 1 << 12 | 1 << 10;
        /// <summary>
        /// Multiplier that ShipsSignature applies to each view id before adding it, with unchecked
        /// wrap-around.
        /// </summary>
        private const int SignatureMix = unchecked((int)0x9E3779B1);

        /// <summary>Whether this game's ships are at war with one another's: only in a clan battle, and while it lasts.</summary>
        public static bool Active { get { return FleetSession.IsPvP && FleetShips.Active; } }

        /// <summary>
        /// Team 1 gets RedFaction. Every other value, including -1 for no team, gets BlueFaction.
        /// </summary>
        public static int FactionOfTeam(int team) { return team == 1 ? RedFaction : BlueFaction; }

        /// <summary>
        /// The slot is first mapped to its team by FleetShips, and the team is then mapped to a
        /// faction.
        /// </summary>
        public static int FactionOfSlot(int slot) { return FactionOfTeam(FleetShips.TeamOfSlot(slot)); }

        /// <summary>
        /// An actor who is on no team gets BlueFaction through FactionOfTeam, because TeamOfActor
        /// is then -1.
        /// </summary>
        public static int FactionOfActor(int actor) { return FactionOfTeam(FleetShips.TeamOfActor(actor)); }

        /// <summary>
        /// Whether two ships of the fleet are on different teams.
        /// </summary>
        public static bool Enemies(PlayerControlledShip a, PlayerControlledShip b)
        {
            // A ship is never its own enemy, and a missing ship is no one's enemy.
            if (a == null || b == null || a == b)
                return false;
            int sa = FleetShips.Slot(a), sb = FleetShips.Slot(b);
            // Both ships must hold a fleet slot. A ship outside the fleet (slot -1) is never an
            // enemy here, whatever its faction.
            return sa >= 0 && sb >= 0 && FleetShips.TeamOfSlot(sa) != FleetShips.TeamOfSlot(sb);
        }

        /// <summary>
        /// Fallback damage type, read from the game's data table each time the property is used.
        /// </summary>
        private static DamageType DefaultDamageType { get { return DataTable<DamageTypesTable>.Instance.defaultDamageType; } }

        /// <summary>The clan battle's team the local game is on, 0 or 1, or -1 while none has been chosen.</summary>
        public static int LocalTeam { get { return FleetShips.TeamOfActor(FleetShips.LocalActor); } }

        /// <summary>Whether a player is on a team other than the local game's in the clan battle.</summary>
        public static bool IsEnemyActor(int actor)
        {
            int local = LocalTeam, theirs = FleetShips.TeamOfActor(actor);
            // Returns false while either side has no team (-1), so nobody counts as an enemy
            // before teams are chosen.
            return local >= 0 && theirs >= 0 && local != theirs;
        }

        /// <summary>The actor number of the player's owner; -1 when there is no one there.</summary>
        public static int ActorOf(Player player)
        {
            // Any missing link in player, view or owner gives -1, the same value that is used
            // elsewhere for "no actor".
            if (player == null || player.photonView == null || player.photonView.Owner == null)
                return -1;
            return player.photonView.Owner.ActorNumber;
        }

        /// <summary>
        /// A method of the game, called directly as a delegate rather than by reflection. Reflection
        /// goes through the name every time; a delegate of it is bound once, and after that a call
        /// is no slower than one the game makes itself.
        /// </summary>
        internal static T Bind<T>(MethodInfo method) where T : Delegate
        {
            if (method == null)
                return null;
            // Harmony builds an open delegate for the method, so the instance becomes the
            // delegate's first parameter; this is why ImpactDamageReceiverCall takes the
            // projectile first.
            try { return AccessTools.MethodDelegate<T>(method); }
            catch (Exception e)
            {
                Log.Warn("Game method " + method.DeclaringType.Name + "." + method.Name +
                    " can't be called directly (" + e.Message + "); the game may have changed.");
                // A null result disables the feature that uses the method, since every caller
                // checks for null before calling.
                return null;
            }
        }

        /// <summary>A field of the game, read and written directly rather than by reflection each time - see <see cref="Bind"/>.</summary>
        internal static AccessTools.FieldRef<T, F> FieldRef<T, F>(FieldInfo field) where T : class
        {
            if (field == null)
                return null;
            // The ref accessor is built once and then reads or writes the field directly on every
            // call.
            try { return AccessTools.FieldRefAccess<T, F>(field); }
            catch (Exception e)
            {
                Log.Warn("Game field " + field.DeclaringType.Name + "." + field.Name +
                    " can't be read directly (" + e.Message + "); the game may have changed.");
                // As with Bind, a failure gives null and a warning, never an exception.
                return null;
            }
        }

        /// <summary>
        /// A player ship in a PvP game gets the plan's hull multiplier on its maximum hit points,
        /// once per ship.
        /// </summary>
        [GamePatch(Feature, "GameSession", "ApplyGlobalOrbitObjectSpawnProperties", PatchKind.Postfix)]
        private static void SpawnPropertiesPostfix(OrbitObject target)
        {
            try
            {
                // Applies in any PvP session, even before FleetShips.Active. Ships that are not
                // player ships are never changed.
                if (!(target is PlayerControlledShip) || !FleetSession.IsPvP)
                    return;
                var plan = FleetSession.Current;
                float multiplier = plan != null ? plan.HullMultiplier : 1f;
                // A multiplier of 1 or less changes nothing. The weak table makes sure a ship is
                // toughened only once, even if the spawn properties are applied to it again.
                if (multiplier <= 1f || Toughened.TryGetValue(target, out _))
                    return;
                // The ship is marked before the modifier is added, so if AddModifier throws, the
                // ship is not tried a second time.
                Toughened.Add(target, true);
                // Before anything is subtracted from it, so what it is left with is the tougher figure.
                target.MaxHitPoints.AddModifier(FloatModifier.ScalarModifier(multiplier), true);
                Log.Info("PvP: " + FleetShips.Describe((PlayerControlledShip)target) + "'s hull has " + multiplier + " times the hit points (" + target.MaxHitPointsValue.ToString("0") + ").");
            }
            catch (Exception e) { Log.Failure("Making a PvP ship's hull tougher", e); }
        }

        /// <summary>
        /// A whole ship is put on its team's faction: its hull, its modules, and everything on them.
        /// A ship is walked this way when its faction or its team's changes, and a ship at a time is
        /// walked again now and then after that. Players are put on their team's faction too.
        /// </summary>
        public static void KeepFactions()
        {
            // When PvP combat stops, all walk state is dropped, so a new battle walks every ship
            // from scratch. Parts keep the factions they were given.
            if (!Active)
            {
                if (WalkedShips.Count > 0)
                    WalkedShips.Clear();
                if (PayloadThrowers.Count > 0)
                    PayloadThrowers.Clear();
                RewalkLeft.Clear();
                _rewalkShip = null;
                return;
            }
            var ships = FleetShips.All;
            for (int i = 0; i < ships.Count; i++)
            {
                var ship = ships[i];
                int slot = FleetShips.Slot(ship);
                if (slot < 0)
                    continue;
                // The faction comes from the ship's slot and its team at this moment, so moving a
                // team to the other side re-walks all of that team's ships.
                int faction = FactionOfSlot(slot);
                int key = ship.GetInstanceID();
                // A ship is walked again if its own faction has drifted, if it has never been
                // walked, or if it was last walked onto another faction. Keys are instance ids, so
                // a respawned ship counts as new.
                if (ship.faction != faction || !WalkedShips.TryGetValue(key, out int through) || through != faction)
                {
                    ApplyToShip(ship, faction);
                    WalkedShips[key] = faction;
                }
            }
            // The slow full re-walk runs on every call, after the quick checks above.
            Rewalk(ships);
            var clientGame = ClientGame.Current;
            if (clientGame == null || clientGame.Players == null)
                return;
            foreach (var player in clientGame.Players)
            {
                if (player == null)
                    continue;
                // Players are set here, one by one, because Apply always skips Player parts.
                int faction = FactionOfActor(player.ActorId);
                if (player.faction != faction)
                    player.faction = faction;
            }
        }

        /// <summary>
        /// Walks at once everything under the ship, its hull and its loose modules, including
        /// inactive objects. Rewalk spreads the same walk over many calls.
        /// </summary>
        private static void ApplyToShip(PlayerControlledShip ship, int faction)
        {
            var transform = ship.transform;
            // Fills the shared Parts list with every OrbitObject under the ship. The list is
            // reused for the hull and the modules and cleared at the end.
            ship.GetComponentsInChildren(true, Parts);
            int changed = Apply(Parts, faction);
            // Some of the hull is its own object, and may not be anywhere inside its ship.
            var hull = ship.Hull;
            var hullTransform = hull != null ? hull.transform : null;
            if (hullTransform != null && !hullTransform.IsChildOf(transform))
            {
                hull.GetComponentsInChildren(true, Parts);
                changed += Apply(Parts, faction);
            }
            // Modules outside both the ship and its hull are walked on their own.
            var modules = ship.GetAllModules();
            if (modules != null)
                foreach (var module in modules)
                {
                    if (module == null)
                        continue;
                    var moduleTransform = module.transform;
                    // A module under the ship or under the detached hull was already covered by
                    // the walks above, so it is skipped to avoid doing it twice.
                    if (!moduleTransform.IsChildOf(transform) && (hullTransform == null || !moduleTransform.IsChildOf(hullTransform)))
                    {
                        module.GetComponentsInChildren(true, Parts);
                        changed += Apply(Parts, faction);
                    }
                }
            Parts.Clear();
            if (changed > 0)
                Log.Verbose("PvP: " + changed + " parts of " + FleetShips.Describe(ship) + " are now faction " + faction + ".");
        }

        /// <summary>
        /// The part of the walk that a tick gets through. One ship at a time keeps its place until
        /// it's done, and the ship after it is then chosen afresh, since it may have died, been cut
        /// up, or left the fleet in that time.
        /// </summary>
        private static readonly List<UnityEngine.Transform> RewalkLeft = new List<UnityEngine.Transform>();
        /// <summary>
        /// Walks a ship's transforms depth-first with RewalkLeft as an explicit stack, at most
        /// RewalkPerTick nodes per call. A new ship is picked only after the stack is empty and
        /// RewalkSeconds have passed.
        /// </summary>
        private static void Rewalk(IList<PlayerControlledShip> ships)
        {
            if (RewalkLeft.Count == 0)
            {
                // The stack is empty, so the walk that just ended reports its count once before
                // the next one starts.
                if (_rewalkShip != null && _rewalkChanged > 0)
                    Log.Verbose("PvP: " + _rewalkChanged + " parts of " + FleetShips.Describe(_rewalkShip) + " are now faction " + _rewalkFaction + ".");
                _rewalkShip = null;
                // The wait is measured from the start of a walk, so walks begin at most once every
                // RewalkSeconds.
                if (Time.unscaledTime < _nextRewalk || ships.Count == 0)
                    return;
                _nextRewalk = Time.unscaledTime + RewalkSeconds;
                // The mask keeps the index non-negative once the counter overflows.
                var ship = ships[(_rewalkTurn++ & int.MaxValue) % ships.Count];
                // A ship that lost its slot uses up its turn: the timer has already moved on, so
                // the next ship is tried after the wait.
                int slot = FleetShips.Slot(ship);
                if (slot < 0)
                    return;
                _rewalkShip = ship;
                _rewalkFaction = FactionOfSlot(slot);
                _rewalkChanged = 0;
                var transform = ship.transform;
                // The roots of the walk are the ship, then a hull outside it, then any loose
                // module, which are the same roots ApplyToShip uses.
                RewalkLeft.Add(transform);
                var hull = ship.Hull;
                var hullTransform = hull != null ? hull.transform : null;
                if (hullTransform != null && !hullTransform.IsChildOf(transform))
                    RewalkLeft.Add(hullTransform);
                var modules = ship.GetAllModules();
                if (modules != null)
                    foreach (var module in modules)
                    {
                        if (module == null)
                            continue;
                        var moduleTransform = module.transform;
                        if (!moduleTransform.IsChildOf(transform) && (hullTransform == null || !moduleTransform.IsChildOf(hullTransform)))
                            RewalkLeft.Add(moduleTransform);
                    }
            }
            // The ship is gone or was never set, so the rest of its walk is thrown away.
            if (_rewalkShip == null)
            {
                RewalkLeft.Clear();
                return;
            }
            // Example: a ship with 1,000 transforms is covered in three calls, 400, 400 and 200.
            for (int count = 0; count < RewalkPerTick && RewalkLeft.Count > 0; count++)
            {
                int last = RewalkLeft.Count - 1;
                var node = RewalkLeft[last];
                RewalkLeft.RemoveAt(last);
                if (node == null)
                    continue;
                // Only the components on this node are collected. Its children come off the stack
                // one at a time on later turns.
                node.GetComponents(Parts);
                _rewalkChanged += Apply(Parts, _rewalkFaction);
                // Children are pushed last-first, so they are popped in their own order.
                for (int i = node.childCount - 1; i >= 0; i--)
                    RewalkLeft.Add(node.GetChild(i));
            }
            Parts.Clear();
        }

        /// <summary>Somebody put a new module in on a ship: it is that ship's.</summary>
        [GamePatch(Feature, "CG.Ship.Hull.BuildSocket", "SetModule", PatchKind.Postfix, Optional = true)]
        private static void ModuleInstalledPostfix(BuildSocket __instance, CellModule module)
        {
            if (module == null || !Active)
                return;
            try
            {
                // The socket's owner ship decides the team, so a module moved onto a ship joins
                // that ship's side as soon as it is installed.
                int slot = FleetShips.Slot(FleetShips.OwnerOf(__instance));
                if (slot < 0)
                    return;
                int faction = FactionOfSlot(slot);
                // Walks the whole new module right away instead of waiting for the next re-walk of
                // its ship.
                module.GetComponentsInChildren(true, Parts);
                int changed = Apply(Parts, faction);
                Parts.Clear();
                if (changed > 0)
                    Log.Verbose("PvP: a module of " + FleetShips.Describe(FleetShips.OwnerOf(__instance)) + " is now faction " + faction + " (" + changed + " parts).");
            }
            catch (Exception e) { Log.Failure("Giving a new module its team", e); }
        }

        /// <summary>
        /// Puts <paramref name="faction"/> on every part that is on one of the two teams' factions,
        /// players left out. Returns how many parts were changed.
        /// </summary>
        private static int Apply(List<OrbitObject> parts, int faction)
        {
            int count = 0;
            for (int i = 0; i < parts.Count; i++)
            {
                var part = parts[i];
                // Players are skipped because KeepFactions sets their faction from their own
                // actor, which can differ from the ship's team.
                if (part == null || part.faction == faction || part is Player)
                    continue;
                // Only parts on one of the teams' factions are moved; any other faction stays.
                if (part.faction == PvpCombat.BlueFaction || part.faction == PvpCombat.RedFaction)
                {
                    part.faction = faction;
                    count++;
                }
            }
            // The count is used only for logging; a walk where nothing changed logs nothing.
            return count;
        }

        /// <summary>
        /// A gun on a ship is put on its ship's team's faction when it starts.
        /// </summary>
        [GamePatch(Feature, "Gameplay.CompositeWeapons.CompositeWeaponModule", "Start", PatchKind.Postfix)]
        private static void WeaponStartPostfix(CompositeWeaponModule __instance)
        {
            try
            {
                // In a game that is not PvP, guns keep the faction the game gave them.
                if (!Active)
                    return;
                int slot = FleetShips.Slot(FleetShips.OwnerOf(__instance));
                // A gun that belongs to no fleet ship, or whose ship has no slot, keeps its
                // faction.
                if (slot >= 0)
                    __instance.faction = FactionOfSlot(slot);
            }
            catch (Exception e) { Log.Failure("Giving a ship gun its team", e); }
        }

        /// <summary>
        /// Decides how a shot from one fleet ship hits a ship of the other team. A hit on a shield
        /// is applied here and the original TryHit is skipped. A hit on a module, carryable or
        /// socket is redirected to the enemy ship. A hit on the hull is left as it is, but the shot
        /// is marked as stopped. Hits between ships of the same team or outside the fleet go to the
        /// game unchanged.
        /// </summary>
        [GamePatch(Feature, "Gameplay.CompositeWeapons.WeaponProjectile", "TryHit", PatchKind.Prefix)]
        private static bool TryHitPrefix(WeaponProjectile __instance, RaycastHit hit, ref IHitReceiver hitReceiver, float localWeaponDamageModifier, ref bool __result)
        {
            // Cleared on every hit, so a stale stopped shot from an earlier hit never blocks a
            // later penetration check.
            _stoppedShot = null;
            if (!Active)
                return true;
            try
            {
                var receiver = hitReceiver as Component;
                if (receiver == null || __instance.SourceWeapon == null)
                    return true;
                var target = FleetShips.OwnerOf(receiver);
                if (target == null)
                    return true;
                var shooter = FleetShips.OwnerOf(__instance.SourceWeapon);
                if (!Enemies(shooter, target))
                    return true;
                if (hitReceiver is ShieldDamagable shield)
                {
                    // A hit on an enemy shield is applied here, with the lock bonus, and the shot
                    // stops at the shield.
                    __result = false;
                    // The original is skipped here too, so an invalid shield, or a method that
                    // failed to bind, means this enemy shield takes no hit and __result stays
                    // false.
                    if (!CG.CGExtensions.Valid(shield) || ImpactDamageReceiverCall == null)
                        return false;
                    // Example: a local modifier of 1.2, a lock bonus of 1.5 and a shot damage of
                    // 100 give modifier 1.8, so SendToHostPrefix sends 180 for this shield.
                    float modifier = localWeaponDamageModifier * LockBonus(__instance.SourceWeapon, shooter, target);
                    _shieldShot = shield;
                    _shieldShotDamage = modifier * __instance.Damage;
                    _shieldShotWeapon = __instance.SourceWeapon;
                    // The finally block clears the shield fields even if the game's method throws,
                    // so a later unrelated send to the host is never rewritten.
                    try { ImpactDamageReceiverCall(__instance, shield, hit.point, hit.normal, modifier); }
                    finally { _shieldShot = null; _shieldShotWeapon = null; }
                    _stoppedShot = __instance;
                    __result = true;
                    return false;
                }
                // These parts receive the damage as the ship itself, through the ship's own
                // receiver. The original TryHit then runs with the replaced receiver.
                if (hitReceiver is CellModule || hitReceiver is CarryableObject || hitReceiver is CarryablesSocket)
                {
                    // A part of the enemy ship is hit as the ship itself.
                    hitReceiver = target;
                    _stoppedShot = __instance;
                }
                else if (IsHullOf(hitReceiver, target))
                {
                    _stoppedShot = __instance;
                }
            }
            catch (Exception e) { Log.Failure("Resolving a hit on the enemy ship", e); }
            return true;
        }

        /// <summary>Whether the receiver is the ship itself, or a damage receiver whose damageable element is the ship.</summary>
        private static bool IsHullOf(IHitReceiver receiver, PlayerControlledShip ship)
        {
            // Compared as plain object references, which avoids Unity's overloaded equality
            // between the interface and the component.
            if ((object)receiver == (object)ship)
                return true;
            // Covers hull pieces whose damageable element is the ship.
            return receiver is IDamageReceiver damageReceiver && (object)damageReceiver.DamageableElement == (object)ship;
        }

        /// <summary>
        /// The damage bonus of the shooter's helm when the weapon has the target locked.
        /// </summary>
        private static float LockBonus(CompositeWeaponModule weapon, PlayerControlledShip shooter, PlayerControlledShip target)
        {
            // A weapon without a lock component, or one not locked on this target, gets no bonus.
            var locks = weapon.TargetLockComponent;
            if (locks == null || !locks.IsTargetLocked(target))
                return 1f;
            var helm = shooter.GetModule<Helm>();
            // A helm without a lock-damage stat also gives a bonus of 1.
            return helm != null && helm.TargetLockDamage != null ? helm.TargetLockDamage.Value : 1f;
        }

        /// <summary>
        /// A shot that has hit the enemy ship doesn't penetrate on into it.
        /// </summary>
        [GamePatch(Feature, "Gameplay.CompositeWeapons.PenetratingWeaponProjectile", "CanPenetrate", PatchKind.Postfix)]
        private static void CanPenetratePostfix(PenetratingWeaponProjectile __instance, ref bool __result)
        {
            // Does nothing unless TryHitPrefix has just stopped a shot.
            if (_stoppedShot == null)
                return;
            if (_stoppedShot == __instance)
                __result = false;
            // Cleared after any question, even one about a different projectile, so the flag
            // applies to the next check only.
            _stoppedShot = null;
        }

        /// <summary>
        /// While a hit on an enemy shield is being applied, the damage sent to the host for that
        /// shield is the shot's, sent as from the gun that fired it.
        /// </summary>
        [GamePatch(Feature, "ProjectileDamageDistributor", "SendDamageToHost", PatchKind.Prefix)]
        private static void SendToHostPrefix(ref float damage, int targetIndex, ref int source)
        {
            // Set only while TryHitPrefix is applying a shield hit, so sends at any other time
            // keep their own damage and source.
            if (_shieldShot == null)
                return;
            try
            {
                // Only the send aimed at that shield's view is changed. Sends to other targets
                // during the same hit pass through.
                if (targetIndex != _shieldShot.GetViewID())
                    return;
                damage = _shieldShotDamage;
                // If the gun has no view id, the game's own source is kept.
                int sender = _shieldShotWeapon != null ? _shieldShotWeapon.GetViewID() : 0;
                if (sender != 0)
                    source = sender;
            }
            catch (Exception e) { Log.Failure("Sending a hit on the enemy shield to the host", e); }
        }

        /// <summary>
        /// The kind of damage a shot of the attacker's does: a barrel's own, else the weapon's, else
        /// the game's default.
        /// </summary>
        private static DamageType ShotDamageType(OrbitObject attacker)
        {
            // Anything other than a composite weapon, such as a projectile, does the default
            // damage type.
            if (!(attacker is CompositeWeaponModule weapon))
                return DefaultDamageType;
            var outside = weapon.ActiveOutsideElementCollection;
            if (BarrelDamageTypeField != null && outside != null && outside.Barrels != null)
                foreach (var barrel in outside.Barrels)
                {
                    if (barrel == null)
                        continue;
                    // The barrel's modified damage type is read through reflection. The first
                    // barrel that has one wins, in the order the collection lists them.
                    var kind = GameMember.Read<DamageType>(BarrelDamageTypeField, barrel);
                    if (kind != null)
                        return kind;
                }
            // Reached when there is no barrel field, no barrels, or no barrel with a type.
            return weapon.DamageType ?? DefaultDamageType;
        }

        /// <summary>
        /// Damage reported to the master client by a gunner: hits from a ship that isn't the
        /// sender's team's, or on ships the firing ship can't hurt, are dropped; a hit on an enemy
        /// shield is applied to it here; a hit on an enemy ship is kept to be counted afterwards.
        /// </summary>
        [GamePatch(Feature, "ProjectileDamageDistributor", "SendDamageData", PatchKind.Prefix)]
        private static void SendDamagePrefix(ProjectileDamageDistributor __instance, int[] targets, float[] damage, int sourceId, out List<EnemyHit> __state)
        {
            // __state stays null unless an enemy ship hit is kept, and SendDamagePostfix does
            // nothing with null.
            __state = null;
            if (!Active || !PhotonNetwork.IsMasterClient || targets == null || damage == null)
                return;
            try
            {
                // The source is the object with the reported view id. Its owning fleet ship is the
                // claimed shooter.
                var source = ObjectRegistry.FindByPhotonView<OrbitObject>(sourceId);
                var shooter = source != null ? FleetShips.OwnerOf(source) : null;
                // The sender is known only when the RPC sender can be found and it is not the
                // master client itself, so the master's own reports are never checked against a
                // team.
                bool known = RpcSender.Of(__instance.photonView, out int sender) && sender != FleetShips.LocalActor;
                // A report whose claimed shooter is on a different team from the reporting player
                // marks every hit in it as refused.
                bool wrongTeam = known && shooter != null && FleetShips.TeamOfActor(sender) != FleetShips.TeamOfSlot(FleetShips.Slot(shooter));
                int refused = 0;
                // Only indices present in both arrays are read, so arrays of unequal length are
                // cut to the shorter one.
                for (int i = 0; i < targets.Length && i < damage.Length; i++)
                {
                    if (damage[i] <= 0f)
                        continue;
                    var view = PhotonView.Find(targets[i]);
                    var target = ShipOfTarget(view);
                    // A fleet ship hit by an unknown shooter is refused as well, because Enemies
                    // is false for a null ship. Targets outside the fleet pass through unchanged
                    // unless the whole report is wrong-team.
                    if (wrongTeam || (target != null && !Enemies(shooter, target)))
                    {
                        damage[i] = 0f;
                        refused++;
                    }
                    else if (target != null)
                    {
                        var shield = view.GetComponent<ShieldDamagable>();
                        if (shield != null)
                        {
                            // Shield damage is applied directly on the master client and then
                            // zeroed, so the original does not send it a second time.
                            shield.ApplyHitDamage(damage[i], source, ShotDamageType(source), shield.transform.position, Quaternion.identity, false);
                            damage[i] = 0f;
                        }
                        else
                        {
                            var ship = view.GetComponent<PlayerControlledShip>();
                            if (ship != null)
                            {
                                if (__state == null)
                                    __state = new List<EnemyHit>();
                                // The damage to an enemy hull is left in the array for the game to
                                // apply, and also kept so the postfix can count it toward defects.
                                __state.Add(new EnemyHit { Ship = ship, Damage = damage[i], Attacker = source });
                            }
                        }
                    }
                }
                if (refused > 0)
                {
                    string reason = wrongTeam
                        ? "it named " + FleetShips.Describe(shooter) + ", not a ship of its team, as the one that fired"
                        : "the firing ship (" + (shooter != null ? FleetShips.Describe(shooter) : "none") + ") can't hurt those ships";
                    string message = "PvP: ignored " + refused + (refused == 1 ? " hit" : " hits") + " reported by player " + (known ? sender.ToString() : "?") + ": " + reason;
                    // Logged once per sender at info level; repeats go to verbose only.
                    Log.InfoOnce("pvp refused damage " + (known ? sender : -1), message + "; further ones are only logged in verbose mode.");
                    Log.Verbose(message + ".");
                }
            }
            catch (Exception e) { Log.Failure("Applying an enemy gunner's damage", e); }
        }

        /// <summary>The fleet ship a damage target belongs to, or null.</summary>
        private static PlayerControlledShip ShipOfTarget(PhotonView view)
        {
            if (view == null)
                return null;
            var orbitObject = view.GetComponent<OrbitObject>();
            // Falls back to the view itself when it carries no OrbitObject, so FleetShips.OwnerOf
            // gets something from that object's hierarchy.
            return FleetShips.OwnerOf(orbitObject != null ? (Component)orbitObject : view);
        }

        /// <summary>Enemy hits on a ship are passed to its damage-received handlers, so they count toward defects.</summary>
        [GamePatch(Feature, "ProjectileDamageDistributor", "SendDamageData", PatchKind.Postfix)]
        private static void SendDamagePostfix(List<EnemyHit> __state)
        {
            // No kept hits, or no DamageReceived field on this game, means nothing is forwarded.
            if (__state == null || DamageReceivedField == null)
                return;
            foreach (var hit in __state)
            {
                try
                {
                    if (hit.Ship == null)
                        continue;
                    // The field holds the ship's damage-received delegate, which is invoked
                    // directly here instead of being raised by the game.
                    var received = DamageReceivedField.GetValue(hit.Ship) as Action<float, Vector3, OrbitObject, DamageType>;
                    // The hit is reported at the ship's centre with the default damage type, since
                    // the exact impact point and barrel type are not known here.
                    if (received != null)
                        received(hit.Damage, hit.Ship.transform.position, hit.Attacker, DefaultDamageType);
                }
                catch (Exception e) { Log.Failure("Counting an enemy hit toward defects", e); }
            }
        }

        /// <summary>
        /// A projectile made for a fleet ship's shot gets that ship as its source and its team's
        /// faction; a missile from a fleet ship's launcher gets that ship and its faction.
        /// </summary>
        [GamePatch("Several player ships", "CG.Space.Projectiles.SyncedProjectilesSynchronizer", "RegisterNpcProjectile", PatchKind.Prefix)]
        private static void RegisterProjectilePrefix(SyncedProjectile projectile)
        {
            // Runs whenever the fleet is active, PvP or not, since the launcher-id chain also
            // serves fleets of several player ships.
            try
            {
                if (projectile == null || !FleetShips.Active)
                    return;
                // Set by FireProjectileInternalPrefix around the arriving shot, so a projectile
                // made during that call takes that slot's ship and faction.
                if (_arrivingSlot >= 0)
                {
                    var ship = FleetShips.BySlot(_arrivingSlot);
                    if (ship != null)
                        projectile.Source = ship;
                    // The faction is set even when the slot has no ship at present.
                    projectile.Faction = FactionOfSlot(_arrivingSlot);
                    return;
                }
                if (!(projectile is Missile missile) || missile.Launcher == null)
                    return;
                // A missile from a fleet ship's launcher takes that ship's current faction.
                // Missiles from other launchers are left unchanged.
                var owner = FleetShips.OwnerOf(missile.Launcher);
                if (owner != null)
                {
                    missile.Source = owner;
                    missile.Faction = owner.Faction;
                }
            }
            catch (Exception e) { Log.Failure("Giving a missile its ship", e); }
        }

        /// <summary>
        /// Notes which player let go of a payload.
        /// </summary>
        [GamePatch(Feature, "Payload", "OnBeingDropped", PatchKind.Prefix, Optional = true)]
        private static void PayloadDroppedPrefix(Payload __instance, Gameplay.Carryables.ICarrier previousCarrier)
        {
            try
            {
                var player = previousCarrier as Player;
                if (player == null || !Active)
                    return;
                // Keyed by the payload's instance id. A later drop of the same payload overwrites
                // the thrower, and the table is cleared when PvP combat stops.
                PayloadThrowers[__instance.GetInstanceID()] = player.ActorId;
            }
            catch (Exception e) { Log.Failure("Noting who let go of a payload", e); }
        }

        /// <summary>The faction of whoever let go of this payload, or 0 if unknown or on no team.</summary>
        private static int ThrowerFaction(Payload payload)
        {
            if (payload == null || !PayloadThrowers.TryGetValue(payload.GetInstanceID(), out int actor))
                return 0;
            int team = FleetShips.TeamOfActor(actor);
            // 0 means no faction, which tells MissileTargetsPrefix to leave the search unchanged.
            return team < 0 ? 0 : FactionOfTeam(team);
        }

        /// <summary>
        /// The ship whoever let go of a payload is in, if it's alive, or else any live ship of
        /// their team.
        /// </summary>
        private static PlayerControlledShip ThrowerShip(Payload payload)
        {
            if (payload == null || !PayloadThrowers.TryGetValue(payload.GetInstanceID(), out int actor))
                return null;
            var ship = FleetShips.ShipOfActor(actor);
            // A ship that has started dying no longer counts as the thrower's ship.
            if (ship != null && !ship.StartedDeath)
                return ship;
            int team = FleetShips.TeamOfActor(actor);
            if (team < 0)
                return null;
            // Falls back to the first slot of the thrower's team that still has a live ship. A
            // thrower with no team gets null.
            foreach (int slot in FleetShips.AliveSlotsOfTeam(team))
            {
                ship = FleetShips.BySlot(slot);
                if (ship != null)
                    return ship;
            }
            return null;
        }

        /// <summary>
        /// The faction missile targets are being looked for on behalf of, set around the search
        /// only, or 0.
        /// </summary>
        private static int _seekFaction;

        /// <summary>
        /// A thrown payload's missile looks for targets on behalf of the thrower's team.
        /// </summary>
        [GamePatch(Feature, "PayloadMissileGameplayEffect", "FindPossibleTargets", PatchKind.Prefix, Optional = true)]
        private static void PayloadTargetsPrefix(PayloadMissileGameplayEffect __instance)
        {
            // Reset first, so a search that follows an earlier one never reuses its faction.
            _seekFaction = 0;
            if (!Active)
                return;
            try
            {
                var payload = __instance.Payload;
                // Only a payload without a launcher, meaning one thrown by hand, searches on
                // behalf of a team.
                if (payload != null && payload.Launcher == null)
                    _seekFaction = ThrowerFaction(payload);
            }
            catch (Exception e) { Log.Failure("Choosing a thrown payload's targets", e); }
        }

        /// <summary>
        /// A finalizer runs even when the search throws, so _seekFaction cannot leak into a later
        /// missile search.
        /// </summary>
        [GamePatch(Feature, "PayloadMissileGameplayEffect", "FindPossibleTargets", PatchKind.Finalizer, Optional = true)]
        private static void PayloadTargetsFinalizer() { _seekFaction = 0; }

        /// <summary>
        /// A thrown payload's missile is fired, on the master client, as a shot of the thrower's ship.
        /// </summary>
        [GamePatch(Feature, "PayloadMissileGameplayEffect", "SpawnObject", PatchKind.Prefix, Optional = true)]
        private static void PayloadSpawnPrefix(PayloadMissileGameplayEffect __instance)
        {
            // Only the master client spawns the missile, so only there is a thrower's ship noted.
            _thrownShip = null;
            if (!PhotonNetwork.IsMasterClient || !Active)
                return;
            try
            {
                var payload = __instance.Payload;
                if (payload != null && payload.Launcher == null)
                    _thrownShip = ThrowerShip(payload);
            }
            catch (Exception e) { Log.Failure("Giving a thrown payload's missile its team", e); }
        }

        /// <summary>
        /// Cleared after the spawn whatever happens, so FireProjectilePrefix tags only shots made
        /// during this spawn.
        /// </summary>
        [GamePatch(Feature, "PayloadMissileGameplayEffect", "SpawnObject", PatchKind.Finalizer, Optional = true)]
        private static void PayloadSpawnFinalizer() { _thrownShip = null; }

        /// <summary>
        /// The shots a fleet ship's projectile makes as it dies are that ship's too, on the master client.
        /// </summary>
        [GamePatch(Feature, "CG.Space.Projectiles.SyncedProjectile", "TrySpawnProjectilesOnDeath", PatchKind.Prefix, Optional = true)]
        private static void DyingProjectilePrefix(SyncedProjectile __instance)
        {
            // Reset first and set only on the master client, for a projectile whose source is a
            // player ship.
            _dyingProjectile = null;
            try
            {
                if (__instance.Source is PlayerControlledShip && PhotonNetwork.IsMasterClient && Active)
                    _dyingProjectile = __instance;
            }
            catch (Exception e) { Log.Failure("Giving a dying projectile's shots its ship", e); }
        }

        /// <summary>
        /// The finalizer limits _dyingProjectile to this one call, even if it throws.
        /// </summary>
        [GamePatch(Feature, "CG.Space.Projectiles.SyncedProjectile", "TrySpawnProjectilesOnDeath", PatchKind.Finalizer, Optional = true)]
        private static void DyingProjectileFinalizer() { _dyingProjectile = null; }

        /// <summary>
        /// A shot without a launcher, made for a fleet ship, is sent with that ship's slot in its launcher id.
        /// </summary>
        [GamePatch(Feature, "PlayerSyncedProjectilesShooter", "FireProjectile", PatchKind.Prefix, Optional = true)]
        private static void FireProjectilePrefix(ref int launcherId)
        {
            // Only shots with no launcher (id -1) and made during a noted throw or a dying
            // projectile's death are tagged.
            if (launcherId != -1 || (_thrownShip == null && _dyingProjectile == null))
                return;
            try
            {
                // The thrown payload's ship takes precedence. Otherwise the dying projectile's
                // source is used, which the prefix above made sure is a player ship.
                int slot = FleetShips.Slot(_thrownShip ?? (_dyingProjectile.Source as PlayerControlledShip));
                // Slots outside 0 to 63 can't be encoded, and their shots keep -1.
                if (slot >= 0 && slot < MaxSlots)
                    launcherId = ShipInLauncher - slot;
            }
            catch (Exception e) { Log.Failure("Naming the ship of a shot without a launcher", e); }
        }

        /// <summary>
        /// A shot arriving with a fleet ship's slot in its launcher id is made as one without a
        /// launcher, with the slot kept for <see cref="RegisterProjectilePrefix"/>.
        /// </summary>
        [GamePatch(Feature, "PlayerSyncedProjectilesShooter", "FireProjectileInternal", PatchKind.Prefix, Optional = true)]
        private static void FireProjectileInternalPrefix(ref int launcherId)
        {
            // Reset on every arrival, so an untagged shot never takes the slot of the one before
            // it.
            _arrivingSlot = -1;
            // Example: -1003 falls inside (-1064, -1000] and gives slot 3. Ids of -999 and above,
            // or of -1064 and below, pass through unchanged.
            if (launcherId > ShipInLauncher || launcherId <= ShipInLauncher - MaxSlots)
                return;
            _arrivingSlot = ShipInLauncher - launcherId;
            // The game then makes the shot as an ordinary one without a launcher, and
            // RegisterProjectilePrefix reads the slot.
            launcherId = -1;
        }

        /// <summary>
        /// Clears the slot even if making the shot throws.
        /// </summary>
        [GamePatch(Feature, "PlayerSyncedProjectilesShooter", "FireProjectileInternal", PatchKind.Finalizer, Optional = true)]
        private static void FireProjectileInternalFinalizer() { _arrivingSlot = -1; }

        /// <summary>
        /// A fleet ship's missile without a launcher looks for a new target on behalf of its own faction.
        /// </summary>
        [GamePatch(Feature, "Missile", "GetTarget", PatchKind.Prefix, Optional = true)]
        private static void MissileSeekPrefix(Missile __instance)
        {
            _seekFaction = 0;
            try
            {
                // Only a launcherless missile from a player ship searches for its own faction;
                // launcher missiles go through the lock component path in MissileTargetsPrefix.
                if (__instance.Launcher == null && __instance.Source is PlayerControlledShip && Active)
                    _seekFaction = __instance.Faction;
            }
            catch (Exception e) { Log.Failure("Choosing a missile's new target", e); }
        }

        /// <summary>
        /// Clears the faction after GetTarget whatever happens.
        /// </summary>
        [GamePatch(Feature, "Missile", "GetTarget", PatchKind.Finalizer, Optional = true)]
        private static void MissileSeekFinalizer() { _seekFaction = 0; }

        /// <summary>
        /// Missile targets for a fleet ship: its locked targets of another faction within range, or,
        /// without locks, the targetable ships of an enemy faction within range. Without a target
        /// lock component, the search is made for the faction being sought for, if any.
        /// </summary>
        [GamePatch(Feature, "CG.Ship.Modules.Weapons.ProjectileUtils", "GetPossibleMissileTargets", PatchKind.Prefix)]
        private static bool MissileTargetsPrefix(Vector3 firePosition, float maxMissileRange, TargetLockComponent targetLockComponent, ref int faction, ref List<OrbitObject> __result)
        {
            // Outside a PvP battle the game's own search runs untouched.
            if (!Active)
                return true;
            if (targetLockComponent == null)
            {
                // Without a lock component, only the faction argument is swapped, and the game
                // still does the search itself.
                if (_seekFaction != 0)
                    faction = _seekFaction;
                return true;
            }
            try
            {
                // A lock component that belongs to no fleet ship is left to the game.
                var ship = FleetShips.OwnerOf(targetLockComponent);
                if (ship == null)
                    return true;
                // The ship's own faction, held in enemyFaction, is what the faction checks below
                // compare against.
                int enemyFaction = ship.Faction;
                var targets = new List<OrbitObject>();
                // Locked targets, when there are any, replace the area search completely, even if
                // none of them is in range.
                if (targetLockComponent.HasAnyTargetLocks())
                {
                    foreach (var targetLock in targetLockComponent.TargetLocks)
                        if (targetLock != null && targetLock.HasTarget && targetLock.TargetObject != null && targetLock.TargetObject.IsObjectFromDifferentFaction(enemyFaction) && (targetLock.TargetObject.WorldPosition - firePosition).magnitude <= maxMissileRange)
                            targets.Add(targetLock.TargetObject);
                }
                else if (GameSessionManager.ActiveSector != null)
                {
                    // Without locks, only targetable ships are considered.
                    foreach (var spacecraft in GameSessionManager.ActiveSector.GetSectorObjectCategory<TargetableShipsCategory>().SectorObjects)
                        if (spacecraft != null && spacecraft.IsObjectFromEnemyFaction(enemyFaction) && (spacecraft.WorldPosition - firePosition).magnitude <= maxMissileRange)
                            targets.Add(spacecraft);
                }
                // The list may be empty, for example with no active sector, and it still replaces
                // the game's result.
                __result = targets;
                return false;
            }
            catch (Exception e) { Log.Failure("Choosing missile targets", e); }
            return true;
        }

        /// <summary>
        /// On the master client, ships of different teams are made hostile to each other, and a
        /// player who joins afterwards is told about each hostile pair once.
        /// </summary>
        private static readonly HashSet<int> HostilityToldTo = new HashSet<int>();
        public static void KeepHostility()
        {
            // Runs only on the master client, in an active battle, and after PvpTeams.Locked is
            // set.
            if (!Active || !PhotonNetwork.IsMasterClient || !PvpTeams.Locked)
                return;
            try
            {
                var ships = FleetShips.All;
                var room = PhotonNetwork.CurrentRoom;
                // Any change to the set of ships, such as a spawn, a death that removes a ship, or
                // a join, starts a new round of notices.
                int signature = ShipsSignature(ships);
                if (signature != _hostilityShips)
                {
                    _hostilityShips = signature;
                    HostilityToldTo.Clear();
                    // Everyone already there was told about this set by the loops below.
                    if (room != null)
                        foreach (var player in room.Players.Values)
                            HostilityToldTo.Add(player.ActorNumber);
                }
                // Both orders of each pair are visited, so each ship is made aggressive toward the
                // other separately. The IsHostile check keeps calls to pairs not yet set.
                for (int i = 0; i < ships.Count; i++)
                    for (int j = 0; j < ships.Count; j++)
                    {
                        var mine = ships[i];
                        var theirs = ships[j];
                        if (HostilePair(mine, theirs) && !mine.IsHostile(theirs))
                            mine.SetAggressiveTowards(theirs);
                    }
                if (room == null)
                    return;
                foreach (var player in room.Players.Values)
                {
                    // HashSet.Add returns false for an actor already told, so each remote player
                    // gets the full list once for each set of ships.
                    if (player == null || player.IsLocal || !HostilityToldTo.Add(player.ActorNumber))
                        continue;
                    for (int i = 0; i < ships.Count; i++)
                        for (int j = 0; j < ships.Count; j++)
                            if (HostilePair(ships[i], ships[j]))
                                ships[i].photonView.RPC("NotifyAggressiveTowards", player, ships[j].ViewID);
                }
            }
            catch (Exception e) { Log.Failure("Making the teams' ships enemies", e); }
        }

        private static bool HostilePair(PlayerControlledShip a, PlayerControlledShip b)
        {
            // Ships on different teams that share a faction, or that have started dying, are not
            // paired.
            return Enemies(a, b) && a.faction != b.faction && !a.StartedDeath && !b.StartedDeath;
        }

        /// <summary>The signature of the set of ships the hostility was last set up between.</summary>
        private static int _hostilityShips;
        /// <summary>
        /// Adds up each ship's view id times SignatureMix, so the result does not depend on the
        /// order of the ships. Example: view ids 1001 and 1002 give 17 + 2 + (1001 + 1002) *
        /// SignatureMix, with wrap-around, whichever comes first.
        /// </summary>
        private static int ShipsSignature(IList<PlayerControlledShip> ships)
        {
            int hash = 17 + ships.Count;
            for (int i = 0; i < ships.Count; i++)
                unchecked { hash += FleetShips.ViewId(ships[i]) * SignatureMix; }
            return hash;
        }

        /// <summary>
        /// Bound once when the class is first used; null if the method can't be found or bound, and
        /// TryHitPrefix checks for that.
        /// </summary>
        private static readonly System.Action<WeaponProjectile, IDamageReceiver, Vector3, Vector3, float> ImpactDamageReceiverCall = Bind<Action<WeaponProjectile, IDamageReceiver, Vector3, Vector3, float>>(GameMember.Method(typeof(WeaponProjectile), "ImpactDamageReceiver"));
        /// <summary>
        /// The ship's damage-received delegate field, read with reflection by SendDamagePostfix;
        /// null if absent.
        /// </summary>
        private static readonly FieldInfo DamageReceivedField = GameMember.Field(typeof(OrbitObject), "DamageReceived");
        /// <summary>
        /// Barrel field read by ShotDamageType; when it is null, barrels are not consulted.
        /// </summary>
        private static readonly FieldInfo BarrelDamageTypeField = GameMember.Field(typeof(WeaponBarrelBase), "modifiedDamageType");

        /// <summary>The faction each ship, by instance id, was last walked onto (see KeepFactions).</summary>
        private static readonly Dictionary<int, int> WalkedShips = new Dictionary<int, int>();

        /// <summary>The parts being walked, reused from one walk to the next.</summary>
        private static readonly List<OrbitObject> Parts = new List<OrbitObject>();

        /// <summary>The actor who let go of each payload, by the payload's instance id.</summary>
        private static readonly Dictionary<int, int> PayloadThrowers = new Dictionary<int, int>();

        /// <summary>The ships whose hull has already been made tougher.</summary>
        private static readonly ConditionalWeakTable<OrbitObject, object> Toughened = new ConditionalWeakTable<OrbitObject, object>();

        /// <summary>
        /// One kept hit on an enemy hull, carried from SendDamagePrefix to SendDamagePostfix
        /// through Harmony's __state.
        /// </summary>
        private struct EnemyHit
        {
            public PlayerControlledShip Ship;
            public float Damage;
            public OrbitObject Attacker;
        }
    }
}
