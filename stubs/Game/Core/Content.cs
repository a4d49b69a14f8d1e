// Plain stand-in for the game's own content that it registers while loading (ship loadouts, the
// homunculus kinds), written from the plug-in's calls; not the game's code or data.
using Client.Player.Interactions;
using ResourceAssets;

namespace CG.Game
{
    public static class GameContent
    {
        // Two ship loadouts (the first is the default), each with its own homunculus kind (the first is the default).
        public static readonly GUIDUnion LoadoutA = new GUIDUnion("5a0000015a0000015a0000015a000001");
        public static readonly GUIDUnion LoadoutB = new GUIDUnion("5a0000025a0000025a0000025a000002");
        public static readonly GUIDUnion HomunculusA = new GUIDUnion("40000001400000014000000140000001");
        public static readonly GUIDUnion HomunculusB = new GUIDUnion("40000002400000024000000240000002");

        public static bool Loaded { get; private set; }

        // Runs once, while the game loads.
        public static void Load()
        {
            if (Loaded)
            {
                return;
            }
            Loaded = true;
            AddLoadout(LoadoutA, "STAND-IN SHIP A", HomunculusA);
            AddLoadout(LoadoutB, "STAND-IN SHIP B", HomunculusB);
            ShipLoadoutDataContainer.Instance.DefaultGuid = LoadoutA;
            DataTable<DefaultAssetTable>.Instance.DefaultHomunculus = new CarryableRef(HomunculusA);
            // The starting alloys a player's rank unlocks: 10 more at each of ranks 1 to 5.
            for (int rank = 1; rank <= 5; rank++)
            {
                var reward = UnityEngine.ScriptableObject.CreateInstance<AlloyReward>();
                reward.Alloys = 10;
                var id = new GUIDUnion(0x41520000, rank, 0, 0);
                AlloyRewardContainer.Instance.Add(id, reward);
                UnlockContainer.Instance.Add(new UnlockItemDef { AssetGuid = id, Asset = reward,
                    UnlockOptions = new CG.Client.UserData.UnlockOptions { UnlockCriteria = CG.Client.UserData.UnlockCriteriaType.PlayerRank, RankRequirement = rank } });
            }
        }

        private static void AddLoadout(GUIDUnion guid, string name, GUIDUnion homunculus)
        {
            var data = UnityEngine.ScriptableObject.CreateInstance<ShipLoadoutData>();
            data.name = name;
            data.ShipLoadout = new ShipLoadout { ShipGuid = guid, HomunculusOverride = new CarryableRef(homunculus) };
            ContextInfo info = ContextInfo.Create(null, name, "");
            ShipLoadoutDataContainer.Instance.Add(new ShipLoadoutDataDef { AssetGuid = guid, Asset = data, ContextInfo = info, ShipGuid = guid, ShipContextInfo = info });
        }
    }
}
