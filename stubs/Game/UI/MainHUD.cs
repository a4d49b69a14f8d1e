// Plain stand-in for the game's main HUD (UI.MainHUD), written from the plug-in's calls; not the game's code.
// The HUD is a UIElements tree: MainHUDUI builds the named panels the plug-in looks up when it wakes.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CG.Game;
using CG.Space;
using Gameplay.Power;
using ToolClasses;
using UI.Core;
using UnityEngine;
using UnityEngine.UIElements;
using GamePlayer = CG.Game.Player.Player;

namespace UI.MainHUD
{
    // The main HUD document: the ship panel, the mission list, the crew list and the key prompts.
    public class MainHUDUI : Singleton<MainHUDUI>
    {
        // Whether the HUD is toggled on (the player's HUD toggle key).
        public static bool UIToggleState = true;

        public static readonly VisualTreeAsset Template = ScreenDocuments.Template("MainHUD", Build);

        private UIDocument doc;

        private void Awake()
        {
            Instance = this;
            if (GetComponent<CoopBuddiesPanel>() == null)
            {
                gameObject.AddComponent<CoopBuddiesPanel>();
            }
            if (GetComponent<MissionListUIController>() == null)
            {
                gameObject.AddComponent<MissionListUIController>();
            }
            doc = ScreenDocuments.Ensure(this, Template);
        }

        private void OnEnable()
        {
            EnableUI(UIToggleState);
        }

        // The HUD's named panels.
        private static void Build(VisualElement root)
        {
            var top = new VisualElement { name = "TopPanel" };
            var shipInfo = new VisualElement { name = "ShipInfo" };
            shipInfo.Add(new VisualElement { name = "HullIconBg" });
            shipInfo.Add(new VisualElement { name = "HullIconBorder" });
            shipInfo.Add(new VisualElement { name = "HullIcon" });
            var hullBar = new VisualElement { name = "HullBarVE" };
            hullBar.Add(new VisualElement { name = "StartOfBar" });
            hullBar.Add(new VisualElement { name = "CurrentHPBar" });
            hullBar.Add(new VisualElement { name = "RepairableHPImage" });
            shipInfo.Add(hullBar);
            shipInfo.Add(new VisualElement { name = "PowerIconBg" });
            shipInfo.Add(new VisualElement { name = "PowerBarVE" });
            shipInfo.Add(new VisualElement { name = "OxygenBarVE" });
            top.Add(shipInfo);
            root.Add(top);

            var left = new VisualElement { name = "LeftSide" };
            left.Add(new VisualElement { name = "CoopBuddiesContainer" });
            root.Add(left);

            var right = new VisualElement { name = "RightSide" };
            right.Add(new VisualElement { name = "MissionList" });
            root.Add(right);

            root.Add(new VisualElement { name = "InteractionInfoContainer" });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnableUI(bool enable)
        {
            if (doc != null)
            {
                doc.rootVisualElement.style.display = enable ? DisplayStyle.Flex : DisplayStyle.None;
            }
        }
    }

    // A value that tells when it changes.
    public class ReactiveValue<T>
    {
        private T value;

        public event Action<T> OnValueChanged;

        public ReactiveValue(T initial = default)
        {
            value = initial;
        }

        public T Value
        {
            get => value;
            set => SetValue(value);
        }

        public void SetValue(T newValue)
        {
            if (EqualityComparer<T>.Default.Equals(value, newValue))
            {
                return;
            }
            value = newValue;
            OnValueChanged?.Invoke(newValue);
        }
    }

    // What one crew row shows and the requests it makes.
    public class CoopBuddyData
    {
        public GamePlayer Player;
        public ReactiveValue<bool> CanBeKicked = new ReactiveValue<bool>(true);
        public ReactiveValue<string> Name = new ReactiveValue<string>("");

        public event Action<GamePlayer> OnKickRequest;
        public event Action<GamePlayer> OnMuteVoiceRequest;
        public event Action<GamePlayer> OnUnmuteVoiceRequest;

        public void RequestKick() => OnKickRequest?.Invoke(Player);

        public void RequestMute() => OnMuteVoiceRequest?.Invoke(Player);

        public void RequestUnmute() => OnUnmuteVoiceRequest?.Invoke(Player);
    }

    // Fills a crew row's data from its player.
    public class CoopBuddyController : IDisposable
    {
        public CoopBuddyData Data { get; } = new CoopBuddyData();

        public CoopBuddyController(GamePlayer player)
        {
            Data.Player = player;
            Data.Name.Value = player != null && player.PhotonPlayer != null ? player.PhotonPlayer.NickName : "";
        }

        public void Dispose()
        {
        }
    }

    // Binds a crew row's elements to its data.
    public class CoopBuddyView : IDisposable
    {
        private VisualElement container;
        private readonly CoopBuddyData data;

        public CoopBuddyView(VisualElement visuals, CoopBuddyData data)
        {
            container = visuals;
            this.data = data;
            if (data != null)
            {
                data.Name.OnValueChanged += ShowName;
                ShowName(data.Name.Value);
            }
        }

        private void ShowName(string name)
        {
            Label label = container != null ? container.Q<Label>("PlayerName") : null;
            if (label != null)
            {
                label.text = name;
            }
        }

        // The row leaves the list.
        public void Dispose()
        {
            if (data != null)
            {
                data.Name.OnValueChanged -= ShowName;
            }
            container?.RemoveFromHierarchy();
            container = null;
        }
    }

    // The HUD's crew list: one row per spawned player.
    public class CoopBuddiesPanel : MonoBehaviour
    {
        public VisualTreeAsset CoopBuddyPrefab = ScreenDocuments.Template("CoopBuddy", BuildRow);

        private Dictionary<GamePlayer, CoopBuddyView> view = new Dictionary<GamePlayer, CoopBuddyView>();
        private readonly Dictionary<GamePlayer, CoopBuddyController> controllers = new Dictionary<GamePlayer, CoopBuddyController>();

        // A row for each character that has come into the game, and none for one that has gone.
        private void Update()
        {
            ClientGame game = ClientGame.Current;
            if (game == null)
            {
                return;
            }
            foreach (GamePlayer player in game.Players.ToArray())
            {
                if (player != null && !view.ContainsKey(player))
                {
                    PlayerSpawned(player);
                }
            }
            foreach (GamePlayer player in new List<GamePlayer>(view.Keys))
            {
                if (!game.Players.Contains(player))
                {
                    PlayerDespawned(player);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayerSpawned(GamePlayer player)
        {
            if (player == null || view.ContainsKey(player))
            {
                return;
            }
            UIDocument doc = GetComponent<UIDocument>();
            VisualElement list = doc != null && doc.rootVisualElement != null ? doc.rootVisualElement.Q("CoopBuddiesContainer") : null;
            VisualElement row = CoopBuddyPrefab != null ? CoopBuddyPrefab.Instantiate() : new VisualElement();
            var controller = new CoopBuddyController(player);
            controllers[player] = controller;
            view[player] = new CoopBuddyView(row, controller.Data);
            list?.Add(row);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayerDespawned(GamePlayer player)
        {
            if (player is null || !view.TryGetValue(player, out CoopBuddyView row))
            {
                return;
            }
            row.Dispose();
            view.Remove(player);
            if (controllers.TryGetValue(player, out CoopBuddyController controller))
            {
                controller.Dispose();
                controllers.Remove(player);
            }
        }

        // A crew row: health frame, name, rank and the mute and kick parts.
        private static void BuildRow(VisualElement row)
        {
            row.Add(new StateVE { name = "HealthFrame" });
            row.Add(new Label { name = "PlayerName" });
            row.Add(new Label { name = "RankLabel" });
            foreach (string part in new[] { "ActionPanel", "ChatMuteState", "VoiceMuteState", "MicrophoneMutedState" })
            {
                row.Add(new VisualElement { name = part });
            }
        }
    }

    // An element whose look follows a named state (a "prefix--state" class).
    public class StateVE : VisualElement
    {
        private readonly Dictionary<string, string> states = new Dictionary<string, string>();

        public void SetClassState(string prefix, string state)
        {
            if (states.TryGetValue(prefix, out string old))
            {
                RemoveFromClassList(prefix + "--" + old);
            }
            states[prefix] = state;
            AddToClassList(prefix + "--" + state);
        }
    }

    // The HUD's ship panel: hull, breakers and power of the player ship.
    public class ShipInfoHUD : MonoBehaviour
    {
        private static PlayerControlledShip playerShip;
        private HullDamageController hullDamageController;
        private List<BreakerEntry> breakerInstances = new List<BreakerEntry>();

        public HullState ShownHullState { get; private set; }
        public int PowerChanges { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnEnable()
        {
            ClientGame game = ClientGame.Current;
            playerShip = game != null ? game.PlayerShip : null;
            if (hullDamageController == null && playerShip != null)
            {
                hullDamageController = playerShip.GetComponentInChildren<HullDamageController>();
            }
            ShownHullState = hullDamageController != null ? hullDamageController.State : null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnDisable()
        {
            UnsubscribeFromPlayerShip();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UnsubscribeFromPlayerShip()
        {
            hullDamageController = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnHullStateChanged(HullState hullState)
        {
            ShownHullState = hullState;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CreateBreakerEntry(PowerBreaker breaker)
        {
            breakerInstances.Add(new BreakerEntry(breaker));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PowerChanged()
        {
            PowerChanges++;
        }

        public IReadOnlyList<BreakerEntry> Breakers => breakerInstances;

        // One breaker row.
        public class BreakerEntry : IDisposable
        {
            public PowerBreaker Breaker { get; private set; }

            public BreakerEntry(PowerBreaker breaker)
            {
                Breaker = breaker;
            }

            public void Dispose()
            {
                Breaker = null;
            }
        }
    }

    // The HUD's mission list and the templates its entries are made from.
    public class MissionDisplayPrefabs
    {
        // A mission: its name header and the body its objectives go in.
        public VisualTreeAsset Mission = ScreenDocuments.Template("Mission", entry =>
        {
            var header = new VisualElement { name = "MissionNameHeader" };
            header.Add(new Label { name = "MissionName" });
            entry.Add(header);
            entry.Add(new VisualElement { name = "MissionBody" });
        });

        // One objective: its name and body.
        public VisualTreeAsset MainObjective = ScreenDocuments.Template("MainObjective", row =>
        {
            row.Add(new Label { name = "ObjectiveName" });
            row.Add(new VisualElement { name = "BodyContainer" });
        });
    }

    public class MissionListUIController : MonoBehaviour
    {
        private MissionDisplayPrefabs missionPrefabs = new MissionDisplayPrefabs();
    }

    // The HUD's layout root (on the HUD canvas).
    public class HUD_LayoutContainer : MonoBehaviour
    {
        public static HUD_LayoutContainer Instance { get; set; }

        private void Awake()
        {
            Instance = this;
        }
    }
}
