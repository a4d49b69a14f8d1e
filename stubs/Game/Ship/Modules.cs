// Plain stand-in for the game's ship modules (CG.Ship.Modules.*), written from the plug-in's calls; not the game's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CG.Game;
using CG.Objects;
using CG.Ship.Hull;
using CG.Space;
using Gameplay.Helm;
using Gameplay.Ship;
using Gameplay.Ship.VoidJump;
using Gameplay.Utilities;
using Photon.Pun;
using ResourceAssets;
using UnityEngine;

namespace CG.Ship.Modules
{
    public class BuildingConstraints
    {
        public bool AllowDeconstruction;
    }

    // The defects a module has right now.
    public class ModuleDefectSystem
    {
        public int ActiveDefectAmount;
    }

    // A module built into a ship's socket.
    public class CellModule : OrbitObject, IHitReceiver
    {
        public string DisplayName = "";
        public BuildingConstraints BuildingConstraints = new BuildingConstraints();
        public CarryableRef BuildBoxRef;
        public ModuleDefectSystem DefectSystem = new ModuleDefectSystem();
        public List<CarryablesSocket> ConnectedSockets = new List<CarryablesSocket>();
        public bool IsInUse;
        public bool IsBeingDeconstructed;
        public bool IsPowered { get; set; } = true;
    }

    // Turns the ship's systems on and off with its core.
    public class CentralShipComputerModule : CellModule
    {
        public bool IsOn { get; private set; }
        public PlayerControlledShip Ship { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnAcquireCarryable(CarryableObject carryable)
        {
            EnterStateOn();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnRemoveCarryable(CarryableObject carryable)
        {
            EnterStateOff();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void EnterStateOn()
        {
            ClientGame game = ClientGame.Current;
            Ship = game != null ? game.PlayerShip : null;
            IsOn = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void EnterStateOff()
        {
            ClientGame game = ClientGame.Current;
            Ship = game != null ? game.PlayerShip : null;
            IsOn = false;
            CG.Client.ViewEventBus.Instance?.OnShowQuickWarning.Publish("THE SHIP'S CORE IS OUT: NO POWER");
        }
    }

    // Repairs the ship it is on by itself.
    public class AutoMechanicModule : CellModule
    {
        public PlayerControlledShip Ship { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void Awake()
        {
            base.Awake();
            ClientGame game = ClientGame.Current;
            Ship = game != null ? game.PlayerShip : null;
        }
    }

    // Holds the ship's clone tubes.
    public class CloneTubeModule : CellModule
    {
        public List<CloneTube> CloneTubes = new List<CloneTube>();

        // The tubes under the module are handed to the spawn system.
        private void Start()
        {
            if (CloneTubes.Count == 0)
            {
                CloneTubes.AddRange(GetComponentsInChildren<CloneTube>(true));
            }
            CG.Game.Player.SpawnSystem spawn = CG.Game.Player.SpawnSystem.Instance;
            if (spawn != null && CloneTubes.Count > 0)
            {
                spawn.RegisterCloneTubes(new List<CloneTube>(CloneTubes));
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnDisable()
        {
            CG.Game.Player.SpawnSystem spawn = CG.Game.Player.SpawnSystem.Instance;
            if (spawn != null)
            {
                spawn.ClearCloneTubes();
            }
        }
    }

    // Prints items and learns new ones into the crew's shared pool.
    public class FabricatorModule : CellModule
    {
        public int UpgradeLevel;
        public int BaseUpgradeCost = 10;
        public readonly List<GUIDUnion> SharedUnlocks = new List<GUIDUnion>();

        public event Action<GUIDUnion> ItemLearned;

        public int CurrentUpgradeCost => BaseUpgradeCost * (UpgradeLevel + 1);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Upgrade()
        {
            GameSessionSuppliesManager supplies = GameSessionSuppliesManager.Instance;
            if (supplies == null || supplies.AlloyAmount < CurrentUpgradeCost)
            {
                return;
            }
            UpgradeInternal();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpgradeInternal()
        {
            GameSessionSuppliesManager supplies = GameSessionSuppliesManager.Instance;
            if (supplies != null)
            {
                supplies.ModifyAlloyCount(-CurrentUpgradeCost, ResourceChangeAlloy.Fabrication, GUIDUnion.Empty());
            }
            UpgradeLevel++;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryAddItemToSharedUnlockPool(GUIDUnion item)
        {
            if (SharedUnlocks.Contains(item))
            {
                return false;
            }
            SharedUnlocks.Add(item);
            ItemAddedToSharedUnlockPool(item);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TryAddPlayerPerkUnlocksToSharedUnlocks(CG.Game.Player.Player playerCharacter)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ItemAddedToSharedUnlockPool(GUIDUnion item)
        {
            ItemLearned?.Invoke(item);
        }
    }

    // Pulls loose items in space into its sockets.
    public class GravityScoopModule : CellModule
    {
        public event Action SocketsFull;
        public event Action<CarryableObject> ItemCaptured;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AttractorSocketsFull()
        {
            SocketsFull?.Invoke();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AttractorItemCaptured(CarryableObject carryable)
        {
            ItemCaptured?.Invoke(carryable);
        }
    }

    // The pilot's seat: steering, scanning range and lock damage.
    public class Helm : CellModule, IAbilityActivator
    {
        public ModifiableFloat ScanRange = new ModifiableFloat(1000f);
        public ModifiableFloat TargetLockDamage = new ModifiableFloat(1f);
        public float RotationSpeed = 30f;
        public PlayerControlledShip Ship { get; private set; }

        private ShipExternalCamera externalCamera;

        public event Action ThrustersOn;

        public ShipExternalCamera ExternalCamera
        {
            get
            {
                if (externalCamera == null)
                {
                    PlayerControlledShip ship = GetComponentInParent<PlayerControlledShip>();
                    externalCamera = ship != null ? ship.GetComponentInChildren<ShipExternalCamera>(true) : GetComponentInChildren<ShipExternalCamera>(true);
                }
                return externalCamera;
            }
        }

        // Turns the ship a step towards the direction; true once it points that way.
        public bool RotateTowardsPerFrame(Vector3 direction)
        {
            PlayerControlledShip ship = GetComponentInParent<PlayerControlledShip>();
            Transform turning = ship != null ? ship.transform : transform;
            if (direction.sqrMagnitude < 1e-6f)
            {
                return true;
            }
            Quaternion goal = Quaternion.LookRotation(direction.normalized);
            turning.rotation = Quaternion.RotateTowards(turning.rotation, goal, RotationSpeed * Time.deltaTime);
            return Quaternion.Angle(turning.rotation, goal) < 1f;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ThrustersActivated()
        {
            ThrustersOn?.Invoke();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleAnalytics()
        {
            ClientGame game = ClientGame.Current;
            Ship = game != null ? game.PlayerShip : null;
        }
    }

    // Launches a jamming drone from the ship that owns it.
    public class JammerModule : CellModule
    {
        public Vector3 LaunchPoint { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LaunchFromOwner()
        {
            ClientGame game = ClientGame.Current;
            PlayerControlledShip owner = game != null ? game.PlayerShip : null;
            LaunchPoint = owner != null ? owner.WorldPosition : transform.position;
        }
    }

    // Keeps the air in the ship's rooms.
    public class LifeSupportModule : CellModule
    {
        public PlayerControlledShip Ship { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            ClientGame game = ClientGame.Current;
            Ship = game != null ? game.PlayerShip : null;
        }
    }

    // Makes the ship's power.
    public class PowerGeneratorModule : CellModule
    {
    }

    // A station whose chair someone may sit in.
    public class ThrusterStationModule : CellModule
    {
        public CG.Game.Player.Player Occupant;

        public bool IsInUse
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                ClientGame game = ClientGame.Current;
                PlayerControlledShip ship = game != null ? game.PlayerShip : null;
                return Occupant != null && ship != null && !ship.StartedDeath;
            }
        }
    }

    public enum ImpulseJumpOutcome
    {
        Success,
        AlreadyStarted,
        NotAllowed,
        NotCharged,
        NotFullyCharged,
    }

    // The void drive: it charges while powered and starts the ship's void jump.
    public class VoidDriveModule : CellModule, IVoidJumpSystemHook
    {
        // Raised on every drive change; each engine part listens to all of them.
        public static event Action<VoidDriveModule> ImpulseDriveEngineStateChanged;

        public float ChargeRate = 0.05f;
        public float JumpCharge;
        public float SignatureAmount { get; private set; }

        private VoidJumpSystem voidJumpSystem;
        private Helm helm;
        private ShipEngine shipEngine;
        private Vector3 velocityToRelocateInVoid;
        private bool silent;

        public bool IsFullyCharged => JumpCharge >= 1f;

        public PhotonView HookPv => photonView;

        private void Start()
        {
            GetReferences();
        }

        private void Update()
        {
            if (IsPowered)
            {
                UpdateOn();
            }
            UpdateSignatureAmount();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void GetReferences()
        {
            ClientGame game = ClientGame.Current;
            PlayerControlledShip ship = game != null ? game.PlayerShip : null;
            if (ship == null)
            {
                ship = GetComponentInParent<PlayerControlledShip>();
            }
            if (ship != null)
            {
                voidJumpSystem = ship.GetComponentInChildren<VoidJumpSystem>(true);
                helm = ship.GetModule<Helm>();
                shipEngine = ship.GetModule<ShipEngine>();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateOn()
        {
            JumpCharge = Mathf.Min(1f, JumpCharge + ChargeRate * Time.deltaTime);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateSignatureAmount()
        {
            ClientGame game = ClientGame.Current;
            PlayerControlledShip ship = game != null ? game.PlayerShip : null;
            SignatureAmount = ship != null && !silent ? JumpCharge : 0f;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnSilentModeChanged(bool isSilent)
        {
            silent = isSilent;
        }

        // The jump lever: asks the drive's owner to start the jump.
        public void TryStartImpulseJump()
        {
            if (photonView != null && PhotonNetwork.InRoom)
            {
                photonView.RPC(nameof(TryStartImpulseJumpInternal), RpcTarget.MasterClient);
            }
            else
            {
                TryStartImpulseJumpInternal(default(PhotonMessageInfo));
            }
        }

        [PunRPC]
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void TryStartImpulseJumpInternal(PhotonMessageInfo info)
        {
            TryStartJumpEngine();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnJumpLeverPulled()
        {
            if (TryStartJumpEngine() == ImpulseJumpOutcome.Success)
            {
                TryStartImpulseJump();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ImpulseJumpOutcome TryStartJumpEngine()
        {
            if (voidJumpSystem == null)
            {
                GetReferences();
            }
            if (voidJumpSystem == null || !IsPowered)
            {
                return ImpulseJumpOutcome.NotAllowed;
            }
            if (!(voidJumpSystem.ActiveState is VoidJumpInactive) && !(voidJumpSystem.ActiveState is VoidJumpExitVectorSet))
            {
                return ImpulseJumpOutcome.AlreadyStarted;
            }
            if (JumpCharge <= 0f)
            {
                return ImpulseJumpOutcome.NotCharged;
            }
            if (!IsFullyCharged)
            {
                return ImpulseJumpOutcome.NotFullyCharged;
            }
            voidJumpSystem.ActiveSystemHook = this;
            voidJumpSystem.ChangeActiveState<VoidJumpSpinningUp>();
            ImpulseDriveEngineStateChanged?.Invoke(this);
            return ImpulseJumpOutcome.Success;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEnter(VoidJumpState jumpState)
        {
            if (jumpState is VoidJumpEnteringVoid)
            {
                JumpCharge = 0f;
                velocityToRelocateInVoid = Vector3.zero;
            }
            ImpulseDriveEngineStateChanged?.Invoke(this);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateState(VoidJumpState jumpState)
        {
            if ((jumpState is VoidJumpApproachingDestination || jumpState is VoidJumpInterdiction) && voidJumpSystem != null && voidJumpSystem.PlayerShipPlatform != null)
            {
                voidJumpSystem.PlayerShipPlatform.transform.position += velocityToRelocateInVoid * Time.deltaTime;
            }
        }
    }

    // The thrusters' boost nozzles.
    public class ThrusterBooster : MonoBehaviour
    {
        public PlayerControlledShip Ship { get; private set; }
        public ThrusterBoosterController Controller { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake()
        {
            ClientGame game = ClientGame.Current;
            Ship = game != null ? game.PlayerShip : null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            ClientGame game = ClientGame.Current;
            PlayerControlledShip ship = game != null ? game.PlayerShip : null;
            Controller = ship != null ? ship.GetComponentInChildren<ThrusterBoosterController>(true) : null;
        }
    }

    // Fires the ship's boost: the engine's afterburner and the effects.
    public class ThrusterBoosterController : MonoBehaviour
    {
        public float BoostDuration = 2f;
        public Action OnBoosterFired;
        public bool Silent { get; private set; }
        public bool Boosting { get; private set; }
        private ShipEngine engine;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnThrusterBoostActivatePressed()
        {
            ClientGame game = ClientGame.Current;
            PlayerControlledShip ship = game != null ? game.PlayerShip : null;
            if (ship == null || ship.StartedDeath || Boosting)
            {
                return;
            }
            engine = ship.GetModule<ShipEngine>();
            PlayThrusterEffects(BoostDuration);
            StartCoroutine(Booster(BoostDuration));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private IEnumerator Booster(float duration)
        {
            Boosting = true;
            if (engine != null)
            {
                engine.SetBooster();
            }
            yield return new WaitForSeconds(duration);
            if (engine != null)
            {
                engine.ClearBooster();
            }
            Boosting = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PlayThrusterEffects(float duration)
        {
            OnBoosterFired?.Invoke();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateBoosters()
        {
            ClientGame game = ClientGame.Current;
            PlayerControlledShip ship = game != null ? game.PlayerShip : null;
            if (ship == null || ship.StartedDeath)
            {
                Boosting = false;
            }
        }

        private void Update()
        {
            UpdateBoosters();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnSilentModeChanged(bool isSilent)
        {
            Silent = isSilent;
        }
    }

    // Shares the boost over the network.
    public class ThrusterBoosterControllerPun : MonoBehaviourPun
    {
        public ThrusterBoosterController Controller { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake()
        {
            ClientGame game = ClientGame.Current;
            PlayerControlledShip ship = game != null ? game.PlayerShip : null;
            Controller = ship != null ? ship.GetComponentInChildren<ThrusterBoosterController>(true) : GetComponent<ThrusterBoosterController>();
        }
    }
}

namespace CG.Ship.Modules.Shield
{
    using CG.Game;
    using CG.Ship.Shield;
    using CG.Space;

    // Raises and lowers the ship's shield segments.
    public class ShieldModule : CG.Ship.Modules.CellModule
    {
        public bool ShieldOn { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ToggleShield(bool on)
        {
            ClientGame game = ClientGame.Current;
            PlayerControlledShip ship = game != null ? game.PlayerShip : null;
            ShieldOn = on;
            if (ship == null)
            {
                return;
            }
            foreach (ShieldDamagable segment in ship.GetComponentsInChildren<ShieldDamagable>(true))
            {
                segment.gameObject.SetActive(on);
            }
        }
    }
}

namespace CG.Ship.Modules.Weapons
{
    using CG.Ship.TargetLocking;
    using CG.Space;
    using CG.Space.Projectiles;
    using Gameplay.CompositeWeapons;

    // A gun's ammunition.
    public class BulletMagazine : MonoBehaviour
    {
        public int Capacity = 30;
        public int AvailableShotsLeft = 30;
        public bool IsReloading { get; set; }
    }

    // Shoots down incoming projectiles near the ship.
    public class KineticPointDefenseModule : CG.Ship.Modules.CellModule
    {
        public enum LogicState
        {
            Idle,
            AcquiringTarget,
            Shooting,
            ReleaseTarget,
        }

        public WeaponPivot Pivot;
        public float TrackingRange = 500f;
        private IDamageReceiver _targetProjectile;

        public LogicState State { get; private set; }

        private void FixedUpdate()
        {
            if (Pivot == null || !IsPowered)
            {
                State = LogicState.Idle;
                return;
            }
            if (_targetProjectile == null || (_targetProjectile as Component) == null)
            {
                _targetProjectile = ProjectileUtils.GetValidPointDefenseTargets(Pivot, TrackingRange, new List<IDamageReceiver>());
                State = _targetProjectile != null ? LogicState.AcquiringTarget : LogicState.Idle;
                return;
            }
            ProjectileUtils.DestroyProjectile(_targetProjectile, this);
            _targetProjectile = null;
            State = LogicState.ReleaseTarget;
        }
    }

    // Target choices shared by the ship's weapons.
    public static class ProjectileUtils
    {
        // Locked targets when there are any, else every orbit object of another faction in range.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<OrbitObject> GetPossibleMissileTargets(Vector3 firePosition, float maxMissileRange, TargetLockComponent targetLockComponent, int faction)
        {
            List<OrbitObject> targets = new List<OrbitObject>();
            if (targetLockComponent != null && targetLockComponent.HasAnyTargetLocks())
            {
                foreach (TargetLock targetLock in targetLockComponent.TargetLocks)
                {
                    if (targetLock != null && targetLock.HasTarget && targetLock.TargetObject.IsObjectFromDifferentFaction(faction)
                        && (targetLock.TargetObject.WorldPosition - firePosition).magnitude <= maxMissileRange)
                    {
                        targets.Add(targetLock.TargetObject);
                    }
                }
                return targets;
            }
            foreach (OrbitObject orbitObject in OrbitObject.Live)
            {
                if (orbitObject is SpaceCraft && orbitObject.IsObjectFromDifferentFaction(faction)
                    && (orbitObject.WorldPosition - firePosition).magnitude <= maxMissileRange)
                {
                    targets.Add(orbitObject);
                }
            }
            return targets;
        }

        // A projectile shot down by a point defence.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DestroyProjectile(IDamageReceiver target, OrbitObject source)
        {
            if (target is OrbitObject projectile && projectile != null)
            {
                projectile.Kill();
            }
        }

        // The nearest projectile in range and arc that is not excluded.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IDamageReceiver GetValidPointDefenseTargets(WeaponPivot pivot, float trackingRange, List<IDamageReceiver> excludeList)
        {
            if (pivot == null)
            {
                return null;
            }
            OrbitObject owner = pivot.GetComponentInParent<OrbitObject>();
            SyncedProjectile best = null;
            float bestDistance = trackingRange;
            foreach (OrbitObject orbitObject in OrbitObject.Live)
            {
                SyncedProjectile projectile = orbitObject as SyncedProjectile;
                if (projectile == null || (excludeList != null && excludeList.Contains(projectile))
                    || (owner != null && !projectile.IsObjectFromDifferentFaction(owner.faction)))
                {
                    continue;
                }
                float distance = Vector3.Distance(projectile.WorldPosition, pivot.transform.position);
                if (distance < bestDistance && pivot.IsOrbitObjectInFiringArc(projectile.WorldPosition))
                {
                    bestDistance = distance;
                    best = projectile;
                }
            }
            return best;
        }
    }
}
