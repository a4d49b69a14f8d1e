// Plain stand-in for the game's UI classes that live in the global namespace (menus, hub screens,
// terminal tabs, lobby and tally screens), written from the plug-in's calls; not the game's code.
// Screens are UIElements trees: each builds the named elements the plug-in looks up when it is made.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CG.Client;
using CG.Ship.Modules;
using Client.Player.Interactions;
using Gameplay.Hub;
using Gameplay.Quests;
using Photon.Pun;
using Photon.Realtime;
using ResourceAssets;
using UI.LoadoutTerminal;
using UI.Settings;
using UnityEngine;
using UnityEngine.UIElements;

// ---- menus -------------------------------------------------------------------------------

// A full-screen menu the menu controller opens and closes.
public class MenuScreen : MonoBehaviour
{
    public UIDocument UIDoc;

    public bool IsOpen { get; private set; }

    protected VisualElement Root
    {
        get
        {
            if (UIDoc == null)
            {
                UIDoc = UI.Core.ScreenDocuments.Ensure(this, null);
            }
            return UIDoc.rootVisualElement;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnEnter()
    {
        IsOpen = true;
        Build(Root);
        // In this stub, opening builds the elements and makes the root visible; there is no
        // transition or animation.
        Root.style.display = DisplayStyle.Flex;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnExit()
    {
        IsOpen = false;
        if (UIDoc != null && UIDoc.rootVisualElement != null)
        {
            UIDoc.rootVisualElement.style.display = DisplayStyle.None;
        }
    }

    // Builds the screen's elements the first time it opens.
    protected virtual void Build(VisualElement root)
    {
    }
}

// A yes/no question.
public class ConfirmationPopup : MenuScreen
{
    public string Title;
    public string Text;
    public Action OnConfirm;
    public Action OnCancel;
    public Action OnClose;

    public void Confirm()
    {
        Action confirm = OnConfirm;
        MenuScreenController.Instance?.Close(this);
        confirm?.Invoke();
    }

    public void Cancel()
    {
        Action cancel = OnCancel;
        MenuScreenController.Instance?.Close(this);
        cancel?.Invoke();
    }

    protected override void Build(VisualElement root)
    {
        root.Clear();
        root.Add(new Label(Title) { name = "Title" });
        root.Add(new Label(Text) { name = "Text" });
        var yes = new Button(Confirm) { name = "button_confirm", text = "CONFIRM" };
        var no = new Button(Cancel) { name = "button_cancel", text = "CANCEL" };
        root.Add(yes);
        root.Add(no);
    }
}

// Opens menu screens on a stack; the top one has the input.
public class MenuScreenController : MonoBehaviour
{
    private static MenuScreenController instance;

    public static MenuScreenController Instance
    {
        get
        {
            if (instance == null)
            {
                instance = FindObjectOfType<MenuScreenController>();
            }
            return instance;
        }
        set => instance = value;
    }

    private readonly List<MenuScreen> open = new List<MenuScreen>();

    public IReadOnlyList<MenuScreen> OpenScreens => open;

    public MenuScreen Top => open.Count > 0 ? open[open.Count - 1] : null;

    private void Awake()
    {
        instance = this;
    }

    public static bool IsOpen()
    {
        return Instance != null && Instance.open.Count > 0;
    }

    public T Open<T>() where T : MenuScreen
    {
        T screen = GetComponentInChildren<T>(true);
        if (screen == null)
        {
            screen = new GameObject(typeof(T).Name).AddComponent<T>();
            screen.transform.SetParent(transform, false);
        }
        Push(screen);
        return screen;
    }

    private void Push(MenuScreen screen)
    {
        open.Remove(screen);
        open.Add(screen);
        screen.OnEnter();
    }

    public void Close(MenuScreen screen)
    {
        if (open.Remove(screen))
        {
            screen.OnExit();
        }
    }

    public void CloseTop(bool instant)
    {
        MenuScreen top = Top;
        if (top != null)
        {
            Close(top);
            (top as ConfirmationPopup)?.OnClose?.Invoke();
        }
    }

    public ConfirmationPopup ShowConfirmationPopup(string title, string text, Action onConfirm, Action onCancel, Action onClose)
    {
        ConfirmationPopup popup = GetComponentInChildren<ConfirmationPopup>(true);
        if (popup == null)
        {
            popup = new GameObject("ConfirmationPopup").AddComponent<ConfirmationPopup>();
            popup.transform.SetParent(transform, false);
        }
        popup.Title = title;
        popup.Text = text;
        popup.OnConfirm = onConfirm;
        popup.OnCancel = onCancel;
        popup.OnClose = onClose;
        Push(popup);
        return popup;
    }
}

// The in-game escape menu: resume, settings, main menu.
public class EscapeMenu : MenuScreen
{
    public event Action MainMenuRequested;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnEnter()
    {
        base.OnEnter();
    }

    protected override void Build(VisualElement root)
    {
        if (root.Q("EscapeMenuButtons") != null)
        {
            return;
        }
        var buttons = new VisualElement { name = "EscapeMenuButtons" };
        var resume = new Button(() => MenuScreenController.Instance?.Close(this)) { name = "button_resume", text = "RESUME" };
        resume.AddToClassList("menu-button");
        var mainMenu = new Button(() => MainMenuRequested?.Invoke()) { name = "button_main_menu", text = "MAIN MENU" };
        mainMenu.AddToClassList("menu-button");
        buttons.Add(resume);
        buttons.Add(mainMenu);
        root.Add(buttons);
    }
}

// The in-game main menu: its respawn button lets a dead player respawn now.
public class MainMenu : MenuScreen
{
    private Button _forceRespawnButton;

    public event Action RespawnForced;

    protected override void Build(VisualElement root)
    {
        if (_forceRespawnButton != null)
        {
            return;
        }
        _forceRespawnButton = new Button(ForceRespawn) { name = "button_force_respawn", text = "RESPAWN" };
        _forceRespawnButton.SetEnabled(false);
        root.Add(_forceRespawnButton);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryEnableRespawn()
    {
        Build(Root);
        _forceRespawnButton.SetEnabled(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ForceRespawn()
    {
        // This stub only raises RespawnForced; it respawns no player itself.
        RespawnForced?.Invoke();
    }
}

// The menu key: opens the escape menu, or closes the top menu.
public class ToggleInGameMenu : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryToggleMenu()
    {
        MenuScreenController menus = MenuScreenController.Instance;
        if (menus == null)
        {
            return;
        }
        if (MenuScreenController.IsOpen())
        {
            menus.CloseTop(false);
        }
        else
        {
            menus.Open<EscapeMenu>();
        }
    }
}

// The settings screen's volume part.
public class VolumeSettings : MonoBehaviour
{
    public float MasterVolume = 1f;
    public float VoiceVolume = 1f;
    public int Applied { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnApplySettings()
    {
        ApplyVolumeSettings();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyVolumeSettings()
    {
        // This stub only counts applications; MasterVolume and VoiceVolume are not sent to any
        // audio output.
        Applied++;
    }
}

// ---- HUD screens -------------------------------------------------------------------------------

// The clone tube's screen (buy a respawn with biomass). One is active at a time.
public class ClonetubeUIController : MonoBehaviour
{
    private static ClonetubeUIController _activeController;

    // The clone tube screen's layout (a tube's screen document uses it).
    public static readonly VisualTreeAsset Template = UI.Core.ScreenDocuments.Template("Clonetube", root =>
    {
        root.Add(new Label { name = "BiomassLabel" });
        root.Add(new Button { name = "RespawnButton", text = "RESPAWN" });
    });

    public UIDocument Doc;
    private Label _biomassLabel;

    public static ClonetubeUIController Active => _activeController;

    private void Start()
    {
        Setup();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup()
    {
        if (Doc == null)
        {
            Doc = UI.Core.ScreenDocuments.Ensure(this, Template);
        }
        _activeController = this;
        VisualElement root = Doc != null ? Doc.rootVisualElement : null;
        if (root != null)
        {
            _biomassLabel = root.Q<Label>("BiomassLabel");
            if (_biomassLabel == null)
            {
                _biomassLabel = new Label { name = "BiomassLabel" };
                root.Add(_biomassLabel);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        GameSessionSuppliesManager supplies = GameSessionSuppliesManager.Instance;
        if (supplies != null && _biomassLabel != null)
        {
            _biomassLabel.text = supplies.BiomassAmount.ToString();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (_activeController == this)
        {
            _activeController = null;
        }
    }
}

// The prompt that tells what the thing looked at is.
public class ContextInfoDisplay : MonoBehaviour
{
    public bool Shown { get; private set; } = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnableUI(bool enable)
    {
        // This stub only stores the flag; no prompt is shown or hidden.
        Shown = enable;
    }
}

// A short warning line across the HUD.
public class HUD_QuickWarning : MonoBehaviour
{
    public string Shown { get; private set; }

    private void OnEnable()
    {
        ViewEventBus.Instance?.OnShowQuickWarning.Subscribe(OnShowQuickWarning);
    }

    private void OnDisable()
    {
        ViewEventBus.Instance?.OnShowQuickWarning.Unsubscribe(OnShowQuickWarning);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnShowQuickWarning(string text)
    {
        // This stub only keeps the last text; no warning is drawn on the HUD.
        Shown = text;
    }
}

// Relays the crew's chair changes to the crew list (who flies, who sits where).
public class CoopBuddyStatsSync : MonoBehaviour
{
    public readonly List<string> Seated = new List<string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ChairTaken(Component chair)
    {
        var game = CG.Game.ClientGame.Current;
        var ship = game != null ? game.PlayerShip : null;
        if (chair != null && ship != null && chair.transform.IsChildOf(ship.transform))
        {
            // In this stub, chair names are only collected in Seated for chairs under the player
            // ship; no crew list is updated.
            Seated.Add(chair.name);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ChairFreed(Component chair)
    {
        var game = CG.Game.ClientGame.Current;
        var ship = game != null ? game.PlayerShip : null;
        if (chair != null && ship != null && chair.transform.IsChildOf(ship.transform))
        {
            Seated.Remove(chair.name);
        }
    }
}

// ---- hub screens ---------------------------------------------------------------------------------

// The hub's panel that shows the chosen ship and mission.
public class HUBFlowDisplay : MonoBehaviour
{
    // The panel's layout: the ship line and the mission line.
    public static readonly VisualTreeAsset Template = UI.Core.ScreenDocuments.Template("HUBFlowDisplay", root =>
    {
        root.Add(new Label { name = "SelectedShip" });
        root.Add(new Label { name = "SelectedQuest" });
    });

    private Label selectedShipLabel;
    private Label selectedQuestLabel;

    private void Awake()
    {
        VisualElement root = UI.Core.ScreenDocuments.Ensure(this, Template).rootVisualElement;
        selectedShipLabel = root.Q<Label>("SelectedShip");
        selectedQuestLabel = root.Q<Label>("SelectedQuest");
    }

    // Shows the terminals' choices as they are and follows them.
    private void Start()
    {
        HubShipManager ships = HubShipManager.Instance;
        if (ships != null)
        {
            ships.ShipSelected += ShipSelected;
            ShipSelected(ships.CurrentShipSelected);
        }
        HubQuestManager quests = HubQuestManager.Instance;
        if (quests != null)
        {
            quests.QuestSelected += QuestSelected;
            QuestSelected(quests.SelectedQuest);
        }
    }

    private void OnDestroy()
    {
        if (HubShipManager.Instance != null)
        {
            HubShipManager.Instance.ShipSelected -= ShipSelected;
        }
        if (HubQuestManager.Instance != null)
        {
            HubQuestManager.Instance.QuestSelected -= QuestSelected;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipSelected(ShipLoadoutDataDef def)
    {
        selectedShipLabel.text = def != null && def.ContextInfo != null ? def.ContextInfo.HeaderText : "";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QuestSelected(QuestAssetDef quest)
    {
        selectedQuestLabel.text = quest != null && quest.ContextInfo != null ? quest.ContextInfo.HeaderText : "";
    }
}

// The mutator choices of the shown mission.
public class MutatorsSelectionMenu
{
    private Dictionary<GUIDUnion, Toggle> _mutatorToggles = new Dictionary<GUIDUnion, Toggle>();

    public VisualElement Root { get; } = new VisualElement { name = "MutatorsSelectionMenu" };

    public QuestAsset ShownQuest { get; private set; }

    public void OnShownQuestChangedInGalaxyMap(QuestAsset quest)
    {
        ShownQuest = quest;
    }

    // A toggle for each mutator the player may pick.
    public void AddToggle(GUIDUnion guid, string label)
    {
        if (_mutatorToggles.ContainsKey(guid))
        {
            return;
        }
        var toggle = new Toggle(label);
        toggle.RegisterValueChangedCallback(change =>
        {
            if (change.newValue)
            {
                SelectMutator(guid);
            }
            else
            {
                UnselectMutator(guid);
            }
        });
        _mutatorToggles[guid] = toggle;
        Root.Add(toggle);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SelectMutator(GUIDUnion guid)
    {
        HubMutatorManager.Instance?.AddMutator(guid);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnselectMutator(GUIDUnion guid)
    {
        HubMutatorManager.Instance?.RemoveMutator(guid);
    }
}

// The galaxy map's list of missions (game modes): one is shown, one is activated.
public class GalaxyMapUIController : MonoBehaviour
{
    public enum GamemodeType
    {
        Pilgrimage = 0,
        Endless = 1,
        Challenge = 2,
    }

    private class GameModeEntry
    {
        public GamemodeType GamemodeType;
        public ContextInfo Info;
        public QuestAssetDef Quest;
        public Action OnShown;
        public Action OnActivate;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetQuestType()
        {
            return GamemodeType.ToString().ToUpperInvariant();
        }
    }

    private readonly List<GameModeEntry> _entries = new List<GameModeEntry>();
    private GameModeEntry _shownGameModeEntry;
    private GameModeEntry _activatedGameModeEntry;
    private VisualElement _banner = new VisualElement { name = "Banner" };
    private MutatorsSelectionMenu _mutatorsSelectionMenu = new MutatorsSelectionMenu();
    private List<GUIDUnion> _includedMutators = new List<GUIDUnion>();

    public int EntryCount => _entries.Count;

    private void OnEnable()
    {
        UpdateAvailableGamemodes();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAvailableGamemodes()
    {
        // This stub builds only the Endless entry; no Pilgrimage or Challenge entry is added, so
        // EntryCount is at most one.
        _entries.Clear();
        QuestTable table = DataTable<QuestTable>.Instance;
        ContextInfo info = table != null && table.EndlessQuest != null ? table.EndlessQuest.ContextInfo : null;
        GameModeEntry endless = AddGamemodeEntry(GamemodeType.Endless, info);
        endless.Quest = table != null ? table.EndlessQuest : null;
        endless.OnActivate = () =>
        {
            if (table != null && table.EndlessQuest != null)
            {
                HubQuestManager.Instance?.SelectQuest(table.EndlessQuest.AssetGuid);
            }
        };
        CheckSelectedGamemode(true);
    }

    private GameModeEntry AddGamemodeEntry(GamemodeType type, ContextInfo info)
    {
        var entry = new GameModeEntry { GamemodeType = type, Info = info };
        _entries.Add(entry);
        return entry;
    }

    // Shows the entry at the index (the player browses the list).
    public void ShowEntry(int index)
    {
        if (index < 0 || index >= _entries.Count)
        {
            return;
        }
        _shownGameModeEntry = _entries[index];
        UpdateStyles();
        _shownGameModeEntry.OnShown?.Invoke();
    }

    public string ShownQuestType => _shownGameModeEntry != null ? _shownGameModeEntry.GetQuestType() : null;

    public string ActivatedQuestType => _activatedGameModeEntry != null ? _activatedGameModeEntry.GetQuestType() : null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActivateShownGamemode()
    {
        if (_shownGameModeEntry == null)
        {
            return;
        }
        _activatedGameModeEntry = _shownGameModeEntry;
        UpdateStyles();
        _activatedGameModeEntry.OnActivate?.Invoke();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CheckSelectedGamemode(bool switchToActivated)
    {
        // The activated entry is the one for the quest chosen at the mission terminal (the first while none is).
        QuestAssetDef selected = HubQuestManager.Instance != null ? HubQuestManager.Instance.SelectedQuest : null;
        GameModeEntry chosen = selected != null ? _entries.Find(e => e.Quest == selected) : null;
        _activatedGameModeEntry = chosen ?? (_entries.Count > 0 ? _entries[0] : null);
        if (switchToActivated || _shownGameModeEntry == null)
        {
            _shownGameModeEntry = _activatedGameModeEntry;
        }
        UpdateStyles();
    }

    private void UpdateStyles()
    {
        // This stub restyles only the banner's class; there are no per-entry elements to restyle.
        _banner.EnableInClassList("galaxy-map__banner--activated", _shownGameModeEntry != null && _shownGameModeEntry == _activatedGameModeEntry);
    }

    private void UpdateIncludedMutators(List<GUIDUnion> mutators)
    {
        _includedMutators = mutators != null ? new List<GUIDUnion>(mutators) : new List<GUIDUnion>();
    }
}

// ---- fabricator terminal tabs ------------------------------------------------------------------

// A tab of a fabricator terminal, working on the terminal's data.
public class FabricatorActionTab
{
    protected FabricatorData data;

    public VisualElement Root { get; } = new VisualElement();
    public Label AlloyLabel { get; } = new Label { name = "AlloyLabel" };
    public string Error { get; protected set; }

    protected FabricatorActionTab(FabricatorData data)
    {
        this.data = data;
        Root.Add(AlloyLabel);
    }
}

// The printing tab: what can be printed and whether the crew can afford it.
public class FabricationTab : FabricatorActionTab
{
    public PurchasableItem Selected;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public FabricationTab(FabricatorData data) : base(data)
    {
        GameSessionSuppliesManager supplies = GameSessionSuppliesManager.Instance;
        if (supplies != null)
        {
            UpdateAlloyLabel(supplies.AlloyAmount);
            supplies.AlloyChanged += OnAlloyChanged;
        }
    }

    private void OnAlloyChanged(int amount, ResourceChangeAlloy cause)
    {
        UpdateAlloyLabel(amount);
        CheckErrors();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateAlloyLabel(int obj)
    {
        AlloyLabel.text = obj.ToString();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckErrors()
    {
        GameSessionSuppliesManager supplies = GameSessionSuppliesManager.Instance;
        if (Selected == null || supplies == null)
        {
            Error = null;
            return;
        }
        Error = !Selected.IsUnlocked ? "LOCKED"
            : Selected.CraftingRules != null && supplies.AlloyAmount < Selected.CraftingRules.Creation.Amount ? "NOT ENOUGH ALLOYS"
            : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAfford(PurchasableItem item)
    {
        GameSessionSuppliesManager supplies = GameSessionSuppliesManager.Instance;
        return item != null && item.CraftingRules != null && supplies != null
            && supplies.AlloyAmount >= item.CraftingRules.Creation.Amount;
    }
}

// The upgrade tab: the fabricator's next level and its cost.
public class UpgradeTab : FabricatorActionTab
{
    private FabricatorModule _module;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public UpgradeTab(FabricatorData data, FabricatorModule module) : base(data)
    {
        _module = module;
        GameSessionSuppliesManager supplies = GameSessionSuppliesManager.Instance;
        if (supplies != null)
        {
            OnAlloysUpdated(supplies.AlloyAmount);
            supplies.AlloyChanged += OnAlloyChanged;
        }
    }

    private void OnAlloyChanged(int amount, ResourceChangeAlloy cause)
    {
        OnAlloysUpdated(amount);
        CheckErrors();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnAlloysUpdated(int alloys)
    {
        AlloyLabel.text = alloys + (_module != null ? " / " + _module.CurrentUpgradeCost : "");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckErrors()
    {
        GameSessionSuppliesManager supplies = GameSessionSuppliesManager.Instance;
        Error = _module != null && supplies != null && supplies.AlloyAmount < _module.CurrentUpgradeCost ? "NOT ENOUGH ALLOYS" : null;
    }
}

// ---- lobby, matchmaking and tally screens ---------------------------------------------------------

// The player-limit setting every room-size screen shows.
internal static class RoomSizeSetting
{
    public const int GameMaximum = 8;

    /// <summary>
    /// Outside a Photon room, this stub gives a fixed room size of 4.
    /// </summary>
    public static int Current => PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.MaxPlayers : 4;

    public static IntSetting Make() => new IntSetting(Mathf.Clamp(Current, 1, GameMaximum), 1, GameMaximum);

    public static SliderIntSettingEntryVE Slider(IntSetting setting, VisualElement parent)
    {
        var slider = new SliderIntSettingEntryVE("PLAYERS", SliderIntSettingEntryVE.NumberDisplayMode.Steps) { name = "PlayerLimit" };
        slider.Bind(setting);
        parent?.Add(slider);
        return slider;
    }
}

// The hub terminal's room setup: privacy and room size.
public class MatchmakingRoomSetup
{
    private IntSetting playerLimit;
    private SliderIntSettingEntryVE playerLimitVE;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public MatchmakingRoomSetup(VisualElement root)
    {
        playerLimit = RoomSizeSetting.Make();
        playerLimitVE = RoomSizeSetting.Slider(playerLimit, root);
        playerLimit.OnValueChanged += limit => PhotonService.Instance?.SetCurrentRoomPlayerLimit(limit);
    }

    // Reads the room's size into the screen.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RetrieveAndUpdateInfo()
    {
        playerLimit.SetValue(RoomSizeSetting.Current, true);
        playerLimitVE.Reload();
    }
}

// The main menu's lobby panel (host a game).
public class LobbyPanel
{
    private IntSetting _playerLimit;
    private SliderIntSettingEntryVE _playerLimitVE;
    private readonly VisualElement _root;
    private bool _configOpen;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public LobbyPanel(VisualElement root, VisualTreeAsset entryTemplate)
    {
        _root = root;
        _playerLimit = RoomSizeSetting.Make();
        _playerLimitVE = RoomSizeSetting.Slider(_playerLimit, root);
    }

    public int PlayerLimit => _playerLimit.Value;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnConfigToggled()
    {
        // In this stub the flag flips but nothing is shown or hidden; only the slider is reloaded.
        _configOpen = !_configOpen;
        _playerLimitVE.Reload();
    }
}

// The host menu (create a room).
public class MatchMakingMenu : MenuScreen
{
    private IntSetting _playerLimit;
    private SliderIntSettingEntryVE _playerLimitVE;

    public int PlayerLimit => _playerLimit != null ? _playerLimit.Value : 0;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Init()
    {
        _playerLimit = RoomSizeSetting.Make();
        _playerLimitVE = RoomSizeSetting.Slider(_playerLimit, Root);
    }
}

// One player's place on the end-of-mission tally screen.
public class TallyScreenPlayerUI : MonoBehaviour
{
    // The tally menu's party places.
    public class TallyMenuSlots
    {
        public VisualElement[] TallyPartySlots = new VisualElement[0];
    }

    public const int PartySlots = 4;

    public UIDocument Doc;
    public TallyMenuSlots TallyMenu = new TallyMenuSlots();
    private Dictionary<Player, VisualElement> SpeakerElements = new Dictionary<Player, VisualElement>();
    private Dictionary<Player, bool> PlayersSpeaking = new Dictionary<Player, bool>();
    private readonly Dictionary<Player, bool> blocked = new Dictionary<Player, bool>();

    // The tally screen's party places.
    public static readonly VisualTreeAsset Template = UI.Core.ScreenDocuments.Template("TallyScreen", root =>
    {
        for (int i = 0; i < PartySlots; i++)
        {
            var slot = new VisualElement { name = "Player_" + i };
            slot.Add(new Label { name = "PlayerName" });
            slot.Add(new UI.Core.RankDisplayVE());
            slot.Add(new VisualElement { name = "Speaking" });
            root.Add(slot);
        }
    });

    private void Awake()
    {
        if (Doc == null)
        {
            Doc = UI.Core.ScreenDocuments.Ensure(this, Template);
        }
        var slots = new List<VisualElement>();
        for (int i = 0; Doc.rootVisualElement.Q("Player_" + i) is VisualElement slot; i++)
        {
            slots.Add(slot);
        }
        TallyMenu.TallyPartySlots = slots.ToArray();
    }

    // Fills the places with the room's players.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup()
    {
        Player[] players = PhotonNetwork.PlayerList ?? new Player[0];
        for (int i = 0; i < TallyMenu.TallyPartySlots.Length && i < players.Length; i++)
        {
            VisualElement slot = TallyMenu.TallyPartySlots[i];
            Label name = slot.Q<Label>();
            if (name != null)
            {
                name.text = players[i].NickName;
            }
            if (!SpeakerElements.ContainsKey(players[i]))
            {
                SpeakerElements.Add(players[i], slot.Q("Speaking"));
            }
            if (!PlayersSpeaking.ContainsKey(players[i]))
            {
                PlayersSpeaking.Add(players[i], false);
            }
        }
    }

    public void SetBlockState(Player player, bool isBlocked)
    {
        if (player != null)
        {
            // This stub only records the flag per player; no voice or chat is muted.
            blocked[player] = isBlocked;
        }
    }

    public bool IsBlocked(Player player) => player != null && blocked.TryGetValue(player, out bool b) && b;
}
