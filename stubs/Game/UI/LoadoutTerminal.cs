// Plain stand-in for the game's loadout terminals (UI.LoadoutTerminal, UI.ShipLoadoutTerminal), written from the plug-in's calls; not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ResourceAssets;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.LoadoutTerminal
{
    // One item a fabricator shop offers.
    public class PurchasableItem
    {
        public CraftableItemDef Def;
        public bool IsUnlocked;
        public bool SharedSessionUnlocked;

        public PurchasableItem(CraftableItemDef def)
        {
            Def = def;
        }

        public GUIDUnion Guid => Def != null ? Def.AssetGuid : GUIDUnion.Empty();

        public CraftingRules CraftingRules => Def != null ? Def.CraftingRules : null;
    }
}

namespace UI.ShipLoadoutTerminal
{
    // The module panel: the loadout on show, and whether it is the one chosen.
    public class ModuleLayout
    {
        public ShipLoadoutDataDef CurrentLoadout { get; private set; }
        public bool IsSelected { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Show(ShipLoadoutDataDef data)
        {
            CurrentLoadout = data;
        }

        public void Selected(bool selected)
        {
            IsSelected = selected;
        }
    }

    // The terminal's list: ships, and the loadouts of the opened ship.
    public class ShipLoadoutList
    {
        public GUIDUnion OpenedShip { get; private set; }
        public GUIDUnion SelectedShip { get; private set; }
        public ShipLoadoutDataDef Picked { get; private set; }
        public ShipLoadoutDataDef SelectedLoadout { get; private set; }

        public event Action<ShipLoadoutDataDef> LoadoutChosen;

        // The loadouts the list shows: those of the opened ship.
        public List<ShipLoadoutDataDef> ShownLoadouts()
        {
            var shown = new List<ShipLoadoutDataDef>();
            foreach (ShipLoadoutDataDef def in ShipLoadoutDataContainer.Instance.AssetDescriptions)
            {
                if (!OpenedShip.IsNull && def.ShipGuid == OpenedShip)
                {
                    shown.Add(def);
                }
            }
            return shown;
        }

        public bool ContainsLoadout(ShipLoadoutDataDef def) => def != null && ShownLoadouts().Contains(def);

        public void OnShipEntryClicked(GUIDUnion shipGuid)
        {
            OpenedShip = shipGuid;
        }

        public void ShipListSelected(GUIDUnion shipGuid)
        {
            SelectedShip = shipGuid;
        }

        public void LoadoutPicked(ShipLoadoutDataDef def)
        {
            Picked = def;
        }

        public void Select(ShipLoadoutDataDef def)
        {
            SelectedLoadout = def;
        }

        // The player presses SELECT on the picked loadout.
        public void Choose()
        {
            if (Picked != null)
            {
                LoadoutChosen?.Invoke(Picked);
            }
        }
    }

    // The hub's ship loadout terminal.
    public class ShipLoadoutTerminal : MonoBehaviour
    {
        // The terminal's screen: the terminal panel with the ship list and the module panel.
        public static readonly VisualTreeAsset Template = UI.Core.ScreenDocuments.Template("ShipLoadoutTerminal", screen =>
        {
            var terminal = new VisualElement { name = "Terminal" };
            terminal.Add(new VisualElement { name = "LoadoutList" });
            terminal.Add(new VisualElement { name = "ModuleLayout" });
            screen.Add(terminal);
        });

        // One row of the ship list.
        public VisualTreeAsset ListEntryPrefab = UI.Core.ScreenDocuments.Template("ShipLoadoutListEntry", entry =>
        {
            entry.Add(new VisualElement { name = "RarityMarker" });
            entry.Add(new Label { name = "Title" });
            entry.Add(new VisualElement { name = "LockIcon" });
        });

        private VisualElement root;
        private ModuleLayout display = new ModuleLayout();
        private ShipLoadoutList loadoutList = new ShipLoadoutList();

        public VisualElement Root => root;
        public ShipLoadoutList LoadoutList => loadoutList;

        private void Awake()
        {
            root = UI.Core.ScreenDocuments.Ensure(this, Template).rootVisualElement;
            loadoutList.LoadoutChosen += OnShipChosen;
        }

        // The player walks up to the terminal: it shows the ship the crew flies (the default one before any is chosen).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEnterUI()
        {
            HubShipManager manager = HubShipManager.Instance;
            ShipLoadoutDataDef current = manager != null && manager.CurrentShipSelected != null
                ? manager.CurrentShipSelected : ShipLoadoutDataContainer.Instance.GetDefault();
            if (current != null)
            {
                Display(current);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Display(ShipLoadoutDataDef def)
        {
            display.Show(def);
            ShowSelection();
        }

        // SELECT: the loadout becomes the crew's ship.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnShipChosen(ShipLoadoutDataDef shipDef)
        {
            HubShipManager manager = HubShipManager.Instance;
            if (manager != null && shipDef != null)
            {
                manager.SelectShip(shipDef.AssetGuid.AsIntArray());
            }
            ShowSelection();
        }

        // Marks the crew's ship on the module panel.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ShowSelection()
        {
            HubShipManager manager = HubShipManager.Instance;
            ShipLoadoutDataDef current = manager != null ? manager.CurrentShipSelected : null;
            display.Selected(current != null && display.CurrentLoadout != null && current.AssetGuid == display.CurrentLoadout.AssetGuid);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnDestroy()
        {
            loadoutList.LoadoutChosen -= OnShipChosen;
        }
    }
}
