// Plain stand-in for the game's ship systems (CG.Ship.*: colliders, scanning, target locks, tracking,
// shields, interactive objects, repair), written from the plug-in's calls; not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CG.Game;
using CG.Objects;
using CG.Ship.Modules;
using CG.Space;
using Gameplay.CompositeWeapons;
using Gameplay.Damage;
using Photon.Pun;
using UnityEngine;

namespace CG.Ship
{
    // A collider of the player ship's hull; what it hits belongs to the ship.
    public class PlayerShipCollider : MonoBehaviour
    {
        private PlayerControlledShip ship;

        public PlayerControlledShip MyObject
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (ship == null)
                {
                    ClientGame game = ClientGame.Current;
                    ship = game != null ? game.PlayerShip : null;
                }
                return ship;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            ClientGame game = ClientGame.Current;
            ship = game != null ? game.PlayerShip : null;
        }
    }
}

namespace CG.Ship.Scanning
{
    [Flags]
    public enum ScanFlags
    {
        None = 0,
        Scanned = 1,
        Hostile = 2,
    }

    // The player ship's scanner: what it has scanned, and how it sees it.
    public class ScanComponent : MonoBehaviour
    {
        private PlayerControlledShip _playerShip;
        private readonly HashSet<OrbitObject> scanned = new HashSet<OrbitObject>();
        public bool Silent { get; private set; }

        protected virtual void Awake()
        {
            _playerShip = GetComponentInParent<PlayerControlledShip>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ScanFlags GetScanFlags(OrbitObject target)
        {
            ClientGame game = ClientGame.Current;
            PlayerControlledShip ship = game != null ? game.PlayerShip : null;
            ScanFlags flags = scanned.Contains(target) ? ScanFlags.Scanned : ScanFlags.None;
            if (ship != null && target is SpaceCraft craft && craft.IsHostile(ship))
            {
                flags |= ScanFlags.Hostile;
            }
            return flags;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ScanObjectInternal(OrbitObject target)
        {
            ClientGame game = ClientGame.Current;
            PlayerControlledShip ship = game != null ? game.PlayerShip : null;
            if (target != null && target != ship)
            {
                scanned.Add(target);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnSilentModeChanged(bool isSilent)
        {
            Silent = isSilent;
        }
    }

    // A scanner of an enemy: it notes the player ship when it arrives next to it.
    public class EnemyScanComponent : ScanComponent
    {
        public PlayerControlledShip Spotted { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnOrbitObjectArrivedAtDestination(OrbitObject orbitObject)
        {
            ClientGame game = ClientGame.Current;
            PlayerControlledShip ship = game != null ? game.PlayerShip : null;
            if (orbitObject != null && orbitObject == ship)
            {
                Spotted = ship;
            }
        }
    }

    // How loud the player ship is on others' scanners.
    public class SignatureComponent : MonoBehaviour
    {
        public float Signature { get; private set; }
        public bool Silent { get; private set; }

        public static PlayerControlledShip PlayerShip
        {
            get
            {
                ClientGame game = ClientGame.Current;
                return game != null ? game.PlayerShip : null;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            Signature = PlayerShip != null ? 1f : 0f;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            PlayerControlledShip ship = PlayerShip;
            Signature = ship == null || Silent ? 0f : (ship.StartedDeath ? 0f : 1f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SilentModeChange(bool isSilent)
        {
            Silent = isSilent;
        }
    }
}

namespace CG.Ship.TargetLocking
{
    // One lock of the ship's weapons on a target.
    public class TargetLock
    {
        public OrbitObject TargetObject;

        public bool HasTarget => TargetObject != null;
    }

    // The ship's target locks.
    public class TargetLockComponent : MonoBehaviour
    {
        public readonly List<TargetLock> TargetLocks = new List<TargetLock>();
        public PlayerControlledShip Ship { get; private set; }

        public event Action<TargetLock> TargetLockChanged;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake()
        {
            ClientGame game = ClientGame.Current;
            Ship = game != null ? game.PlayerShip : null;
        }

        public bool HasAnyTargetLocks()
        {
            return TargetLocks.Exists(l => l != null && l.HasTarget);
        }

        public bool IsTargetLocked(OrbitObject target)
        {
            return target != null && TargetLocks.Exists(l => l != null && l.TargetObject == target);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanBeTargetLocked(OrbitObject target)
        {
            ClientGame game = ClientGame.Current;
            PlayerControlledShip ship = game != null ? game.PlayerShip : null;
            return target != null && target != ship && !IsTargetLocked(target);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsTargetLockValidMissileTarget(TargetLock targetLock)
        {
            ClientGame game = ClientGame.Current;
            PlayerControlledShip ship = game != null ? game.PlayerShip : null;
            return targetLock != null && targetLock.HasTarget && ship != null && targetLock.TargetObject.IsObjectFromDifferentFaction(ship.Faction);
        }

        public bool TryLock(OrbitObject target)
        {
            if (!CanBeTargetLocked(target))
            {
                return false;
            }
            TargetLock added = new TargetLock { TargetObject = target };
            TargetLocks.Add(added);
            TargetLockChanged?.Invoke(added);
            return true;
        }

        private void Unlock(Predicate<TargetLock> which)
        {
            foreach (TargetLock targetLock in TargetLocks.ToArray())
            {
                if (which(targetLock))
                {
                    TargetLocks.Remove(targetLock);
                    targetLock.TargetObject = null;
                    TargetLockChanged?.Invoke(targetLock);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnOrbitObjectScanChanged(OrbitObject orbitObject)
        {
            ClientGame game = ClientGame.Current;
            PlayerControlledShip ship = game != null ? game.PlayerShip : null;
            if (ship == null)
            {
                Unlock(l => l.TargetObject == orbitObject);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnSpaceObjectDestroyed(OrbitObject orbitObject)
        {
            ClientGame game = ClientGame.Current;
            PlayerControlledShip ship = game != null ? game.PlayerShip : null;
            Unlock(l => l.TargetObject == orbitObject || orbitObject == ship);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnWarp()
        {
            ClientGame game = ClientGame.Current;
            PlayerControlledShip ship = game != null ? game.PlayerShip : null;
            if (ship != null)
            {
                Unlock(l => true);
            }
        }
    }
}

namespace CG.Ship.Tracking
{
    // Who is tracking the ship (enemy scanners), as the owner sends it round.
    public class TrackingComponent : MonoBehaviourPun
    {
        public readonly List<int> Trackers = new List<int>();

        public event Action TrackersChanged;

        [PunRPC]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleReceivingTrackersList(int[] trackers)
        {
            Trackers.Clear();
            if (trackers != null)
            {
                Trackers.AddRange(trackers);
            }
            TrackersChanged?.Invoke();
        }
    }
}

namespace CG.Ship.Shield
{
    // One segment of a ship's shield: it takes hits for the ship.
    public class ShieldDamagable : OrbitObject, IHitReceiver, IDamageReceiver
    {
        public IDamageable DamageableElement => GetComponentInParent<PlayerControlledShip>();

        public void ApplyHitDamage(float damage, OrbitObject source, DamageType damageType, Vector3 position, Quaternion rotation, bool local)
        {
            TakeDamage(damage, position, source, damageType);
        }
    }
}

namespace CG.Ship.Shield.Effects
{
    // Turns the shield emitter towards the side the shield faces.
    public class ShieldEmitterAnimatorEffect : MonoBehaviour
    {
        public int Direction { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnShieldDirectionChanged(int direction)
        {
            ClientGame game = ClientGame.Current;
            PlayerControlledShip ship = game != null ? game.PlayerShip : null;
            if (ship != null)
            {
                Direction = direction;
            }
        }
    }
}

namespace CG.Ship.Object
{
    public enum LifeState
    {
        Alive,
        Dead,
    }

    // A carryable item that does something when used.
    public class InteractiveCarryable : CarryableObject
    {
    }

    // Makes a copy of the item put into it.
    public class InteractiveCarryableItemCopier : InteractiveCarryable
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public GUIDUnion GetGuidOfCopyableCarryable(CarryableObject targetCarryable)
        {
            return targetCarryable != null ? targetCarryable.assetGuid : GUIDUnion.Empty();
        }
    }

    // Upgrades the module it is pointed at.
    public class InteractiveCarryableModuleUpgrader : InteractiveCarryable
    {
        public PlayerControlledShip Ship { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            ClientGame game = ClientGame.Current;
            Ship = game != null ? game.PlayerShip : null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsInvalidUpgradeTarget(CellModule module)
        {
            return module == null || module.IsBeingDeconstructed;
        }
    }
}

namespace CG.Ship.Repair
{
}

namespace CG.Ship.Enum
{
}

namespace CG.Ship.Overheat
{
}

// A hole in the hull.
public class HullBreach : MonoBehaviour
{
}

// The hull's damage state as the HUD shows it.
public class HullState
{
    public float RepairableHpFraction;
}

// Keeps the ship's breaches and its hull state.
public class HullDamageController : MonoBehaviour
{
    public readonly List<HullBreach> Breaches = new List<HullBreach>();
    public HullState State = new HullState();
}
