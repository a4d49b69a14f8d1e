// Plain stand-in for the game's mission scenarios and space object controllers (CG.Game.Scenarios.*, CG.Game.SpaceObjects.*), written from the plug-in's calls; not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CG.Game.Scenarios.Classifier;
using CG.Ship.Hull;
using CG.Ship.Modules;
using CG.Space;
using Photon.Pun;
using ResourceAssets;
using UnityEngine;

namespace CG.Game.Scenarios.Classifier
{
    public enum ClassifierContextParameter
    {
        ObjectPosition,
        Target
    }

    // What a scenario rule is about: named values (positions, targets, ...).
    public class ClassifierContext : Dictionary<ClassifierContextParameter, object>
    {
    }
}

namespace CG.Game.Scenarios.Actions
{
    public enum PositioningMode
    {
        AtContextPosition,
        NearPlayerShip
    }

    public enum OrientationMode
    {
        Keep,
        FacePlayerShip
    }

    public static class PositioningModeExtensions
    {
        // Where a scenario places an object: the context's position, or beside the player ship.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Vector3 GetPosition(this PositioningMode mode, ClassifierContext context, float distance)
        {
            if (mode == PositioningMode.AtContextPosition && context != null
                && context.TryGetValue(ClassifierContextParameter.ObjectPosition, out object value) && value is Vector3 position)
            {
                return position;
            }
            PlayerControlledShip ship = ClientGame.Current != null ? ClientGame.Current.PlayerShip : null;
            return ship != null ? ship.transform.position + ship.transform.forward * distance : Vector3.zero;
        }
    }

    public static class OrientationModeExtensions
    {
        // How a scenario turns an object it spawns: as it is, or facing the player ship.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Quaternion GetRotation(this OrientationMode mode, Vector3 spawnPosition)
        {
            PlayerControlledShip ship = ClientGame.Current != null ? ClientGame.Current.PlayerShip : null;
            if (mode != OrientationMode.FacePlayerShip || ship == null || ship.transform.position == spawnPosition)
            {
                return Quaternion.identity;
            }
            return Quaternion.LookRotation(ship.transform.position - spawnPosition);
        }
    }

    // What to spawn.
    public class SpawnSetup
    {
        public CloneStarObjectRef Prefab;
        public int Count = 1;

        public SpawnSetup(CloneStarObjectRef prefab)
        {
            Prefab = prefab;
        }
    }

    // Where and how to spawn it.
    public class SpawnHandle
    {
        public GameSessionSector Sector;
        public Vector3 Position;
        public Quaternion Rotation;
        public OrbitObject SpatialParent;
        public Transform LookAt;
        public Action<List<OrbitObject>> OnSpawned;
        public Photon.Realtime.Player Owner;
        public bool RandomRotation;
        public bool Expedite;

        public SpawnHandle(GameSessionSector sector, Vector3 position, Quaternion rotation, OrbitObject spatialParent = null,
            Transform lookAt = null, Action<List<OrbitObject>> onSpawned = null, Photon.Realtime.Player owner = null,
            bool randomRotation = false, bool expedite = false)
        {
            Sector = sector;
            Position = position;
            Rotation = rotation;
            SpatialParent = spatialParent;
            LookAt = lookAt;
            OnSpawned = onSpawned;
            Owner = owner;
            RandomRotation = randomRotation;
            Expedite = expedite;
        }
    }

    public static class SpawnUtils
    {
        // Makes the setup's objects at the handle's place and puts them in its sector.
        public static List<OrbitObject> Spawn(SpawnSetup setup, SpawnHandle handle)
        {
            var spawned = new List<OrbitObject>();
            AbstractCloneStarObject prefab = setup != null && setup.Prefab != null ? setup.Prefab.Asset : null;
            if (prefab == null || handle == null)
            {
                return spawned;
            }
            for (int i = 0; i < Math.Max(1, setup.Count); i++)
            {
                AbstractCloneStarObject copy = UnityEngine.Object.Instantiate(prefab, handle.Position, handle.Rotation);
                copy.gameObject.SetActive(true);
                if (copy.GetComponent<OrbitObject>() is OrbitObject orbitObject)
                {
                    if (handle.SpatialParent != null)
                    {
                        orbitObject.SetSpatialParent(handle.SpatialParent);
                    }
                    handle.Sector?.AddOrbitObject(orbitObject, handle.Expedite);
                    spawned.Add(orbitObject);
                }
            }
            handle.OnSpawned?.Invoke(spawned);
            return spawned;
        }

        // A care package of the asset (count of them) arriving at the position in the active sector.
        public static List<OrbitObject> SpawnCarePackage(GUIDUnion asset, int count, Vector3 position)
        {
            var setup = new SpawnSetup(new CloneStarObjectRef(asset)) { Count = count };
            return Spawn(setup, new SpawnHandle(GameSessionManager.ActiveSector, position, Quaternion.identity));
        }
    }

    public abstract class ScenarioAction
    {
        public abstract void Invoke(ClassifierContext context);
    }

    // Damages the player ship.
    public class DamageShip : ScenarioAction
    {
        public float Damage = 10f;
        public PlayerControlledShip LastTarget { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Invoke(ClassifierContext context)
        {
            PlayerControlledShip ship = ClientGame.Current != null ? ClientGame.Current.PlayerShip : null;
            LastTarget = ship;
        }
    }

    // Sends the scenario's NPCs towards the player ship.
    public class NpcCommandMove : ScenarioAction
    {
        public Vector3 LastDestination { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Invoke(ClassifierContext context)
        {
            PlayerControlledShip ship = ClientGame.Current != null ? ClientGame.Current.PlayerShip : null;
            if (ship != null)
            {
                LastDestination = ship.transform.position;
            }
        }
    }
}

namespace CG.Game.Scenarios.Conditions
{
    // A mission condition; Met turns true once.
    public abstract class ScenarioCondition
    {
        public bool Met { get; protected set; }
    }

    // Met when an orbit object arrives at its impulse destination.
    public class ImpulseStatus : ScenarioCondition
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnOrbitObjectArrivedAtDestination(OrbitObject orbitObject)
        {
            Met = true;
        }
    }

    public class PlayerShipDestroyed : ScenarioCondition
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayerShipDeath()
        {
            Met = true;
        }
    }

    public class PlayerStatus : ScenarioCondition
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayerShipDeath()
        {
            Met = true;
        }
    }

    public class SpaceObjectDestruction : ScenarioCondition
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSpaceObjectDestroyed(OrbitObject orbitObject)
        {
            Met = true;
        }
    }
}

namespace CG.Game.SpaceObjects
{
    // One kind of object in a sector.
    public abstract class SectorObjectCategory
    {
        public abstract void Collect(IEnumerable<OrbitObject> objects);
    }

    // The ships in a sector that weapons may target.
    public class TargetableShipsCategory : SectorObjectCategory
    {
        public readonly List<SpaceCraft> SectorObjects = new List<SpaceCraft>();

        public override void Collect(IEnumerable<OrbitObject> objects)
        {
            SectorObjects.Clear();
            foreach (OrbitObject orbitObject in objects)
            {
                if (orbitObject is SpaceCraft craft && orbitObject != null)
                {
                    SectorObjects.Add(craft);
                }
            }
        }
    }
}

namespace CG.Game.SpaceObjects.Controllers
{
    // An airlock's doors and pressure, driven by RPCs from the players.
    public class AirlockController : MonoBehaviourPun
    {
        public bool IsOpen { get; private set; }
        public bool IsPressurized { get; private set; } = true;
        public bool SafetyOverridden { get; private set; }

        [PunRPC]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void NetworkAirlockOpenRequest(PhotonMessageInfo info)
        {
            IsOpen = true;
            IsPressurized = false;
        }

        [PunRPC]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void NetworkStartPressurization(PhotonMessageInfo info)
        {
            IsOpen = false;
            IsPressurized = true;
        }

        [PunRPC]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void NetworkSafetyRequest(PhotonMessageInfo info)
        {
            SafetyOverridden = !SafetyOverridden;
        }
    }

    // The build sockets of a ship.
    public class BuildSocketController : MonoBehaviour
    {
        public List<BuildSocket> Sockets = new List<BuildSocket>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public BuildSocket GetSocketForModule(CellModule module)
        {
            foreach (BuildSocket socket in Sockets)
            {
                if (socket != null && socket.InstalledModule == module)
                {
                    return socket;
                }
            }
            return null;
        }
    }

    // Enemy craft that turns towards the player ship when it starts.
    public class AimForShipSpaceCraftController : MonoBehaviour
    {
        public PlayerControlledShip Target { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            Target = ClientGame.Current != null ? ClientGame.Current.PlayerShip : null;
            if (Target != null && Target.transform.position != transform.position)
            {
                transform.rotation = Quaternion.LookRotation(Target.transform.position - transform.position);
            }
        }
    }

    // An enemy that scans the player ship.
    public class ScanningEnemyController : MonoBehaviour
    {
        private PlayerControlledShip playerShip
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => ClientGame.Current != null ? ClientGame.Current.PlayerShip : null;
        }

        public bool CanSeePlayerShip(float range)
        {
            PlayerControlledShip ship = playerShip;
            return ship != null && Vector3.Distance(ship.transform.position, transform.position) <= range;
        }
    }

    // A swarm of drones attacking the player ship.
    public class SwarmController : MonoBehaviour
    {
        public float BreakAttackDistance = 50f;

        // A drone breaks off when it is too close to the player ship (or there is none).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool DroneShouldBreakAttack(Transform drone)
        {
            PlayerControlledShip ship = ClientGame.Current != null ? ClientGame.Current.PlayerShip : null;
            return ship == null || Vector3.Distance(ship.transform.position, drone.position) < BreakAttackDistance;
        }
    }
}

namespace CG.Game.SpaceObjects.Controllers.Scout
{
    // A scout that follows the player ship.
    public class ScoutController : MonoBehaviour
    {
        public PlayerControlledShip PlayerShip
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => ClientGame.Current != null ? ClientGame.Current.PlayerShip : null;
        }
    }
}
