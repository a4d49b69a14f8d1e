// Plain stand-in for the game's astral map UI (UI.AstralMap), written from the plug-in's calls; not the game's code.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CG.Game;
using CG.Space;
using Gameplay.Ship.VoidJump;
using UI.MainHUD;
using UnityEngine;

namespace UI.AstralMap
{
    // One sector on the map.
    public class UIObjective
    {
        public enum MapObjectState
        {
            Empty,
            Filled,
            Visited,
        }

        public GameSessionSector Sector;
        public bool isExiting;
        public bool isStarting;
        public bool IsInterdiction;
        public ReactiveValue<MapObjectState> SectorState = new ReactiveValue<MapObjectState>(MapObjectState.Empty);
    }

    // The panel that shows the picked sector and the jump button.
    public class ObjectiveDisplay
    {
        public bool VectorOrDestinationSelected;
        public bool Glowing { get; private set; }
        private UIObjective _displayedSector;
        private VoidJumpSystem _voidJumpSystem;

        public ObjectiveDisplay(VoidJumpSystem system)
        {
            _voidJumpSystem = system;
        }

        public UIObjective Displayed => _displayedSector;

        public void Show(UIObjective objective)
        {
            _displayedSector = objective;
        }

        public void SetGlowAnimation(bool glow)
        {
            // This stub only stores the flag; no glow animation plays.
            Glowing = glow;
        }

        // The panel's button: the displayed sector becomes the ship's destination.
        private void ActionClicked()
        {
            if (_displayedSector != null && _displayedSector.Sector != null && GameSessionSectorManager.Instance != null)
            {
                GameSessionSectorManager.Instance.DestinationSector = _displayedSector.Sector;
                VectorOrDestinationSelected = true;
            }
        }
    }

    // The ship's astral map.
    public class AstralMapController : MonoBehaviour
    {
        public List<UIObjective> UIObjectives = new List<UIObjective>();
        private ObjectiveDisplay _sectorDisplay;
        private bool _toggled;
        private bool _mapReady;
        private PlayerControlledShip _ship;
        private UIObjective _focused;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            ClientGame game = ClientGame.Current;
            _ship = game != null ? game.PlayerShip : null;
            VoidJumpSystem system = _ship != null ? _ship.GetComponentInChildren<VoidJumpSystem>() : null;
            _sectorDisplay = new ObjectiveDisplay(system);
            _mapReady = true;
            if (GameSessionSectorManager.Instance != null)
            {
                GameSessionSectorManager.Instance.DestinationChanged += SectorSet;
            }
        }

        private void OnDestroy()
        {
            if (GameSessionSectorManager.Instance != null)
            {
                GameSessionSectorManager.Instance.DestinationChanged -= SectorSet;
            }
        }

        public void Toggle(bool open)
        {
            _toggled = open;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SectorSet(GameSessionSector obj)
        {
            if (_sectorDisplay == null)
            {
                return;
            }
            _sectorDisplay.VectorOrDestinationSelected = obj != null;
            _sectorDisplay.SetGlowAnimation(obj != null);
        }

        private UIObjective GetDestinationPreviewObjective()
        {
            GameSessionSector destination = GameSessionSectorManager.Instance != null ? GameSessionSectorManager.Instance.DestinationSector : null;
            return destination != null ? UIObjectives.Find(o => o.Sector == destination && !o.isExiting) : null;
        }

        public void Focus(UIObjective objective, bool instant)
        {
            _focused = objective;
            // In this stub, instant is ignored: Focus only stores the objective and hands it to
            // the panel, with no camera or map movement.
            _sectorDisplay?.Show(objective);
        }
    }
}
