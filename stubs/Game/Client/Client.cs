// Plain stand-in for the game's client-wide services (CG.Client view event bus, CG.Client.UserData,
// CG.Graphics occlusion), written from the plug-in's calls; not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CG.Client;
using CG.Client.Player.HUD;
using CG.Game;
using CG.Space;
using UnityEngine;
using UnityEngine.UIElements;

namespace CG.Client
{
    // An event of the view layer: subscribers are called in order on Publish.
    public class ViewEvent<T>
    {
        private readonly List<Action<T>> handlers = new List<Action<T>>();

        public void Subscribe(Action<T> handler)
        {
            handlers.Add(handler);
        }

        public void Unsubscribe(Action<T> handler)
        {
            handlers.Remove(handler);
        }

        public void Publish(T value)
        {
            foreach (Action<T> handler in handlers.ToArray())
            {
                handler(value);
            }
        }
    }

    public class ViewEvent<T1, T2>
    {
        private readonly List<Action<T1, T2>> handlers = new List<Action<T1, T2>>();

        public void Subscribe(Action<T1, T2> handler)
        {
            handlers.Add(handler);
        }

        public void Unsubscribe(Action<T1, T2> handler)
        {
            handlers.Remove(handler);
        }

        public void Publish(T1 first, T2 second)
        {
            foreach (Action<T1, T2> handler in handlers.ToArray())
            {
                handler(first, second);
            }
        }
    }

    public class ViewEvent<T1, T2, T3>
    {
        private readonly List<Action<T1, T2, T3>> handlers = new List<Action<T1, T2, T3>>();

        public void Subscribe(Action<T1, T2, T3> handler)
        {
            handlers.Add(handler);
        }

        public void Unsubscribe(Action<T1, T2, T3> handler)
        {
            handlers.Remove(handler);
        }

        public void Publish(T1 first, T2 second, T3 third)
        {
            foreach (Action<T1, T2, T3> handler in handlers.ToArray())
            {
                handler(first, second, third);
            }
        }
    }

    // The view layer's event bus: the HUD listens here for warnings and panel changes.
    public class ViewEventBus
    {
        public static ViewEventBus Instance { get; set; } = new ViewEventBus();

        // A short warning line across the HUD.
        public readonly ViewEvent<string> OnShowQuickWarning = new ViewEvent<string>();
        // The big red warning: text, icon, milliseconds shown.
        public readonly ViewEvent<string, Sprite, int> OnWarningMessage = new ViewEvent<string, Sprite, int>();
        public readonly ViewEvent<bool> OnUIToggle = new ViewEvent<bool>();
        public readonly ViewEvent<bool> OnLocalPlayerSpawnQueueChanged = new ViewEvent<bool>();
        public readonly ViewEvent<VoipPanelController.VoipPanelShowStates, bool> VoipPanelConditionsChanged =
            new ViewEvent<VoipPanelController.VoipPanelShowStates, bool>();
        public readonly ViewEvent<VisualElement, IPanel> VEAddedtoPanel = new ViewEvent<VisualElement, IPanel>();
    }
}

namespace CG.Client.UserData
{
    public enum UnlockCriteriaType
    {
        NotAvailable,
        Persistant,
        PlayerRank
    }

    // How an item is unlocked.
    [Serializable]
    public class UnlockOptions
    {
        public UnlockCriteriaType UnlockCriteria;
        public int RankRequirement;
    }
}

namespace CG.Graphics
{
    // A hull part that hides or shows its renderers depending on where the local player is.
    public interface IOcclusionNode
    {
        bool HideOnLocalPlayerIsInSpace { get; }
        void ToggleRenderers(bool on);
    }

    // Hides the insides of the ship the local player is on, or shows it from space.
    public class LocalPlayerOcclusionController : MonoBehaviour
    {
        public static LocalPlayerOcclusionController Instance { get; private set; }

        private List<IOcclusionNode> _occlusionNodes = new List<IOcclusionNode>();

        // Whether the local player is out in space (set by the game as the player moves).
        public bool LocalPlayerInSpace;

        private void Awake()
        {
            if (Instance == null)
            {
                Instance = this;
            }
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        public void Register(IOcclusionNode node)
        {
            if (node != null && !_occlusionNodes.Contains(node))
            {
                _occlusionNodes.Add(node);
            }
        }

        private void LateUpdate()
        {
            UpdateOcclusion();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateOcclusion()
        {
            foreach (IOcclusionNode node in _occlusionNodes)
            {
                node.ToggleRenderers(!(LocalPlayerInSpace && node.HideOnLocalPlayerIsInSpace));
            }
        }

        // The ship is dying: everything is shown, as from outside.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnPlayerShipDeathInitiated()
        {
            LocalPlayerInSpace = true;
            UpdateOcclusion();
        }
    }
}
