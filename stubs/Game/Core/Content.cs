// Plain stand-in for the game's own content that it registers while loading (ship loadouts, the
// homunculus kinds, carryables and salvage, sectors and solar systems), written from the plug-in's
// calls; not the game's code or data.
using CG.Objects;
using CG.Space;
using Client.Player.Interactions;
using Photon.Pun;
using ResourceAssets;
using UnityEngine;

namespace CG.Game
{
    public static class GameContent
    {
        // Two ship loadouts (the first is the default), each with its own homunculus kind (the first is the default).
        public static readonly GUIDUnion LoadoutA = new GUIDUnion("5a0000015a0000015a0000015a000001");
        public static readonly GUIDUnion LoadoutB = new GUIDUnion("5a0000025a0000025a0000025a000002");
        public static readonly GUIDUnion HomunculusA = new GUIDUnion("40000001400000014000000140000001");
        public static readonly GUIDUnion HomunculusB = new GUIDUnion("40000002400000024000000240000002");

        // The Data Shard carryable.
        public static readonly GUIDUnion DataShard = new GUIDUnion("d2427729f742ec04d98aa89b0575e9e0");

        // Salvage and supplies that missions place in sectors.
        public static readonly GUIDUnion SuppliesContainer = new GUIDUnion("1faa2a89e1fbe204aa6795d1d39284e4");
        public static readonly GUIDUnion GenericContainer = new GUIDUnion("71d99eb5d27424a42bb5fc15a1510834");
        public static readonly GUIDUnion AmmoContainer = new GUIDUnion("ee5f2badd858fa04abb02fd032d40452");
        public static readonly GUIDUnion PipeWreck = new GUIDUnion("93a24c8bac4cbde4e9bea38df82dfe0e");
        public static readonly GUIDUnion AsteroidBase = new GUIDUnion("d5fc3398f2236f34cb1953f11238e7f0");
        public static readonly GUIDUnion VoidFish = new GUIDUnion("c0d322724a23ac34fb4c3454792d2c38");
        public static readonly GUIDUnion AlloyCluster = new GUIDUnion("8dc9db663aad48142bc22b5114c0d4ca");

        // Sectors: the empty one a run starts in, and the asteroid fields of the solar systems.
        public static readonly GUIDUnion EmptySector = new GUIDUnion("5e0000015e0000015e0000015e000001");
        public static readonly GUIDUnion IceField = new GUIDUnion("1398b9464af249c49898fff513e06a7e");
        public static readonly GUIDUnion LavaField = new GUIDUnion("27679b89574e4424783c34494dba7cef");
        public static readonly GUIDUnion AsteroidField = new GUIDUnion("441af99136f7a654586222e31dbb3f19");
        public static readonly GUIDUnion SurvivalArena = new GUIDUnion("01e307992f03d3f4ea241409c5a5cfd9");

        // The solar systems a run can be in (the first section's).
        public static readonly ScriptableObject[] SolarSystems = new ScriptableObject[3];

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
            AddObject<CarryableObject>(DataShard, "DATA SHARD");
            AddObject<OrbitObject>(SuppliesContainer, "Supplies container");
            AddObject<OrbitObject>(GenericContainer, "Container");
            AddObject<OrbitObject>(AmmoContainer, "Ammo container");
            AddObject<OrbitObject>(PipeWreck, "Pipe wreck");
            AddObject<OrbitObject>(AsteroidBase, "Asteroid base");
            AddObject<OrbitObject>(VoidFish, "VoidFish");
            AddObject<OrbitObject>(AlloyCluster, "Alloy cluster");
            AddSector(EmptySector, "Empty sector", 1);
            AddSector(IceField, "Ice field", 2);
            AddSector(LavaField, "Lava and asteroids", 3);
            AddSector(AsteroidField, "Asteroid field", 4);
            AddSector(SurvivalArena, "Survival arena", 5);
            string[] systems = { "Temperance", "Vigilance", "Bravery" };
            for (int i = 0; i < systems.Length; i++)
            {
                SolarSystems[i] = ScriptableObject.CreateInstance<ScriptableObject>();
                SolarSystems[i].name = systems[i];
            }
        }

        // An object asset (a network object, inactive like a prefab) that the game spawns copies of.
        private static void AddObject<T>(GUIDUnion guid, string name) where T : AbstractCloneStarObject
        {
            var prefab = new GameObject(name);
            prefab.SetActive(false);
            Object.DontDestroyOnLoad(prefab);
            prefab.AddComponent<PhotonView>();
            T asset = prefab.AddComponent<T>();
            asset.assetGuid = guid;
            ContextInfo info = ContextInfo.Create(null, name, "");
            CloneStarObjectContainer.Instance.Add(guid, asset, info);
            if (asset is CarryableObject carryable)
            {
                CarryableContainer.Instance.Add(guid, carryable, info);
            }
        }

        // A sector asset with its environment.
        private static void AddSector(GUIDUnion guid, string name, int environment)
        {
            var sector = ScriptableObject.CreateInstance<Sector>();
            sector.name = name;
            sector.DisplayName = name.ToUpperInvariant();
            sector.EnvironmentObj = new CloneStarObjectRef(new GUIDUnion(0x454e5600, 0, 0, environment));
            ScriptableObjectContainer.Instance.Add(guid, sector);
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
