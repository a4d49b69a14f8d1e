// Plain stand-in for the game's global-namespace character, clone tube, fabricator and progression classes, written from the plug-in's calls; not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CG;
using CG.Game;
using CG.Objects;
using CG.Ship.Modules;
using Gameplay.Atmosphere;
using Gameplay.CompositeWeapons;
using Gameplay.Factory;
using Gameplay.SpacePlatforms;
using Opsive.UltimateCharacterController.Character;
using Opsive.UltimateCharacterController.Character.Abilities;
using Photon.Pun;
using RSG;
using ResourceAssets;
using UI.LoadoutTerminal;
using UnityEngine;

public enum QuestResult
{
    None = 0,
    Victory = 1,
    Defeat = 2
}

public enum ResourceType
{
    Alloys,
    Biomass,
    RepairMaterials
}

public enum ResourceChangeAlloy
{
    Other,
    AtMissionStart,
    AtMissionEnd,
    PlayerBonus,
    PlayerEnteringRoom,
    Fabrication
}

public enum ResourceChangeBiomass
{
    Other,
    AtMissionStart,
    AtMissionEnd,
    PlayerEnteringRoom,
    CloneTubeHealing
}

public interface IEnvironmentalObject
{
}

public interface ILifeform
{
}

public interface IInputActionMapRequest
{
}

public interface IShowCursorSource
{
}

// Unsubscribes everything it holds when disposed.
public class AutoUnsubscribeCollection : IDisposable
{
    private readonly List<Action> unsubscribers = new List<Action>();

    public void Add(Action unsubscribe) => unsubscribers.Add(unsubscribe);

    public void Dispose() => UnsubscribeAll();

    public void UnsubscribeAll()
    {
        foreach (Action unsubscribe in unsubscribers)
        {
            unsubscribe();
        }
        unsubscribers.Clear();
    }
}

// The player's character controller (Opsive locomotion with the game's additions).
public class CustomCharacterLocomotion : UltimateCharacterLocomotion
{
    // A push: moves the character by the force over the frames (mass taken as 1).
    public void AddForce(Vector3 force, int frames, bool scaleByMass)
    {
        transform.position += force * Mathf.Max(1, frames) * Time.fixedDeltaTime;
    }

    public CharacterAtmosphericDataTracker AtmosphereTracker => GetComponent<CharacterAtmosphericDataTracker>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnActivateAbilities(IAbilityActivator activator, bool activate)
    {
    }

    // The character's ship was destroyed: it dies with it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerShipDestroyed()
    {
        var player = GetComponentInParent<CG.Game.Player.Player>();
        if (player != null)
        {
            player.State = CG.Ship.Object.LifeState.Dead;
        }
    }
}

// The character's health as a target of weapons.
public class CustomCharacterHealth : MonoBehaviour, IDamageReceiver
{
    public IDamageable DamageableElement => GetComponentInParent<CG.Game.Player.Player>();


    // The middle of the body, where weapons aim.
    public Vector3 CentralPosition => transform.position + transform.up;
}

// Whether the character is inside a moving platform's inertia zone.
public class CharacterAtmosphericDataTracker : MonoBehaviour
{
    private int gravityZoneMask = ~0;
    public GameObject CollectionPoint;
    public bool InInertiaZone { get; set; }
    public Gameplay.SpacePlatforms.SpacePlatform ConnectedSpacePlatform { get; set; }

    // The room the character is in, if any: the one its collection point (else its feet) is in, kept as it moves.
    public Room Room { get; set; }

    private void Update()
    {
        Room = RoomCollection.RoomAt(CollectionPoint != null ? CollectionPoint.transform.position : transform.position);
    }

    private static readonly Collider[] Hits = new Collider[16];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckForInertiaZones(Vector3? overridePosition = null)
    {
        Vector3 point = overridePosition ?? (CollectionPoint != null ? CollectionPoint.transform.position : transform.position);
        int found = Physics.OverlapSphereNonAlloc(point, InInertiaZone ? 1f : 0.01f, Hits, gravityZoneMask);
        MovingPlatformInertiaZone zone = null;
        for (int i = 0; i < found && zone == null; i++)
        {
            zone = Hits[i] != null ? Hits[i].GetComponentInParent<MovingPlatformInertiaZone>() : null;
        }
        InInertiaZone = zone != null;
        ConnectedSpacePlatform = zone != null ? zone.ConnectedPlatform : null;
        return InInertiaZone;
    }
}

public class GrapplingHookProjectile : MonoBehaviourPun
{
    public bool CanAttractCarryables = true;

    // Flying inside a ship's simulation scene (its hits are on the simulated copies).
    public bool IsBeingSimulated { get; set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryHit(Collider hitCollider)
    {
    }
}

// A state of a clone tube's state machine.
public abstract class CloneTubeState
{
    public CloneTube CloneTube;

    public virtual void OnEnter(CloneTube cloneTube)
    {
        CloneTube = cloneTube;
    }

    public virtual void OnExit()
    {
    }
}

// Heals the occupant of a clone tube, paid for with the crew's biomass.
public class CloneTubeHealing : CloneTubeState
{
    public int BiomassCost = 1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnEnter(CloneTube cloneTube)
    {
        base.OnEnter(cloneTube);
        if (cloneTube.GetOccupant().IsDead)
        {
            DeductBiomass();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int RemainingBiomass()
    {
        return GameSessionSuppliesManager.Instance.BiomassAmount;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DeductBiomass()
    {
        GameSessionSuppliesManager.Instance.ModifyBiomassCount(-BiomassCost, ResourceChangeBiomass.CloneTubeHealing, GUIDUnion.Empty());
    }
}

// The character's ability of asking for a new clone.
public class ClonetubeRespawn : Ability
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool CanStartAbility()
    {
        CG.Game.Player.Player player = CharacterLocomotion != null ? CharacterLocomotion.GetComponentInParent<CG.Game.Player.Player>() : null;
        return base.CanStartAbility() && player != null && player.IsDead;
    }

    public override void AbilityStarted()
    {
        base.AbilityStarted();
        CG.Game.Player.SpawnSystem.Instance?.RequestSpawn();
    }
}

// The character's ability of flying the ship from a helm (its activator).
public class ControllingHelm : Ability
{
    private Helm _helm;

    public IAbilityActivator AbilityActivator
    {
        get => _helm as IAbilityActivator;
        set => _helm = value as Helm;
    }

    public bool ThrustersActive { get; private set; }

    // The boost key is held or let go.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActiveThrusters(bool active)
    {
        ThrustersActive = active && _helm != null;
    }
}

// The character's ability of lying in a clone tube.
public class InClonetube : Ability
{
    public CloneTube ActiveClonetube { get; set; }
}

// A fabricator's shop and its printing.
public class FabricatorData
{
    private CarryableFactoryLogic logic;
    public CraftData CraftingData;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public FabricatorData(CarryableFactoryLogic logic, CraftData craftingData)
    {
        this.logic = logic;
        CraftingData = craftingData;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanPrint(PurchasableItem item)
    {
        return item != null && item.IsUnlocked && GameSessionSuppliesManager.Instance.AlloyAmount >= item.CraftingRules.Creation.Amount;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PrintNow(PurchasableItem item)
    {
        int cost = item.CraftingRules.Creation.Amount;
        if (GameSessionSuppliesManager.Instance.AlloyAmount < cost)
        {
            return;
        }
        GameSessionSuppliesManager.Instance.ModifyAlloyCount(-cost, ResourceChangeAlloy.Fabrication, item.Guid);
    }
}

// The items a fabricator offers, by asset id.
public class CraftData
{
    public readonly Dictionary<GUIDUnion, PurchasableItem> Craftables = new Dictionary<GUIDUnion, PurchasableItem>();
    public Action OnShopUpdated;

    public bool TryAddItem(GUIDUnion guid)
    {
        CraftableItemDef def = CraftingDataContainer.Instance.GetAssetDefById(guid, false);
        if (def == null || Craftables.ContainsKey(guid))
        {
            return false;
        }
        AddCraftableAsPrintable(def, -1, false);
        SetupCategories();
        OnShopUpdated?.Invoke();
        return true;
    }

    private PurchasableItem AddCraftableAsPrintable(CraftableItemDef def, int index, bool unlocked)
    {
        var item = new PurchasableItem(def) { IsUnlocked = unlocked };
        Craftables[def.AssetGuid] = item;
        return item;
    }

    private void SetupCategories()
    {
    }
}

// All clone star objects (ships, carryables, prefabs) by asset id.
public class CloneStarObjectContainer : ResourceAssetContainer<CloneStarObjectContainer, AbstractCloneStarObject, CloneStarObjectDef>
{
}

// Makes the session the next one to play; LoadLobbyData gives the hub's.
public class GameSessionLoadPromise
{
    public GameSession Session { get; }

    // The saved run it continues, if any.
    public PreservedGameSession Preserved { get; }

    public GameSessionLoadPromise(GameSession session, PreservedGameSession preserved = null)
    {
        Session = session;
        Preserved = preserved;
    }

    public static GameSessionLoadPromise LoadLobbyData() => new GameSessionLoadPromise(CG.Game.Loading.GameLoading.NewSession(true));
}

public class PlayerMetricTracker : MonoBehaviour
{
    private bool progressSubmitted;
    public bool TrackersActive { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActivateTrackers()
    {
        TrackersActive = true;
        progressSubmitted = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FinalizeTrackers()
    {
        if (progressSubmitted)
        {
            return;
        }
        progressSubmitted = true;
        TrackersActive = false;
    }
}

// Unlocks codex entries for data shards.
public class RewardPoolItemUnlocker : MonoBehaviour
{
    public readonly List<GUIDUnion> Unlocked = new List<GUIDUnion>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DataShardsSocketOnAcquireCarryable(CarryableObject carryable)
    {
        if (carryable != null)
        {
            OnHostUnlockedReward(carryable.assetGuid.AsIntArray());
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHostUnlockedReward(int[] rewardGuid)
    {
        Unlocked.Add(new GUIDUnion(rewardGuid));
    }
}

public class SteamPlayerAchievementsSync
{
    public readonly HashSet<string> Completed = new HashSet<string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetAchievementComplete(string achievementId) => Completed.Add(achievementId);
}

// The game's wrapper of the Photon connection.
public class PhotonService : ToolClasses.PunSingleton<PhotonService>
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnCreatedRoom()
    {
    }

    public const int GameRoomSize = 6;

    // Creates a room of the game's six players under a new unique name (the name players see is set
    // apart, SetCurrentRoomName); resolves once this client is in it.
    public IPromise CreateRoom(bool isPrivate, bool isVisible)
    {
        try
        {
            Photon.Realtime.Room room = PhotonHost.CreateRoom(Guid.NewGuid().ToString("N"), GameRoomSize);
            room.IsVisible = isVisible && !isPrivate;
            return Promise.Resolved();
        }
        catch (Exception e)
        {
            return Promise.Rejected(e);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCurrentRoomPlayerLimit(int limit)
    {
        if (PhotonNetwork.CurrentRoom != null)
        {
            PhotonNetwork.CurrentRoom.MaxPlayers = limit;
        }
    }

    public void SetCurrentRoomName(string name)
    {
        if (PhotonNetwork.CurrentRoom != null)
        {
            var properties = new ExitGames.Client.Photon.Hashtable { ["R_Name"] = name };
            PhotonNetwork.CurrentRoom.SetCustomProperties(properties);
        }
    }
}
