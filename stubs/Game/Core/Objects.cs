// Plain stand-in for the game's object base classes (CG root, CG.Objects, CG.Utils), written from the plug-in's calls; not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CG.Game;
using CG.Space;
using Gameplay.Carryables;
using Gameplay.SpacePlatforms;
using Photon.Pun;
using UnityEngine;

namespace CG
{
    public static class CGExtensions
    {
        // A live engine object (not null, not destroyed).
        public static bool Valid(this UnityEngine.Object obj) => obj != null;
    }

    // Every object the game spawns from an asset: it knows its asset id.
    public class AbstractCloneStarObject : MonoBehaviourPun
    {
        public GUIDUnion assetGuid;
    }
}

namespace CG.Objects
{
    // An object a character can pick up and carry; it floats in space as an orbit object.
    public class CarryableObject : OrbitObject
    {
        // Who holds it: a character's carrier, a socket, or nobody.
        public ICarrier Carrier { get; set; }

        // The platform it lies on when nobody carries it.
        public SpacePlatform ParentPlatform => GetComponentInParent<SpacePlatform>();

        public int ViewID => photonView != null ? photonView.ViewID : 0;

        public GUIDUnion ContainerGuid
        {
            get => assetGuid;
            set => assetGuid = value;
        }

        // The player ship when the object is inside it.
        public PlayerControlledShip Ship
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                PlayerControlledShip ship = ClientGame.Current != null ? ClientGame.Current.PlayerShip : null;
                return ship != null && transform.IsChildOf(ship.transform) ? ship : null;
            }
        }

        // Removes this copy here only (the owner takes it out for everyone).
        public void Destroy() => UnityEngine.Object.Destroy(gameObject);

        // On the player ship it is in the ship's sector, else in the active one.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateSector()
        {
            PlayerControlledShip ship = ClientGame.Current != null ? ClientGame.Current.PlayerShip : null;
            Sector = ship != null && transform.IsChildOf(ship.transform) ? ship.Sector : GameSessionManager.ActiveSector;
        }
    }

    // An object in the environment (doors, vents, ...) of the player ship.
    public class AbstractEnvironmentalObject : MonoBehaviourPun, IEnvironmentalObject
    {
        public PlayerControlledShip Ship
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                PlayerControlledShip ship = ClientGame.Current != null ? ClientGame.Current.PlayerShip : null;
                return ship != null && transform.IsChildOf(ship.transform) ? ship : null;
            }
        }
    }
}

namespace CG.Objects
{
    // Finds a networked object by the id of its view.
    public static class ObjectRegistry
    {
        public static T FindByPhotonView<T>(int viewId) where T : class
        {
            PhotonView view = viewId > 0 ? PhotonView.Find(viewId) : null;
            return view != null ? view.GetComponent<T>() : null;
        }
    }

    public static class ObjectFactory
    {
        // Takes a spawned object out of the game: an orbit object is killed, anything else destroyed.
        public static void DestroyCloneStarObject(Component cloneStarObject)
        {
            if (cloneStarObject == null)
            {
                return;
            }
            if (cloneStarObject is OrbitObject orbitObject)
            {
                orbitObject.Kill();
            }
            else
            {
                UnityEngine.Object.Destroy(cloneStarObject.gameObject);
            }
        }
    }

    // Spawns asset objects for everyone.
    public class PrefabSpawnerSync : MonoBehaviourPun
    {
        static PrefabSpawnerSync instance;
        public static PrefabSpawnerSync Instance
        {
            get => instance != null ? instance : (instance = FindObjectOfType<PrefabSpawnerSync>());
            set => instance = value;
        }

        public AbstractCloneStarObject SpawnCloneStarObject(GUIDUnion assetGuid, Vector3 position, Quaternion rotation)
        {
            AbstractCloneStarObject prefab = CloneStarObjectContainer.Instance.GetAssetDefById(assetGuid, false)?.Asset;
            if (prefab == null)
            {
                return null;
            }
            AbstractCloneStarObject spawned = UnityEngine.Object.Instantiate(prefab, position, rotation);
            spawned.gameObject.SetActive(true);
            return spawned;
        }
    }
}

namespace CG.Utils
{
    public interface IBaseObject
    {
    }
}
