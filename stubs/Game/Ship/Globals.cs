// Plain stand-in for the game's ship and space behaviours that live in the global namespace,
// written from the plug-in's calls; not the game's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CG.Game;
using CG.Game.Player;
using CG.Objects;
using CG.Ship.Modules;
using CG.Ship.Modules.Weapons;
using CG.Ship.Shield;
using CG.Ship.TargetLocking;
using CG.Space;
using CG.Space.Projectiles;
using Gameplay.Carryables;
using Gameplay.CompositeWeapons;
using Photon.Pun;
using UnityEngine;

// One of the ship's clone tubes: a player is cloned in it when a free one is found.
public class CloneTube : MonoBehaviourPun
{
    // The open tube nobody is in.
    private sealed class OpenAvailable : CloneTubeState
    {
    }

    public int Index;
    public CloneTubeState StateOpenAvailable = new OpenAvailable();
    public CloneTubeState State { get; private set; }
    public bool Closed { get; private set; }

    private CG.Game.Player.Player occupant;
    private AutoUnsubscribeCollection _listeners = new AutoUnsubscribeCollection();

    private void Awake()
    {
        ChangeState(StateOpenAvailable);
        Action<PlayerControlledShip> died = ship => PlayerShipDestroyed();
        PlayerControlledShip.ShipDeathInitiated += died;
        _listeners.Add(() => PlayerControlledShip.ShipDeathInitiated -= died);
    }

    // Each tube has a clone tube screen; the first tube that comes up draws it.
    private void Start()
    {
        UI.Core.ScreenDocuments.Ensure(this, ClonetubeUIController.Template);
        if (FindObjectOfType<ClonetubeUIController>() == null)
        {
            gameObject.AddComponent<ClonetubeUIController>();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        _listeners.Dispose();
    }

    public CG.Game.Player.Player GetOccupant() => occupant;

    public void SetOccupant(CG.Game.Player.Player player)
    {
        occupant = player;
    }

    public void ReleaseOccupant()
    {
        occupant = null;
    }

    // The occupant opens the tube from inside and steps out.
    public void RequestOpenDoorFromInside()
    {
        ReleaseOccupant();
        ChangeState(StateOpenAvailable);
    }

    public bool IsAvailable()
    {
        return !Closed && occupant == null && State == StateOpenAvailable && gameObject.activeInHierarchy;
    }

    public void ChangeState(CloneTubeState newState)
    {
        if (State != null)
        {
            State.OnExit();
        }
        State = newState;
        if (newState != null)
        {
            newState.OnEnter(this);
        }
    }

    // The player ship is lost: the tube closes for good.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PlayerShipDestroyed()
    {
        Closed = true;
    }
}

// The player ship's explosion, stage by stage, ending in the ship's removal by the host.
public class PlayerShipDeathSequence : MonoBehaviour
{
    public float startExplodeDelay = 1f;
    public float startStageTwoDelay = 2f;
    public float startStageThreeDelay = 2f;
    public float disableRenderersDelay = 1f;
    public float actualDeathDelay = 3f;

    public int Stage { get; private set; }

    private Action<PlayerControlledShip> listener;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        listener = ship => OnPlayerShipDeathInitiated();
        PlayerControlledShip.ShipDeathInitiated += listener;
    }

    private void OnDestroy()
    {
        PlayerControlledShip.ShipDeathInitiated -= listener;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnPlayerShipDeathInitiated()
    {
        StartCoroutine(DeathRoutine());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator DeathRoutine()
    {
        yield return new WaitForSeconds(startExplodeDelay);
        Stage = 1;
        yield return new WaitForSeconds(startStageTwoDelay);
        Stage = 2;
        DisableShipShields();
        yield return new WaitForSeconds(startStageThreeDelay);
        Stage = 3;
        yield return new WaitForSeconds(disableRenderersDelay);
        Stage = 4;
        yield return new WaitForSeconds(actualDeathDelay);
        ClientGame game = ClientGame.Current;
        PlayerControlledShip ship = game != null ? game.PlayerShip : null;
        if (ship != null && PhotonNetwork.IsMasterClient)
        {
            ship.SequenceDestroyShip();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DisableShipShields()
    {
        ClientGame game = ClientGame.Current;
        PlayerControlledShip ship = game != null ? game.PlayerShip : null;
        if (ship == null)
        {
            return;
        }
        foreach (ShieldDamagable segment in ship.GetComponentsInChildren<ShieldDamagable>(true))
        {
            segment.gameObject.SetActive(false);
        }
    }
}

// Keeps the player ship inside the sector's playable area.
public class PlayableAreaController : MonoBehaviour
{
    public PlayableArea Area;

    private void Update()
    {
        if (Area != null)
        {
            CheckPlayableAreaPlayership(Area);
        }
    }

    // A ship that has left the area is put back on its edge.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CheckPlayableAreaPlayership(PlayableArea area)
    {
        ClientGame game = ClientGame.Current;
        PlayerControlledShip ship = game != null ? game.PlayerShip : null;
        if (ship == null || area == null)
        {
            return;
        }
        Vector3 offset = ship.transform.position - area.Center;
        if (offset.magnitude >= area.Radius)
        {
            ship.transform.position = area.Center + offset.normalized * (area.Radius * 0.99f);
        }
    }
}

// How close danger is to the player ship (for music and lights).
public class SpaceObjectDangerDetector : MonoBehaviour
{
    public float DangerRange = 1500f;
    public float DangerFactor { get; private set; }

    private readonly List<OrbitObject> watched = new List<OrbitObject>();
    private PlayerControlledShip ship;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        ClientGame game = ClientGame.Current;
        ship = game != null ? game.PlayerShip : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnSpaceObjectSpawned(OrbitObject orbitObject)
    {
        ClientGame game = ClientGame.Current;
        if (orbitObject != null && orbitObject != (game != null ? game.PlayerShip : null) && !watched.Contains(orbitObject))
        {
            watched.Add(orbitObject);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnSpaceObjectDestroyed(OrbitObject orbitObject)
    {
        ClientGame game = ClientGame.Current;
        if (orbitObject == (game != null ? game.PlayerShip : null))
        {
            watched.Clear();
        }
        watched.Remove(orbitObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnSpaceObjectSectorChanged(OrbitObject orbitObject)
    {
        ClientGame game = ClientGame.Current;
        PlayerControlledShip current = game != null ? game.PlayerShip : null;
        if (orbitObject != null && current != null && orbitObject.Sector != current.Sector)
        {
            watched.Remove(orbitObject);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        ClientGame game = ClientGame.Current;
        ship = game != null ? game.PlayerShip : null;
        UpdateDangerFactor();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateDangerFactor()
    {
        ClientGame game = ClientGame.Current;
        PlayerControlledShip current = game != null ? game.PlayerShip : null;
        float factor = 0f;
        if (current != null)
        {
            watched.RemoveAll(o => o == null);
            foreach (OrbitObject orbitObject in watched)
            {
                if (orbitObject is SpaceCraft craft && craft.IsHostile(current))
                {
                    float distance = Vector3.Distance(orbitObject.WorldPosition, current.WorldPosition);
                    factor = Mathf.Max(factor, 1f - Mathf.Clamp01(distance / DangerRange));
                }
            }
        }
        SetDangerFactor(factor);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetDangerFactor(float factor)
    {
        DangerFactor = factor;
    }
}

// One of the void drive's engine parts: it glows with its drive.
public class VoidDriveEnginePart : MonoBehaviour
{
    private VoidDriveModule _void;
    public bool Running { get; private set; }
    public float Glow { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        ClientGame game = ClientGame.Current;
        PlayerControlledShip ship = game != null ? game.PlayerShip : null;
        _void = ship != null ? ship.GetModule<VoidDriveModule>() : GetComponentInParent<VoidDriveModule>();
        VoidDriveModule.ImpulseDriveEngineStateChanged += OnImpulseDriveEngineStateChanged;
    }

    private void OnDestroy()
    {
        VoidDriveModule.ImpulseDriveEngineStateChanged -= OnImpulseDriveEngineStateChanged;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnImpulseDriveEngineStateChanged(VoidDriveModule driveModule)
    {
        ClientGame game = ClientGame.Current;
        PlayerControlledShip ship = game != null ? game.PlayerShip : null;
        Running = ship != null && driveModule != null && driveModule.IsFullyCharged;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        ClientGame game = ClientGame.Current;
        PlayerControlledShip ship = game != null ? game.PlayerShip : null;
        Glow = ship != null && _void != null ? _void.JumpCharge : 0f;
    }
}

// Moves the ship's volumetric fog with the ship's motion.
public class VolumetricEffectApplier : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetVolumetricNoiseDirection()
    {
        ClientGame game = ClientGame.Current;
        PlayerControlledShip ship = game != null ? game.PlayerShip : null;
        return ship != null ? -ship.Velocity : Vector3.zero;
    }
}

// Stretches the space dust with the player ship's speed.
public class MovementSpeedParticleScaler : MonoBehaviour
{
    public float Scale { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        ClientGame game = ClientGame.Current;
        PlayerControlledShip ship = game != null ? game.PlayerShip : null;
        Scale = ship != null ? ship.Velocity.magnitude : 0f;
    }
}

// The engine hum of the player ship.
public class PlayerShipMovementAudio : MonoBehaviour
{
    public PlayerControlledShip Ship { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        ClientGame game = ClientGame.Current;
        Ship = game != null ? game.PlayerShip : null;
    }
}

// Thruster flames of the player ship's engine modules.
public class PlayerShipMovementEffects : MonoBehaviour
{
    public readonly List<CellModule> Modules = new List<CellModule>();
    public bool Moving { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GetModules()
    {
        ClientGame game = ClientGame.Current;
        PlayerControlledShip ship = game != null ? game.PlayerShip : null;
        Modules.Clear();
        if (ship != null)
        {
            Modules.AddRange(ship.GetAllModules());
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        ClientGame game = ClientGame.Current;
        PlayerControlledShip ship = game != null ? game.PlayerShip : null;
        Moving = ship != null && ship.Velocity.sqrMagnitude > 0.01f;
    }
}

// The glow of an upgrader while it is carried.
public class ModuleUpgraderEffects : MonoBehaviour
{
    public bool Glowing { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartBeingCarried()
    {
        ClientGame game = ClientGame.Current;
        PlayerControlledShip ship = game != null ? game.PlayerShip : null;
        Glowing = ship != null;
    }
}

// Tints the player ship's hull inside areas of effect.
public class AreasOfEffectPlayershipMaterialApplier : MonoBehaviour
{
    public PlayerControlledShip Ship { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        ClientGame game = ClientGame.Current;
        Ship = game != null ? game.PlayerShip : null;
    }
}

// An effect put on an orbit object by something; its owner is the player ship when it came from there.
public class AbstractOrbitObjectEffect : MonoBehaviour
{
    public OrbitObject Target;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public OrbitObject GetObjectOwner()
    {
        ClientGame game = ClientGame.Current;
        PlayerControlledShip ship = game != null ? game.PlayerShip : null;
        return Target != null ? Target : ship;
    }
}

// Eating a summoning item calls allied units to the player ship.
public class CarryableSummonConsumptionEffect : MonoBehaviour
{
    public Vector3 SummonPoint { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SummonUnits()
    {
        ClientGame game = ClientGame.Current;
        PlayerControlledShip ship = game != null ? game.PlayerShip : null;
        SummonPoint = ship != null ? ship.WorldPosition : transform.position;
    }
}

// The homunculus' face when it or the ship speaks.
public class HomunculusVisualEffect : MonoBehaviour
{
    private CarryableObject carryableObject;
    public bool Speaking { get; private set; }

    private void Awake()
    {
        carryableObject = GetComponentInParent<CarryableObject>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnSpeakerEvent(bool speaking)
    {
        Speaking = speaking;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnSystemForcedShutdown()
    {
        Speaking = false;
    }
}

// A missile: it seeks a target of another faction.
public class Missile : SyncedProjectile
{
    public CellModule Launcher;
    public float MaxRange = 2000f;
    public OrbitObject Target { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public OrbitObject GetTarget()
    {
        TargetLockComponent locks = Launcher != null ? Launcher.GetComponentInParent<TargetLockComponent>() : null;
        List<OrbitObject> targets = ProjectileUtils.GetPossibleMissileTargets(transform.position, MaxRange, locks, Faction);
        OrbitObject best = null;
        float bestDistance = float.MaxValue;
        foreach (OrbitObject target in targets)
        {
            float distance = (target.WorldPosition - transform.position).sqrMagnitude;
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = target;
            }
        }
        Target = best;
        return best;
    }
}

// An item that is fired from a launcher or thrown by hand.
public class Payload : CarryableObject
{
    public CellModule Launcher;
    public ICarrier LastCarrier { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnBeingDropped(ICarrier previousCarrier)
    {
        LastCarrier = previousCarrier;
    }
}

// A payload's missile: where it looks for targets and what it spawns.
public class PayloadMissileGameplayEffect : MonoBehaviour
{
    public float SearchRange = 2000f;
    public int Faction;

    public Payload Payload => GetComponentInParent<Payload>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<OrbitObject> FindPossibleTargets()
    {
        return ProjectileUtils.GetPossibleMissileTargets(transform.position, SearchRange, null, Faction);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnObject()
    {
        PlayerSyncedProjectilesShooter shooter = FindObjectOfType<PlayerSyncedProjectilesShooter>();
        if (shooter != null)
        {
            shooter.FireProjectile(transform.position, transform.rotation, -1);
        }
    }
}

// Fires synced projectiles for everyone: the shooter sends, every client makes the shot.
public class PlayerSyncedProjectilesShooter : MonoBehaviourPun
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FireProjectile(Vector3 position, Quaternion rotation, int launcherId)
    {
        if (photonView != null && PhotonNetwork.InRoom)
        {
            photonView.RPC(nameof(FireProjectileInternal), RpcTarget.All, position, rotation, launcherId);
        }
        else
        {
            FireProjectileInternal(position, rotation, launcherId);
        }
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FireProjectileInternal(Vector3 position, Quaternion rotation, int launcherId)
    {
        GameObject shot = new GameObject("Synced projectile");
        shot.transform.position = position;
        shot.transform.rotation = rotation;
        SyncedProjectile projectile = shot.AddComponent<SyncedProjectile>();
        PhotonView launcher = launcherId >= 0 ? PhotonView.Find(launcherId) : null;
        projectile.Source = launcher != null ? launcher.GetComponentInParent<OrbitObject>() : null;
        SyncedProjectilesSynchronizer synchronizer = FindObjectOfType<SyncedProjectilesSynchronizer>();
        if (synchronizer != null)
        {
            synchronizer.RegisterNpcProjectile(projectile);
        }
    }
}

// Sends the damage a gunner's shots did to the host, who applies it.
public class ProjectileDamageDistributor : MonoBehaviourPun
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendDamageToHost(float damage, int targetIndex, int source)
    {
        int[] targets = { targetIndex };
        float[] amounts = { damage };
        if (photonView != null && PhotonNetwork.InRoom)
        {
            photonView.RPC(nameof(SendDamageData), RpcTarget.MasterClient, targets, amounts, source);
        }
        else
        {
            SendDamageData(targets, amounts, source);
        }
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SendDamageData(int[] targets, float[] damage, int sourceId)
    {
        PhotonView sourceView = PhotonView.Find(sourceId);
        OrbitObject source = sourceView != null ? sourceView.GetComponent<OrbitObject>() : null;
        for (int i = 0; i < targets.Length && i < damage.Length; i++)
        {
            PhotonView view = PhotonView.Find(targets[i]);
            OrbitObject target = view != null ? view.GetComponent<OrbitObject>() : null;
            if (target != null && damage[i] > 0f)
            {
                target.TakeDamage(damage[i], target.transform.position, source, null);
            }
        }
    }
}

// A turret that picks its targets and shoots on its own.
public class AutoShootingTurretController : MonoBehaviour
{
    private CompositeWeaponModule turret;
    private WeaponTarget activeTarget;
    private WeaponTarget noTarget;
    private WeaponPivot activePivot;
    private WeaponBarrelProjectile activeBarrel;
    private BulletMagazine magazine;
    private float trackingSpeed = 50f;
    private TargetLockComponent targetLockComponent;
    private bool reloading;
    private List<WeaponTarget> potentialTargets = new List<WeaponTarget>();
    private int currentTargetPriority = -1;

    private void Awake()
    {
        turret = GetComponentInParent<CompositeWeaponModule>();
        magazine = GetComponentInChildren<BulletMagazine>(true);
        targetLockComponent = turret != null ? turret.TargetLockComponent : null;
        UpdateActiveElements();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (turret == null || !turret.IsPowered)
        {
            return;
        }
        CheckMagazine();
        if (activeTarget.TargetedUnit == null || IsOccluded(activeTarget))
        {
            TryFindAnyPotentialTargets();
            SetActiveTarget(potentialTargets.Count > 0 ? potentialTargets[0] : noTarget);
        }
        if (activeTarget.TargetedUnit == null || activePivot == null)
        {
            turret.SendInput(WeaponActionType.Shoot, false);
            return;
        }
        Vector2 delta = activePivot.GetPerspectiveDeltaToTarget(activeTarget.TargetedUnit.transform.position);
        turret.SendInput(WeaponActionType.Move, delta.normalized * Mathf.Min(Time.fixedDeltaTime * trackingSpeed, delta.magnitude));
        turret.SendInput(WeaponActionType.Shoot, delta.magnitude < 2f && !reloading);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void TryFindAnyPotentialTargets()
    {
        potentialTargets.Clear();
        currentTargetPriority = -1;
        foreach (OrbitObject candidate in OrbitObject.Live)
        {
            if (candidate != null && IsAThreat(candidate) && activePivot != null && activePivot.IsOrbitObjectInFiringArc(candidate.WorldPosition))
            {
                potentialTargets.Add(new WeaponTarget { TargetedUnit = candidate, ShootingElement = candidate as IDamageReceiver });
            }
        }
        if (potentialTargets.Count > 0)
        {
            currentTargetPriority = 0;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool IsOccluded(WeaponTarget target)
    {
        return target.TargetedUnit == null || !target.TargetedUnit.gameObject.activeInHierarchy;
    }

    private void SetActiveTarget(WeaponTarget target)
    {
        activeTarget = target;
    }

    private void CheckMagazine()
    {
        reloading = magazine != null && magazine.IsReloading;
    }

    private bool IsAThreat(OrbitObject orbitObject)
    {
        return orbitObject is SpaceCraft craft && turret != null && craft.IsHostile(FactionHolder());
    }

    private OrbitObject FactionHolder()
    {
        return turret;
    }

    private void UpdateActiveElements()
    {
        activePivot = turret != null ? turret.Pivot : GetComponentInChildren<WeaponPivot>(true);
        activeBarrel = GetComponentInParent<CompositeWeaponModule>() != null ? GetComponentInParent<CompositeWeaponModule>().GetComponentInChildren<WeaponBarrelProjectile>(true) : null;
    }
}
