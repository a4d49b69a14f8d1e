// Plain stand-in for another BepInEx plug-in that the fleet plug-in links to when it is installed: the ship
// customizer (GUID com.dalvevel.voidcrew.shipcustomizer), written from the fleet plug-in's calls on its API
// (CustomizerLink); not that plug-in's code. Its player builds CUSTOM loadouts out of the game's own ones and gives
// them to ships. Stand-in only (the player's work in the customizer's editor): ShipCustomizerApi.MakeCustom,
// ShipCustomizerApi.SwitchOff.
using System;
using System.Collections.Generic;
using BepInEx;
using Client.Player.Interactions;
using ResourceAssets;
using UnityEngine;

namespace VoidCrewShipCustomizer
{
    [BepInPlugin(Guid, "Ship Customizer", "0.9.0")]
    public class ShipCustomizerPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.dalvevel.voidcrew.shipcustomizer";

        private void Awake()
        {
            Config.Bind("General", "Enabled", true, "Whether CUSTOM loadouts are offered.");
        }
    }

    // What other plug-ins call: the CUSTOM loadouts, which ship wears which, and the parts a rule may name.
    public static class ShipCustomizerApi
    {
        // The version of these calls (a build without them reports 0).
        public static int ApiVersion = 1;

        // A ship (by number) no longer wears its CUSTOM loadout.
        public static event Action<int> ShipCustomCancelled;

        private sealed class Custom
        {
            public ShipLoadoutDataDef Def;
            public ShipLoadoutDataDef Base;
            public int Alloys;
        }

        private static readonly List<Custom> Customs = new List<Custom>();
        private static readonly Dictionary<int, GUIDUnion> Worn = new Dictionary<int, GUIDUnion>();

        // The ship the loadout terminal is set up for (1 = the crew's own).
        public static int TerminalShip { get; private set; } = 1;

        // The CUSTOM loadout each ship wears, by ship number.
        public static IReadOnlyDictionary<int, GUIDUnion> ShipsWearing => Worn;

        // Stand-in only: the player saves a CUSTOM loadout built on one of the game's loadouts, whose parts cost the
        // given alloys.
        public static ShipLoadoutDataDef MakeCustom(ShipLoadoutDataDef stock, string name, int alloys)
        {
            ShipLoadoutData data = ScriptableObject.CreateInstance<ShipLoadoutData>();
            data.name = name;
            data.ShipLoadout = ShipLoadout.FromJObject(stock.Asset.ShipLoadout.AsJObject());
            var def = new ShipLoadoutDataDef
            {
                AssetGuid = new GUIDUnion(0x43555354, stock.ShipGuid.D, 0, Customs.Count + 1),
                Asset = data,
                ShipGuid = stock.ShipGuid,
                ShipContextInfo = stock.ShipContextInfo,
                ContextInfo = ContextInfo.Create(null, name, ""),
            };
            Customs.Add(new Custom { Def = def, Base = stock, Alloys = alloys });
            return def;
        }

        // Stand-in only: the player takes a ship's CUSTOM loadout off it.
        public static void SwitchOff(int ship)
        {
            if (Worn.Remove(ship))
            {
                ShipCustomCancelled?.Invoke(ship);
            }
        }

        private static Custom Find(GUIDUnion loadout) => Customs.Find(c => c.Def.AssetGuid == loadout);

        public static ShipLoadoutDataDef GetDef(GUIDUnion loadout) => Find(loadout)?.Def;

        // The game's loadout a CUSTOM one is built on.
        public static ShipLoadoutDataDef GetStandIn(GUIDUnion loadout) => Find(loadout)?.Base;

        public static void SetTerminalShip(int ship)
        {
            TerminalShip = ship;
        }

        public static string CheckShip(int ship, GUIDUnion loadout, int actor)
        {
            return Find(loadout) != null ? null : "That CUSTOM loadout isn't saved in Ship Customizer.";
        }

        public static string CheckShip2(GUIDUnion loadout, int actor) => CheckShip(2, loadout, actor);

        // The ship wears the loadout when it is a CUSTOM one, and none of its own otherwise.
        public static void SetShip(int ship, GUIDUnion loadout)
        {
            if (Find(loadout) != null)
            {
                Worn[ship] = loadout;
            }
            else
            {
                Worn.Remove(ship);
            }
        }

        public static void SetShip2(GUIDUnion loadout) => SetShip(2, loadout);

        // A copy of the CUSTOM loadout to launch the ship with.
        public static ShipLoadout BuildShip(int ship, GUIDUnion loadout)
        {
            Custom custom = Find(loadout);
            return custom != null ? ShipLoadout.FromJObject(custom.Def.Asset.ShipLoadout.AsJObject()) : null;
        }

        public static ShipLoadout BuildShip2(GUIDUnion loadout) => BuildShip(2, loadout);

        // What the CUSTOM loadout's parts cost, or -1 for a loadout it doesn't know.
        public static int GetShipAlloys(int ship, GUIDUnion loadout)
        {
            Custom custom = Find(loadout);
            return custom != null ? custom.Alloys : -1;
        }

        // The parts a rule may name, "code|CATEGORY|tier|Name": the fabricator's items.
        public static string[] GetRuleOptions()
        {
            var options = new List<string>();
            foreach (CraftableItemDef item in CraftingDataContainer.Instance.AssetDescriptions)
            {
                string name = item.ContextInfo != null ? item.ContextInfo.HeaderText : item.AssetGuid.AsHex();
                options.Add("c:" + item.AssetGuid.AsHex() + "|ITEMS|0|" + name);
            }
            return options.ToArray();
        }
    }
}
