// Plain stand-in for the game's enemy director and mission difficulty (Gameplay.NPC.AI,
// Gameplay.MissionDifficulty), written from the plug-in's calls; not the game's code.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CG.Game.Scenarios.Actions;
using CG.Space;
using Photon.Pun;
using ResourceAssets;
using ToolClasses;
using UnityEngine;

namespace Gameplay.NPC.AI
{
    // What a spawner sends and how much of it: its tag, its budget and what each unit costs.
    public class SpawnerProfile : ScriptableObject
    {
        public GUIDUnion Tag;
        public float TargetIntensity = 1f;
        public float MaxIntensity = 1f;
        public float UnitIntensity = 1f;
    }

    // One spawner of the director: the units it tracks and the budget they use.
    public class Spawner
    {
        private float currentIntensity;
        private List<OrbitObject> trackedUnits = new List<OrbitObject>();

        public Spawner(SpawnerProfile profile)
        {
            Profile = profile;
        }

        public SpawnerProfile Profile { get; }
        public SpawnHandle SpawnHandle { get; set; }
        public GUIDUnion Tag => Profile != null ? Profile.Tag : GUIDUnion.Empty();
        public float TargetIntensity => Profile != null ? Profile.TargetIntensity : 0f;
        public float MaxIntensity => Profile != null ? Profile.MaxIntensity : 0f;

        public float CurrentIntensity
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => currentIntensity;
        }

        public void Track(OrbitObject unit)
        {
            if (unit != null && !trackedUnits.Contains(unit))
            {
                trackedUnits.Add(unit);
            }
        }

        // Lets go of units that are gone (their share of the budget comes back), then sends new units
        // to the spawn handle while the budget has room for them.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DirectorTick()
        {
            float unit = Profile != null ? Profile.UnitIntensity : 1f;
            int gone = trackedUnits.RemoveAll(u => u == null || u.IsDestroyed || u.DestroyRequested);
            currentIntensity -= gone * unit;
            while (SpawnHandle != null && unit > 0f && currentIntensity + unit <= TargetIntensity)
            {
                var spawned = new GameObject("Enemy").AddComponent<CG.Space.SpaceCraft>();
                spawned.transform.position = SpawnHandle.Position;
                SpawnHandle.Sector?.AddOrbitObject(spawned);
                trackedUnits.Add(spawned);
                currentIntensity += unit;
            }
        }
    }

    // The enemy director: the spawners of the active sector, ticked in turn.
    public class AIDirector : Singleton<AIDirector>
    {
        public float TickSeconds = 1f;

        // The mission's difficulty, read from the game's table.
        public Gameplay.MissionDifficulty.DifficultyState Difficulty { get; set; }

        private readonly List<Spawner> spawners = new List<Spawner>();
        private float nextTick;

        public IReadOnlyList<Spawner> Spawners => spawners;

        public Spawner CreateSpawner(SpawnerProfile profile)
        {
            if (profile == null)
            {
                return null;
            }
            Spawner spawner = new Spawner(profile);
            spawners.Add(spawner);
            return spawner;
        }

        // The spawner with this tag; one not yet given a spawn handle only when includeInactive is set.
        public Spawner GetSpawner(ScriptableObjectRef tag, bool includeInactive)
        {
            if (tag == null)
            {
                return null;
            }
            foreach (Spawner spawner in spawners)
            {
                if (spawner.Tag == tag.AssetGuid && (includeInactive || spawner.SpawnHandle != null))
                {
                    return spawner;
                }
            }
            return null;
        }

        public void SetSpawnerSpawnHandle(ScriptableObjectRef tag, SpawnHandle handle)
        {
            Spawner spawner = GetSpawner(tag, true);
            if (spawner != null)
            {
                spawner.SpawnHandle = handle;
            }
        }

        public void DestroySpawner(ScriptableObjectRef tag)
        {
            Spawner spawner = GetSpawner(tag, true);
            if (spawner != null)
            {
                spawners.Remove(spawner);
            }
        }

        private void Update()
        {
            if (!PhotonNetwork.IsMasterClient || Time.time < nextTick)
            {
                return;
            }
            nextTick = Time.time + TickSeconds;
            foreach (Spawner spawner in spawners.ToArray())
            {
                spawner.DirectorTick();
            }
        }
    }
}

namespace Gameplay.MissionDifficulty
{
    // One row of the difficulty table: the settings for a number of players.
    public class DifficultyPlayerCountSetup
    {
        public int playerCount;
        public float spawnGroupAmountMultiplier = 1f;
    }

    public class DifficultyPlayerCountTable : ScriptableObject
    {
        public List<DifficultyPlayerCountSetup> setups = new List<DifficultyPlayerCountSetup>();

        // The row for exactly this many players, or none.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public DifficultyPlayerCountSetup GetConfig(int playerCount)
        {
            foreach (DifficultyPlayerCountSetup setup in setups)
            {
                if (setup != null && setup.playerCount == playerCount)
                {
                    return setup;
                }
            }
            return null;
        }
    }

    // The running mission's difficulty, read from the table for the room's players.
    public class DifficultyState
    {
        public DifficultyPlayerCountTable Table;

        public int PlayerCount => PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.PlayerCount : 1;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetSpawnGroupAmountMultiplier()
        {
            DifficultyPlayerCountSetup setup = Table != null ? Table.GetConfig(PlayerCount) : null;
            return setup != null ? setup.spawnGroupAmountMultiplier : 1f;
        }
    }
}
