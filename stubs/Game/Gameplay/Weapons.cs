// Plain stand-in for the game's ship weapons (Gameplay.CompositeWeapons) and damage
// (Gameplay.Damage), written from the plug-in's calls; not the game's code.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CG.Game;
using CG.Objects;
using CG.Ship.Modules;
using CG.Ship.TargetLocking;
using CG.Space;
using Gameplay.Damage;
using Gameplay.Utilities;
using ResourceAssets;
using UnityEngine;

// Anything that takes damage as a whole (a ship, a character).
public interface IDamageable
{
}

// What takes a hit's damage, on behalf of the damageable it belongs to.
public interface IDamageReceiver
{
    IDamageable DamageableElement { get; }
}

namespace Gameplay.Damage
{
    // A kind of damage (kinetic, energy, ...).
    public class DamageType : ScriptableObject
    {
    }

    // The game's table of damage types.
    public class DamageTypesTable
    {
        public DamageType defaultDamageType;
    }
}

namespace Gameplay.CompositeWeapons
{
    public enum WeaponActionType
    {
        Shoot,
        Move,
    }

    // The turning part of a gun.
    public class WeaponPivot : MonoBehaviour
    {
        // Half-angles of the firing arc, in degrees, around the pivot's forward.
        public float YawLimit = 180f;
        public float PitchLimit = 90f;
        public Vector2 Aim;

        public bool IsOrbitObjectInFiringArc(Vector3 position)
        {
            Vector2 delta = GetPerspectiveDeltaToTarget(position);
            return Mathf.Abs(delta.x) <= YawLimit && Mathf.Abs(delta.y) <= PitchLimit;
        }

        // Yaw and pitch, in degrees, from where the pivot points to the target.
        public Vector2 GetPerspectiveDeltaToTarget(Vector3 position)
        {
            Vector3 local = transform.InverseTransformPoint(position);
            float yaw = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
            float pitch = Mathf.Atan2(local.y, new Vector2(local.x, local.z).magnitude) * Mathf.Rad2Deg;
            return new Vector2(yaw, pitch);
        }

        public void Turn(Vector2 delta)
        {
            Aim += delta;
        }
    }

    // One barrel of a gun.
    public class WeaponBarrelBase : MonoBehaviour
    {
        public CompositeWeaponModule WeaponBase;
        private DamageType modifiedDamageType;

        public int ShotsFired { get; private set; }

        private void Awake()
        {
            if (WeaponBase == null)
            {
                WeaponBase = GetComponentInParent<CompositeWeaponModule>();
            }
        }

        // Fires once; returns how many shots left the barrel.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual int Shoot()
        {
            ShotsFired++;
            return 1;
        }
    }

    // A barrel that fires projectiles from its spawn point.
    public class WeaponBarrelProjectile : WeaponBarrelBase
    {
        public Transform ProjectileSpawnTransform;
    }

    // The parts of a gun outside the hull: its barrels.
    public class OutsideElementCollection
    {
        public List<WeaponBarrelBase> Barrels = new List<WeaponBarrelBase>();
    }

    // The crate a gun is built from, naming the gun's data.
    public class CompositeWeaponBuildBox : CarryableObject
    {
        public ScriptableObjectRef WeaponDataRef;
    }

    // What a gun is aiming at: the unit and the part of it that takes the damage.
    public struct WeaponTarget
    {
        public Component TargetedUnit;
        public IDamageReceiver ShootingElement;
    }

    // A ship's gun: pivot, barrels and stats; driven by input from its gunner or turret.
    public class CompositeWeaponModule : CellModule
    {
        public WeaponPivot Pivot;
        public ScriptableObjectRef CompositeDataRef;
        public DamageType DamageType;
        public TargetLockComponent TargetLockComponent;
        public ModifiableFloat Range = new ModifiableFloat(1000f);
        public ModifiableFloat FireRate = new ModifiableFloat(5f);
        public ModifiableFloat ProjectileSpeed = new ModifiableFloat(1000f);
        public OutsideElementCollection ActiveOutsideElementCollection = new OutsideElementCollection();

        public bool Shooting { get; private set; }
        public bool PivotToggled { get; private set; }

        public PlayerControlledShip Ship
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                ClientGame game = ClientGame.Current;
                return game != null ? game.PlayerShip : null;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            if (Pivot == null)
            {
                Pivot = GetComponentInChildren<WeaponPivot>(true);
            }
            if (TargetLockComponent == null)
            {
                TargetLockComponent = GetComponentInChildren<TargetLockComponent>(true);
            }
            if (ActiveOutsideElementCollection.Barrels.Count == 0)
            {
                ActiveOutsideElementCollection.Barrels.AddRange(GetComponentsInChildren<WeaponBarrelBase>(true));
            }
        }

        public void SendInput(WeaponActionType action, bool pressed)
        {
            if (action == WeaponActionType.Shoot)
            {
                Shooting = pressed;
            }
        }

        public void SendInput(WeaponActionType action, Vector2 value)
        {
            if (action == WeaponActionType.Move && Pivot != null)
            {
                Pivot.Turn(value);
            }
        }

        public void TogglePivot(bool toggle)
        {
            PivotToggled = toggle ? !PivotToggled : PivotToggled;
        }

        private float nextShot;

        // While its shoot input is held, a powered gun fires its barrels at its fire rate.
        private void FixedUpdate()
        {
            if (!Shooting || !IsPowered || Time.time < nextShot)
            {
                return;
            }
            nextShot = Time.time + 1f / Mathf.Max(0.01f, FireRate.Value);
            foreach (WeaponBarrelBase barrel in ActiveOutsideElementCollection.Barrels)
            {
                if (barrel != null)
                {
                    barrel.Shoot();
                }
            }
        }
    }

    // A shot in flight.
    public class WeaponProjectile : MonoBehaviour
    {
        public CompositeWeaponModule SourceWeapon;
        public float Damage = 10f;

        // Whether the hit stopped the shot.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool TryHit(RaycastHit hit, IHitReceiver hitReceiver, float localWeaponDamageModifier)
        {
            if (hitReceiver is IDamageReceiver receiver)
            {
                ImpactDamageReceiver(receiver, hit.point, hit.normal, localWeaponDamageModifier);
                return true;
            }
            return hitReceiver != null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ImpactDamageReceiver(IDamageReceiver receiver, Vector3 point, Vector3 normal, float modifier)
        {
            if (receiver.DamageableElement is OrbitObject target)
            {
                target.TakeDamage(Damage * modifier, point, SourceWeapon, SourceWeapon != null ? SourceWeapon.DamageType : null);
            }
        }
    }

    // A shot that can go on through what it hits.
    public class PenetratingWeaponProjectile : WeaponProjectile
    {
        public int Penetrations = 1;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanPenetrate()
        {
            return Penetrations > 0;
        }
    }
}
