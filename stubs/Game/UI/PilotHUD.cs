// Plain stand-in for the game's pilot HUD (UI.PilotHUD), written from the plug-in's calls; not the game's code.
using System.Collections;
using System.Runtime.CompilerServices;
using CG.Game;
using CG.Ship.Modules;
using CG.Space;
using UnityEngine;

namespace UI.PilotHUD
{
    // The helm's HUD, shown while its pilot flies.
    public class PilotHUD : MonoBehaviour
    {
        private Helm helm;
        private bool _uiEnabled = true;

        public bool Displayed { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake()
        {
            ClientGame game = ClientGame.Current;
            PlayerControlledShip ship = game != null ? game.PlayerShip : null;
            // A HUD at a helm is that helm's; otherwise the player ship's.
            helm = GetComponentInParent<Helm>();
            if (helm == null && ship != null)
            {
                helm = ship.GetComponentInChildren<Helm>();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void InteractionModeChanged(InteractionMode newMode)
        {
            SetDisplay((newMode & InteractionMode.Helm) != 0);
        }

        public void SetDisplay(bool show)
        {
            Displayed = show && _uiEnabled;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnableUI(bool enable)
        {
            _uiEnabled = enable;
            if (!enable)
            {
                Displayed = false;
            }
        }
    }

    // The weapons' HUD.
    public class WeaponHUD : MonoBehaviour
    {
        public bool Shown { get; private set; } = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnableUI(bool enable)
        {
            Shown = enable;
        }
    }

    // The missile launchers' readout of the player ship.
    public class LaunchersDisplayer : MonoBehaviour
    {
        private PlayerControlledShip _ship;

        private IEnumerator Start()
        {
            ClientGame game = ClientGame.Current;
            while (game == null || game.PlayerShip == null)
            {
                yield return null;
                game = ClientGame.Current;
            }
            _ship = game.PlayerShip;
        }
    }

    // How much damage the player ship's shields absorb.
    public class ShieldAbsorptionDisplay : MonoBehaviour
    {
        private PlayerControlledShip _ship;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnEnable()
        {
            ClientGame game = ClientGame.Current;
            _ship = game != null ? game.PlayerShip : null;
        }
    }

    // The player ship's shields.
    public class ShieldDisplayer : MonoBehaviour
    {
        private PlayerControlledShip _ship;

        private IEnumerator Start()
        {
            ClientGame game = ClientGame.Current;
            while (game == null || game.PlayerShip == null)
            {
                yield return null;
                game = ClientGame.Current;
            }
            _ship = game.PlayerShip;
        }
    }
}
