// Plain stand-in for the game's client quest parts (CG.Client.Quests.*, sector twists, CG.Client.Utils),
// written from the plug-in's calls; not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CG.Client.Utils;
using CG.Game;
using CG.Ship.Modules;
using CG.Space;
using Photon.Pun;
using UnityEngine;

namespace CG.Client.Utils
{
    // A reference to a C# class by its full name, e.g. the module type a twist acts on.
    [Serializable]
    public class CsObjectReference
    {
        public string TypeName;

        public CsObjectReference()
        {
        }

        public CsObjectReference(Type type)
        {
            TypeName = type != null ? type.FullName : null;
        }

        // True when the object is of the referenced class or derives from it.
        public bool Matches(object value)
        {
            for (Type type = value != null ? value.GetType() : null; type != null; type = type.BaseType)
            {
                if (type.FullName == TypeName)
                {
                    return true;
                }
            }
            return false;
        }
    }
}

namespace CG.Client.Quests.Behaviours
{
    // The hub's ready-room zone: the chairs the crew sit in to start a quest.
    public class QuestStartZone : MonoBehaviour
    {
        public TakeoverChair[] takeoverChairs = new TakeoverChair[0];
        private Gameplay.Quests.QuestStartProcess process;

        private void Start()
        {
            process = GetComponent<Gameplay.Quests.QuestStartProcess>();
            if (process != null)
            {
                process.CountdownFinished += StartQuest;
            }
        }

        // Every frame the countdown hears how many players sit in the zone's chairs.
        private void Update()
        {
            if (process == null)
            {
                return;
            }
            int playersInZoneCount = 0;
            foreach (TakeoverChair chair in takeoverChairs ?? new TakeoverChair[0])
            {
                if (chair != null && chair.IsTaken)
                {
                    playersInZoneCount++;
                }
            }
            process.UpdateQuestProcess(ref playersInZoneCount);
        }

        // The countdown ran out: the host starts the chosen quest.
        private void StartQuest()
        {
            Gameplay.Hub.HubQuestManager hub = Gameplay.Hub.HubQuestManager.Instance;
            if (PhotonNetwork.IsMasterClient && hub != null)
            {
                hub.StartQuest(hub.SelectedQuest, hub.QuestStartType, hub.QuestSeed, hub.ChallengeSeed);
            }
        }
    }
}

namespace CG.Client.Quests.SectorTwists
{
    // A reference to a sector twist asset by its guid.
    [Serializable]
    public class SectorTwistRef
    {
        public GUIDUnion AssetGuid;
    }

    // Applies the twist's modifier to the player ship, and takes it off again.
    public class ApplyPlayerShipModifier : MonoBehaviour
    {
        public readonly List<PlayerControlledShip> ModifiedShips = new List<PlayerControlledShip>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RunModifierToPlayerShip()
        {
            PlayerControlledShip ship = PlayerShip();
            if (ship != null && !ModifiedShips.Contains(ship))
            {
                ModifiedShips.Add(ship);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemovePlayerShipModifier()
        {
            PlayerControlledShip ship = PlayerShip();
            if (ship != null)
            {
                ModifiedShips.Remove(ship);
            }
        }

        internal static PlayerControlledShip PlayerShip()
        {
            ClientGame game = ClientGame.Current;
            return game != null ? game.PlayerShip : null;
        }
    }

    // A heat pulse on the player ship while the twist lasts.
    public class ScorchingPulse : MonoBehaviour
    {
        public readonly List<PlayerControlledShip> ModifiedShips = new List<PlayerControlledShip>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RunModifierToPlayerShip()
        {
            PlayerControlledShip ship = ApplyPlayerShipModifier.PlayerShip();
            if (ship != null && !ModifiedShips.Contains(ship))
            {
                ModifiedShips.Add(ship);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemovePlayerShipModifier()
        {
            PlayerControlledShip ship = ApplyPlayerShipModifier.PlayerShip();
            if (ship != null)
            {
                ModifiedShips.Remove(ship);
            }
        }
    }

    // Puts every module of one type on the player ship out of action while the twist lasts.
    public class ModuleDisabler : MonoBehaviour
    {
        public CsObjectReference moduleTarget;
        public readonly List<CellModule> Disabled = new List<CellModule>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DeactivateAllModulesOfType() => SetMalfunction(true);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnDisable() => SetMalfunction(false);

        // Turns the malfunction of the target modules on the player ship on or off, and keeps the list of them.
        private void SetMalfunction(bool on)
        {
            PlayerControlledShip ship = ApplyPlayerShipModifier.PlayerShip();
            if (ship == null || moduleTarget == null)
            {
                return;
            }
            foreach (CellModule module in ship.GetModules(moduleTarget))
            {
                VFX.MalfunctionEffect effect = module != null ? module.GetComponent<VFX.MalfunctionEffect>() : null;
                if (effect != null)
                {
                    effect.ToggleMalfunctionEffect(on);
                }
                if (!on)
                {
                    Disabled.Remove(module);
                }
                else if (module != null && !Disabled.Contains(module))
                {
                    Disabled.Add(module);
                }
            }
        }
    }

    // Interference: switches systems of the player ship and gives it defects.
    public class Interference : MonoBehaviour
    {
        public readonly List<PlayerControlledShip> ToggledShips = new List<PlayerControlledShip>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ToggleRandomSystem()
        {
            PlayerControlledShip ship = ApplyPlayerShipModifier.PlayerShip();
            if (ship != null)
            {
                ToggledShips.Add(ship);
            }
        }

        // Only the owner of the twist's network view rolls the defect.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ActivateRandomDefect()
        {
            PhotonView view = GetComponent<PhotonView>();
            if (view != null && !view.IsMine)
            {
                return;
            }
            PlayerControlledShip ship = ApplyPlayerShipModifier.PlayerShip();
            Gameplay.Defects.PlayerShipDefectDamageController defects = ship != null
                ? ship.GetComponent<Gameplay.Defects.PlayerShipDefectDamageController>()
                : null;
            if (defects != null)
            {
                defects.ActivateRandomDefect();
            }
        }
    }

    // Drops asteroids around the player ship.
    public class AsteroidRain : MonoBehaviour
    {
        public readonly List<PlayerControlledShip> SpawnedAt = new List<PlayerControlledShip>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnAsteroid()
        {
            PlayerControlledShip ship = ApplyPlayerShipModifier.PlayerShip();
            if (ship != null)
            {
                SpawnedAt.Add(ship);
            }
        }
    }

    // Spawns its configured objects near the player ship and tracks them.
    public class NearPlayerSpawner : MonoBehaviour
    {
        public SpawnedObjectTracker tracker = new SpawnedObjectTracker();
        public readonly List<PlayerControlledShip> SpawnedAt = new List<PlayerControlledShip>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnConfiguredObjects()
        {
            PlayerControlledShip ship = ApplyPlayerShipModifier.PlayerShip();
            if (ship != null)
            {
                SpawnedAt.Add(ship);
            }
        }

        private void Update()
        {
            if (tracker != null)
            {
                tracker.UpdateTrackedObjects(ApplyPlayerShipModifier.PlayerShip());
            }
        }
    }

    // The objects a spawner made; those too far from the reference object are despawned.
    [Serializable]
    public class SpawnedObjectTracker
    {
        public Queue<OrbitObject> trackedObjects = new Queue<OrbitObject>();
        public float maximumDespawnRange = 1000f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateTrackedObjects(OrbitObject referenceObject)
        {
            if (referenceObject == null)
            {
                return;
            }
            float range = maximumDespawnRange * maximumDespawnRange;
            for (int count = trackedObjects.Count, i = 0; i < count; i++)
            {
                OrbitObject spawned = trackedObjects.Dequeue();
                if (!IsTrackable(spawned))
                {
                    continue;
                }
                if (maximumDespawnRange > 0f && (spawned.WorldPosition - referenceObject.WorldPosition).sqrMagnitude > range)
                {
                    Despawn(spawned);
                }
                else
                {
                    trackedObjects.Enqueue(spawned);
                }
            }
        }

        public static bool IsTrackable(OrbitObject spawned)
        {
            return spawned != null;
        }

        public void Despawn(OrbitObject spawned)
        {
            if (spawned != null)
            {
                UnityEngine.Object.Destroy(spawned.gameObject);
            }
        }
    }
}

// An active sector twist (a storm, a rain of asteroids ...), named by its container guid.
public class SectorTwist : MonoBehaviour
{
    public GUIDUnion ContainerGuid;
}
