// Plain stand-in for the game's asset registry (ResourceAssets), written from the plug-in's calls; not the game's code.
// Containers are plain registries: they hold the defs that were added to them (Add / the host's part).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using CG;
using CG.Client.UserData;
using CG.Objects;
using Client.Player.Interactions;
using Gameplay.Quests;
using Photon.Pun;
using UnityEngine;

namespace ResourceAssets
{
    /// <summary>
    /// Keeps game assets in per-type registries keyed by GUIDUnion. Each container type has one
    /// lazily created static instance holding a list of defs: adding a def first removes any def
    /// with the same id, and lookups search that list in order, giving null or false when nothing
    /// matches. Refs resolve their asset through these containers. Ship loadouts are split into
    /// unlocked and locked by comparing the rank each one needs, read from the unlock container,
    /// with the highest integer rank found in the Photon room's player properties. The runtime
    /// register keeps mods and assets in dictionaries and reports as required only those whose
    /// effect is CurrentSessionOnly or VersionChange. Whether a session counts as modded depends on
    /// being in a room and on whether this client is the master client.
    /// </summary>
    public interface IResourceAssetContextInfo
    {
        Sprite Icon { get; }
        string HeaderText { get; }
    }

    // One registered asset: its id, the asset itself and its texts.
    public class ResourceAssetDef<TAsset> where TAsset : class
    {
        public GUIDUnion AssetGuid;
        public TAsset Asset;
        public ContextInfo ContextInfo;

        public bool IsNull => AssetGuid.IsNull;
    }

    public interface IResourceAssetContainer
    {
        bool HasItem(GUIDUnion guid);
    }

    public class ResourceAssetContainer<TContainer, TAsset, TDef> : IResourceAssetContainer
        where TContainer : ResourceAssetContainer<TContainer, TAsset, TDef>, new()
        where TAsset : class
        where TDef : ResourceAssetDef<TAsset>, new()
    {
        static TContainer instance;

        public static TContainer Instance
        {
            get => instance ??= new TContainer();
            set => instance = value;
        }

        readonly List<TDef> defs = new List<TDef>();

        public List<TDef> AssetDescriptions => defs;

        // Adds (or replaces) the def with the same id.
        public TDef Add(TDef def)
        {
            defs.RemoveAll(d => d.AssetGuid == def.AssetGuid);
            defs.Add(def);
            return def;
        }

        public TDef Add(GUIDUnion guid, TAsset asset, ContextInfo context = null)
        {
            return Add(new TDef { AssetGuid = guid, Asset = asset, ContextInfo = context });
        }

        public bool HasItem(GUIDUnion guid) => defs.Any(d => d.AssetGuid == guid);

        public TDef GetItem(GUIDUnion guid) => defs.FirstOrDefault(d => d.AssetGuid == guid);

        // Null when the id isn't registered (the flag only says whether the game would log that).
        public TDef GetAssetDefById(GUIDUnion guid, bool logErrors = true) => GetItem(guid);

        public bool TryGetByGuid(GUIDUnion guid, ref TDef def)
        {
            TDef found = GetItem(guid);
            if (found == null)
            {
                return false;
            }
            def = found;
            return true;
        }

        public IResourceAssetContextInfo GetContext(GUIDUnion guid) => GetItem(guid)?.ContextInfo;
    }

    // A container with a default entry.
    public class DefaultableResourceAssetContainer<TContainer, TAsset, TDef> : ResourceAssetContainer<TContainer, TAsset, TDef>
        where TContainer : DefaultableResourceAssetContainer<TContainer, TAsset, TDef>, new()
        where TAsset : class
        where TDef : ResourceAssetDef<TAsset>, new()
    {
        public GUIDUnion DefaultGuid;

        public TDef GetDefault() => GetItem(DefaultGuid) ?? AssetDescriptions.FirstOrDefault();
    }

    // A reference to a ScriptableObject asset by id.
    public class ScriptableObjectRef
    {
        public GUIDUnion AssetGuid;

        public ScriptableObjectRef(GUIDUnion guid)
        {
            AssetGuid = guid;
        }

        public bool IsNull => AssetGuid.IsNull;

        public ScriptableObject Asset => IsNull ? null : ScriptableObjectContainer.Instance.GetAssetDefById(AssetGuid, false)?.Asset;
    }

    // A reference to a clone star object (ship, carryable, prefab) by id.
    public class CloneStarObjectRef
    {
        public GUIDUnion AssetGuid;

        public CloneStarObjectRef(GUIDUnion guid)
        {
            AssetGuid = guid;
        }

        public bool IsNull => AssetGuid.IsNull;

        public AbstractCloneStarObject Asset =>
            IsNull ? null : CloneStarObjectContainer.Instance.GetAssetDefById(AssetGuid, false)?.Asset;

        // Whether the object was made from the asset this refers to.
        public bool IsInstanceOf(AbstractCloneStarObject obj) => obj != null && !IsNull && obj.assetGuid == AssetGuid;
    }

    // A reference to a carryable by id.
    public class CarryableRef : CloneStarObjectRef
    {
        public CarryableRef(GUIDUnion guid) : base(guid)
        {
        }
    }

    public class ScriptableObjectDef : ResourceAssetDef<ScriptableObject>
    {
    }

    public class ScriptableObjectContainer : ResourceAssetContainer<ScriptableObjectContainer, ScriptableObject, ScriptableObjectDef>
    {
    }

    public class CloneStarObjectDef : ResourceAssetDef<AbstractCloneStarObject>
    {
    }

    // Ship loadouts.
    public class ShipLoadoutData : ScriptableObject
    {
        public ShipLoadout ShipLoadout;
    }

    public class ShipLoadoutDataDef : ResourceAssetDef<ShipLoadoutData>
    {
        public GUIDUnion ShipGuid;
        public ContextInfo ShipContextInfo;
    }

    public class ShipLoadoutDataContainer : DefaultableResourceAssetContainer<ShipLoadoutDataContainer, ShipLoadoutData, ShipLoadoutDataDef>
    {
        public List<CloneStarObjectRef> Ships = new List<CloneStarObjectRef>();

        public List<ShipLoadoutDataDef> GetUnlockedShipDefinitionsFromHighestRankPlayer()
        {
            int rank = HighestRank();
            return AssetDescriptions.Where(d => RankNeeded(d) <= rank).ToList();
        }

        public List<ShipLoadoutDataDef> GetLockedShipDefinitionsFromHighestRankPlayer()
        {
            int rank = HighestRank();
            return AssetDescriptions.Where(d => RankNeeded(d) > rank).ToList();
        }

        static int RankNeeded(ShipLoadoutDataDef def)
        {
            UnlockItemDef unlock = UnlockContainer.Instance.GetAssetDefById(def.AssetGuid, false);
            return unlock != null && unlock.UnlockOptions != null ? unlock.UnlockOptions.RankRequirement : 0;
        }

        // The highest player rank in the room ("RP_PR" player property), 0 outside a room.
        static int HighestRank()
        {
            int best = 0;
            if (PhotonNetwork.PlayerList == null)
            {
                return best;
            }
            foreach (var player in PhotonNetwork.PlayerList)
            {
                if (player != null && player.CustomProperties != null
                    && player.CustomProperties.TryGetValue("RP_PR", out object rank) && rank is int r && r > best)
                {
                    best = r;
                }
            }
            return best;
        }
    }

    // Carryables and what the fabricator sells.
    public enum PurchasableItemSubCategory
    {
        None,
        Gadgets,
        MiscGear,
    }

    public enum CraftMethod
    {
        None,
        Fabricator,
        FromResources,
    }

    public enum RarityType
    {
        Common,
        Uncommon,
        Rare,
        Epic,
        Legendary,
        Mythic,
    }

    public class ResourceCurrency
    {
        public ResourceType Type;
        public int Amount;

        public ResourceCurrency(ResourceType type, int amount)
        {
            Type = type;
            Amount = amount;
        }
    }

    public class CraftingRules
    {
        public CraftMethod CraftingMethod;
        public ResourceCurrency Creation;
        public bool CanBeRecycled;
        public ResourceCurrency Recycle;
    }

    public class CarryableDef : ResourceAssetDef<CarryableObject>
    {
        public PurchasableItemSubCategory PurchaseCategory;

        public void SetPurchaseCategory(PurchasableItemSubCategory category)
        {
            PurchaseCategory = category;
        }
    }

    public class CarryableContainer : ResourceAssetContainer<CarryableContainer, CarryableObject, CarryableDef>
    {
    }

    public class CraftableItemDef : ResourceAssetDef<UnityEngine.Object>
    {
        public CraftingRules CraftingRules;

        public void SetCraftingRules(CraftingRules rules)
        {
            CraftingRules = rules;
        }
    }

    public class CraftingDataContainer : ResourceAssetContainer<CraftingDataContainer, UnityEngine.Object, CraftableItemDef>
    {
    }

    // Unlocks.
    public class UnlockItemDef : ResourceAssetDef<UnityEngine.Object>
    {
        public UnlockOptions UnlockOptions;
        public RarityType rarity;
    }

    public class UnlockContainer : ResourceAssetContainer<UnlockContainer, UnityEngine.Object, UnlockItemDef>
    {
        // The unlocks whose asset belongs to the category's container and that the criteria unlock
        // between the two ranks (inclusive).
        public List<UnlockItemDef> GetUnlocksInCategory(IResourceAssetContainer category, int minRank, int maxRank,
            UnlockCriteriaType criteria, bool includeHidden)
        {
            return AssetDescriptions.Where(d => d.UnlockOptions != null
                && d.UnlockOptions.UnlockCriteria == criteria
                && d.UnlockOptions.RankRequirement >= minRank && d.UnlockOptions.RankRequirement <= maxRank
                && (category == null || category.HasItem(d.AssetGuid))).ToList();
        }
    }

    public class AlloyReward : ScriptableObject
    {
        public int Alloys;
    }

    public class AlloyRewardDef : ResourceAssetDef<AlloyReward>
    {
    }

    public class AlloyRewardContainer : ResourceAssetContainer<AlloyRewardContainer, AlloyReward, AlloyRewardDef>
    {
    }

    // Quests.
    public class QuestAssetDef : ResourceAssetDef<QuestAsset>
    {
    }

    public class QuestAssetContainer : ResourceAssetContainer<QuestAssetContainer, QuestAsset, QuestAssetDef>
    {
    }

    // Progress trackers (metaquests, metrics, achievements) that can be switched off.
    public class TrackedProgressAsset : ScriptableObject
    {
        public bool IsActive { get; private set; } = true;

        public void Activate()
        {
            IsActive = true;
        }

        public void Deactivate()
        {
            IsActive = false;
        }
    }

    public class MetaquestAsset : TrackedProgressAsset
    {
    }

    public class TrackedMetricAsset : TrackedProgressAsset
    {
    }

    public class AchievementAsset : TrackedProgressAsset
    {
    }

    public class MetaquestDef : ResourceAssetDef<MetaquestAsset>
    {
    }

    public class MetaquestContainer : ResourceAssetContainer<MetaquestContainer, MetaquestAsset, MetaquestDef>
    {
    }

    public class TrackedMetricDef : ResourceAssetDef<TrackedMetricAsset>
    {
    }

    public class TrackedMetricContainer : ResourceAssetContainer<TrackedMetricContainer, TrackedMetricAsset, TrackedMetricDef>
    {
    }

    public class AchievementDef : ResourceAssetDef<AchievementAsset>
    {
    }

    public class AchievementContainer : ResourceAssetContainer<AchievementContainer, AchievementAsset, AchievementDef>
    {
    }

    // Default assets the game falls back on.
    public class DefaultAssetTable
    {
        public CloneStarObjectRef DefaultCarePackageAsset = new CloneStarObjectRef(GUIDUnion.Empty());
        public CarryableRef DefaultHomunculus = new CarryableRef(GUIDUnion.Empty());
    }

    // Mods and runtime-registered assets, and what a session requires of the players who join it.
    public enum SessionModificationEffect
    {
        None,
        NoEffect,
        CurrentSessionOnly,
        VersionChange,
    }

    public class RuntimeAssetInfo
    {
        public string Name;
        public string DisplayName;
    }

    public class RuntimeAssetsRegister
    {
        static RuntimeAssetsRegister instance;

        public static RuntimeAssetsRegister Instance
        {
            get => instance ??= new RuntimeAssetsRegister();
            set => instance = value;
        }

        public class Entry
        {
            public GUIDUnion Guid;
            public UnityEngine.Object Asset;
            public SessionModificationEffect Effect;
            public RuntimeAssetInfo Info;
        }

        public readonly Dictionary<GUIDUnion, Entry> Assets = new Dictionary<GUIDUnion, Entry>();
        public readonly Dictionary<GUIDUnion, Entry> ExternalMods = new Dictionary<GUIDUnion, Entry>();

        public bool HasAsset(GUIDUnion guid) => Assets.ContainsKey(guid);

        public UnityEngine.Object GetAsset(GUIDUnion guid) => Assets.TryGetValue(guid, out Entry entry) ? entry.Asset : null;

        public void RegisterAsset(GUIDUnion guid, UnityEngine.Object asset, SessionModificationEffect effect, RuntimeAssetInfo info = null)
        {
            Assets[guid] = new Entry { Guid = guid, Asset = asset, Effect = effect, Info = info };
        }

        public void RegisterExternalMod(GUIDUnion guid, SessionModificationEffect effect, RuntimeAssetInfo info)
        {
            ExternalMods[guid] = new Entry { Guid = guid, Effect = effect, Info = info };
        }

        public List<GUIDUnion> GetRegisteredModIds() => ExternalMods.Keys.ToList();

        // What joiners must have: every entry whose effect changes the session.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Dictionary<GUIDUnion, SessionModificationEffect> GetRequiredExternalMods() => Required(ExternalMods);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Dictionary<GUIDUnion, SessionModificationEffect> GetRequiredAssets() => Required(Assets);

        static Dictionary<GUIDUnion, SessionModificationEffect> Required(Dictionary<GUIDUnion, Entry> entries)
        {
            var result = new Dictionary<GUIDUnion, SessionModificationEffect>();
            foreach (Entry entry in entries.Values)
            {
                if (entry.Effect == SessionModificationEffect.CurrentSessionOnly || entry.Effect == SessionModificationEffect.VersionChange)
                {
                    result[entry.Guid] = entry.Effect;
                }
            }
            return result;
        }
    }

    public static class ModdingUtils
    {
        public static bool SessionModRegistered { get; private set; }

        public static void RegisterSessionMod()
        {
            SessionModRegistered = true;
        }

        // In a room, the host's session is modded when it runs a session mod or requires mods or
        // assets; a guest's when the session lists external mods.
        public static bool IsCurrentSessionModded()
        {
            if (!PhotonNetwork.InRoom)
            {
                return false;
            }
            if (PhotonNetwork.IsMasterClient)
            {
                var register = RuntimeAssetsRegister.Instance;
                return SessionModRegistered || register.GetRequiredExternalMods().Count > 0 || register.GetRequiredAssets().Count > 0;
            }
            GameSession session = GameSessionManager.ActiveSession;
            return session != null && session.ExternalMods != null && session.ExternalMods.Count > 0;
        }
    }
}

// The game's data tables (one instance per table type).
public class DataTable<T> where T : class, new()
{
    static T instance;

    public static T Instance
    {
        get => instance ??= new T();
        set => instance = value;
    }
}
