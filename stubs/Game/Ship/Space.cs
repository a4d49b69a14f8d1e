// Plain stand-in for the game's space objects (CG.Space.*), written from the plug-in's calls; not the game's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CG.Client.Utils;
using CG.Game;
using CG.Ship.Hull;
using CG.Ship.Modules;
using Gameplay.CompositeWeapons;
using Gameplay.Damage;
using Gameplay.SpacePlatforms;
using Gameplay.Utilities;
using Photon.Pun;
using UnityEngine;

namespace CG.Space
{
    // Anything that is hit by shots or scanned in space: ships, modules, projectiles, shield segments.
    public interface IHitReceiver
    {
    }

    [Flags]
    public enum AggroFeedback
    {
        None = 0,
        Ship = 1,
    }

    // Anything that exists in a sector: it has a faction, hit points and a spatial parent.
    public class OrbitObject : AbstractCloneStarObject, CG.Utils.IBaseObject
    {
        // Every orbit object alive on this client, in order of waking.
        public static readonly List<OrbitObject> Live = new List<OrbitObject>();

        public int faction;
        public float HitPoints = 100f;
        public ModifiableFloat MaxHitPoints = new ModifiableFloat(100f);
        public bool DestroyRequested { get; protected set; }
        public bool IsDestroyed { get; protected set; }

        private GameSessionSector sector;
        private OrbitObject spatialParent;

        // Raised with the damage, where it hit, the attacker and the kind of damage.
        public event Action<float, Vector3, OrbitObject, DamageType> DamageReceived;

        public int Faction
        {
            get => faction;
            set => faction = value;
        }

        public float MaxHitPointsValue => MaxHitPoints.Value;

        public Vector3 WorldPosition => transform.position;

        // The sector it was put in; otherwise the active sector when that holds it.
        public GameSessionSector Sector
        {
            get
            {
                if (sector != null)
                {
                    return sector;
                }
                GameSessionSector active = GameSessionManager.ActiveSector;
                return active != null && active.OrbitObjects.Contains(this) ? active : null;
            }
            set => sector = value;
        }

        protected virtual void Awake()
        {
            Live.Add(this);
            // A change of the maximum keeps the damage taken: a fresh object is at its new maximum.
            float max = MaxHitPoints.Value;
            MaxHitPoints.OnValueChange += () =>
            {
                HitPoints += MaxHitPoints.Value - max;
                max = MaxHitPoints.Value;
            };
        }

        protected virtual void OnDestroy()
        {
            IsDestroyed = true;
            Live.Remove(this);
        }

        public int GetViewID()
        {
            return photonView != null ? photonView.ViewID : 0;
        }

        public bool IsObjectFromDifferentFaction(int otherFaction)
        {
            return faction != otherFaction;
        }

        // Another faction, and neither side neutral (0).
        public bool IsObjectFromEnemyFaction(int otherFaction)
        {
            return faction != otherFaction && faction != 0 && otherFaction != 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetSpatialParent(OrbitObject newParent)
        {
            spatialParent = newParent;
            transform.SetParent(newParent != null ? newParent.transform : null, true);
        }

        // The top of the chain of spatial parents (itself when it has none).
        public OrbitObject GetRootSpatialParent()
        {
            OrbitObject root = this;
            for (int guard = 0; root.spatialParent != null && guard < 64; guard++)
            {
                root = root.spatialParent;
            }
            return root;
        }

        public void TakeDamage(float damage, Vector3 point, OrbitObject attacker, DamageType damageType)
        {
            HitPoints = Mathf.Max(0f, HitPoints - damage);
            DamageReceived?.Invoke(damage, point, attacker, damageType);
        }

        public virtual void Kill()
        {
            if (DestroyRequested)
            {
                return;
            }
            DestroyRequested = true;
            HitPoints = 0f;
            Destroy(gameObject);
        }
    }

    // An orbit object that flies: it can turn hostile towards others.
    public class SpaceCraft : OrbitObject
    {
        public AggroFeedback AggroFeedback;
        private readonly HashSet<OrbitObject> aggressiveTowards = new HashSet<OrbitObject>();

        // Hostile when it was made aggressive towards the other.
        public bool IsHostile(OrbitObject other)
        {
            if (other == null || other == this)
            {
                return false;
            }
            return aggressiveTowards.Contains(other);
        }

        // On the master the others are told too (players who join later are not).
        public void SetAggressiveTowards(OrbitObject other)
        {
            if (other != null && other != this && aggressiveTowards.Add(other) && PhotonNetwork.IsMasterClient && PhotonNetwork.InRoom
                && photonView != null && other.photonView != null)
            {
                photonView.RPC(nameof(NotifyAggressiveTowards), RpcTarget.Others, other.photonView.ViewID);
            }
        }

        [PunRPC]
        public void NotifyAggressiveTowards(int viewId)
        {
            PhotonView view = PhotonView.Find(viewId);
            OrbitObject other = view != null ? view.GetComponent<OrbitObject>() : null;
            SetAggressiveTowards(other);
        }
    }

    // A ship the players fly: modules, a hull, a moving platform, and its death.
    public class PlayerControlledShip : SpaceCraft, IHitReceiver, IDamageReceiver, IDamageable
    {
        // Raised on every client when a player ship's death begins.
        public static event Action<PlayerControlledShip> ShipDeathInitiated;

        // Raised when a player ship's danger state changes (its lights listen).
        public static event Action<bool> DangerStateChanged;

        private ShipHull hull;
        private readonly List<CellModule> modules = new List<CellModule>();

        public bool StartedDeath { get; private set; }
        public bool InDanger { get; private set; }
        public bool IsInvulnerable { get; set; }
        public Vector3 Velocity { get; set; }
        public Vector3 AngularVelocity { get; set; }

        public Transform Transform => transform;

        public IDamageable DamageableElement => this;

        public int ViewID => GetViewID();

        public MovingSpacePlatform Platform => GetComponent<MovingSpacePlatform>();

        public Gameplay.Power.PowerSystem ShipsPowerSystem => GetComponentInChildren<Gameplay.Power.PowerSystem>(true);

        // The hull it was given, else the one under it.
        public ShipHull Hull
        {
            get
            {
                if (hull == null)
                {
                    hull = GetComponentInChildren<ShipHull>(true);
                    if (hull != null && hull.Ship == null)
                    {
                        hull.Ship = this;
                    }
                }
                return hull;
            }
            set
            {
                hull = value;
                if (value != null)
                {
                    value.Ship = this;
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void Awake()
        {
            base.Awake();
        }

        // Finds its modules and sets up the status lines of its controllers.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            RefreshModules();
            foreach (CG.Ship.Status.ShipStatusNotificationController controller in GetComponentsInChildren<CG.Ship.Status.ShipStatusNotificationController>(true))
            {
                controller.InitializeShipStatusEvents();
            }
        }

        private void Update()
        {
            UpdateDangerState();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnDestroy()
        {
            base.OnDestroy();
        }

        // Modules under the ship, and under its hull when that is elsewhere, plus those registered.
        public void RefreshModules()
        {
            foreach (CellModule module in GetComponentsInChildren<CellModule>(true))
            {
                AddModule(module);
            }
            ShipHull shipHull = Hull;
            if (shipHull != null && !shipHull.transform.IsChildOf(transform))
            {
                foreach (CellModule module in shipHull.GetComponentsInChildren<CellModule>(true))
                {
                    AddModule(module);
                }
            }
        }

        public void AddModule(CellModule module)
        {
            if (module != null && !modules.Contains(module))
            {
                modules.Add(module);
            }
        }

        public List<CellModule> GetAllModules()
        {
            modules.RemoveAll(m => m == null);
            RefreshModules();
            return new List<CellModule>(modules);
        }

        public T GetModule<T>()
        {
            foreach (CellModule module in GetAllModules())
            {
                if (module is T found)
                {
                    return found;
                }
            }
            return default(T);
        }

        public IEnumerable<CellModule> GetModules(CsObjectReference reference)
        {
            List<CellModule> matching = new List<CellModule>();
            foreach (CellModule module in GetAllModules())
            {
                if (reference != null && reference.Matches(module))
                {
                    matching.Add(module);
                }
            }
            return matching;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateDangerState()
        {
            bool danger = PlayerShipUtils.AnyShipShouldTriggerCombatFeedback();
            if (danger != InDanger)
            {
                InDanger = danger;
                DangerStateChanged?.Invoke(danger);
            }
        }

        // The owner (or the host) ends the ship: everyone is told its death began.
        public override void Kill()
        {
            if (StartedDeath || DestroyRequested)
            {
                return;
            }
            HitPoints = 0f;
            if (photonView != null)
            {
                photonView.RPC(nameof(NetPublishShipDeathBegan), RpcTarget.All);
            }
            else
            {
                NetPublishShipDeathBegan();
            }
        }

        [PunRPC]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void NetPublishShipDeathBegan()
        {
            if (StartedDeath)
            {
                return;
            }
            StartedDeath = true;
            ShipDeathInitiated?.Invoke(this);
        }

        // The end of the death sequence: the ship object goes.
        public void SequenceDestroyShip()
        {
            if (DestroyRequested)
            {
                return;
            }
            DestroyRequested = true;
            Destroy(gameObject);
        }

        [PunRPC]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void NotifyRemoveModule(int moduleViewId)
        {
            PhotonView view = PhotonView.Find(moduleViewId);
            CellModule module = view != null ? view.GetComponent<CellModule>() : null;
            if (module != null)
            {
                modules.Remove(module);
                Destroy(module.gameObject);
            }
        }
    }

    public static class PlayerShipUtils
    {
        // Whether a craft that gives ship combat feedback is hostile to any player ship.
        public static bool AnyShipShouldTriggerCombatFeedback()
        {
            foreach (OrbitObject orbitObject in OrbitObject.Live)
            {
                SpaceCraft craft = orbitObject as SpaceCraft;
                if (craft == null || (craft.AggroFeedback & AggroFeedback.Ship) == 0 || craft is PlayerControlledShip)
                {
                    continue;
                }
                foreach (OrbitObject other in OrbitObject.Live)
                {
                    if (other is PlayerControlledShip ship && craft.IsHostile(ship))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }

    // The round area a sector is played in.
    public class PlayableArea
    {
        public Vector3 Center;
        public float Radius = 1000f;
    }
}

namespace CG.Space.Projectiles
{
    using CG.Space;

    // A projectile every client simulates: who fired it and for which side.
    public class SyncedProjectile : OrbitObject, IHitReceiver, IDamageReceiver
    {
        public OrbitObject Source;

        public IDamageable DamageableElement => null;

        public int ProjectilesOnDeath;

        // The shots it leaves behind as it dies, fired without a launcher.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TrySpawnProjectilesOnDeath()
        {
            PlayerSyncedProjectilesShooter shooter = ProjectilesOnDeath > 0 ? FindObjectOfType<PlayerSyncedProjectilesShooter>() : null;
            for (int i = 0; shooter != null && i < ProjectilesOnDeath; i++)
            {
                shooter.FireProjectile(transform.position, transform.rotation, -1);
            }
        }
    }

    // Keeps track of the projectiles in flight.
    public class SyncedProjectilesSynchronizer : MonoBehaviourPun
    {
        public readonly List<SyncedProjectile> Projectiles = new List<SyncedProjectile>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RegisterNpcProjectile(SyncedProjectile projectile)
        {
            if (projectile != null && !Projectiles.Contains(projectile))
            {
                Projectiles.Add(projectile);
            }
        }
    }
}

namespace CG.Space.Bombs
{
    using CG.Space;

    // The light and sound of a bomb counting down near the player ship.
    public class TimedBombEffects : MonoBehaviour
    {
        public float WarningDistance = 200f;
        public bool Warning { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            ClientGame game = ClientGame.Current;
            PlayerControlledShip ship = game != null ? game.PlayerShip : null;
            Warning = ship != null && (ship.WorldPosition - transform.position).sqrMagnitude < WarningDistance * WarningDistance;
        }
    }
}

namespace Gameplay.Utilities
{
    // A change to a modifiable number: a factor.
    public class FloatModifier
    {
        public float Scalar = 1f;

        public static FloatModifier ScalarModifier(float scalar)
        {
            return new FloatModifier { Scalar = scalar };
        }
    }

    // A number with modifiers on top of its base value.
    public class ModifiableFloat
    {
        public float BaseValue;
        public Action OnValueChange;
        private readonly List<FloatModifier> modifiers = new List<FloatModifier>();

        public ModifiableFloat(float baseValue)
        {
            BaseValue = baseValue;
        }

        public float Value
        {
            get
            {
                float scalar = 1f;
                foreach (FloatModifier modifier in modifiers)
                {
                    scalar *= modifier.Scalar;
                }
                return BaseValue * scalar;
            }
        }

        public void AddModifier(FloatModifier modifier, bool notify = true)
        {
            if (modifier == null)
            {
                return;
            }
            modifiers.Add(modifier);
            if (notify)
            {
                OnValueChange?.Invoke();
            }
        }
    }
}
