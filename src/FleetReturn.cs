/*
 * Tracks whether a ship has been lost in the active session, either recorded locally by OnShipLost
 * or ShipWasLost, or reported by FleetShips. Available combines that with being the host, being in
 * a mission, having two or more ships and the game not already restarting. The escape menu's
 * OnEnter postfix builds the button once, copying the MAIN MENU button's classes and placing it
 * before that button, then shows or hides it on each opening. A click asks for confirmation.
 * ReturnToHub checks Available again, closes the top menu, tells everyone and ends the game.
 */
using System;
using CG.Game;
using CG.Space;
using Photon.Pun;
using UI.Core.Audio;
using UnityEngine;
using UnityEngine.UIElements;

namespace VoidCrewFleet
{
    /// <summary>
    /// The host's way to take everybody home: once a ship has been lost in the mission,
    /// the host's escape menu gains a RETURN TO HUB button that ends the mission for
    /// everyone.
    /// </summary>
    internal static class FleetReturn
    {
        public const string Feature = "Return to hub";

        /// <summary>
        /// The session in which a ship was last reported lost.
        /// </summary>
        private static object _lostIn;

        public static void OnShipLost(PlayerControlledShip ship)
        {
            // Storing the session, not a flag, makes a loss stale as soon as a new session begins.
            _lostIn = GameSessionManager.ActiveSession;
        }

        /// <summary>
        /// Whether a ship has been lost in the current session: reported here, or
        /// published by FleetShips.
        /// </summary>
        private static bool ShipLostThisMission()
        {
            // Compared by reference against the current session.
            if (_lostIn != null && _lostIn == GameSessionManager.ActiveSession) return true;
            return FleetShips.PublishedShipLost();
        }

        /// <summary>
        /// Records the loss and tells the host about the button.
        /// </summary>
        public static void ShipWasLost()
        {
            _lostIn = GameSessionManager.ActiveSession;
            // Every client records the loss, but only the host is shown the notice.
            if (PhotonNetwork.IsMasterClient)
                Notice.Show("You're the host: carry on with the ships that are left, or end the mission for everyone with RETURN TO HUB in the escape menu.");
        }

        /// <summary>
        /// Whether the button is offered: to the host of a mission with two or more ships
        /// in which a ship has been lost, while the mission isn't already being restarted.
        /// </summary>
        public static bool Available
        {
            get
            {
                try
                {
                    // Cheap checks come first; any exception makes the button unavailable.
                    return PhotonNetwork.IsMasterClient
                        && !GameSessionManager.InHub
                        && FleetSession.ShipCount >= 2
                        && ShipLostThisMission()
                        && ClientGame.Current != null
                        && ClientGame.Current.GameState != ClientGameState.RestartMissionRequest;
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// The button in the escape menu, made from the MAIN MENU button's look.
        /// </summary>
        private static Button _button;

        [GamePatch("Return to hub", "EscapeMenu", "OnEnter", PatchKind.Postfix)]
        private static void EscapeMenuPostfix(EscapeMenu __instance)
        {
            try
            {
                bool available = Available;
                // Built on first need, and rebuilt when the old button is no longer attached to a
                // panel. Nothing is built while the button is unavailable.
                if (available && (_button == null || _button.panel == null))
                    _button = MakeButton(__instance);
                // The button outlives each opening of the menu, so it is hidden explicitly
                // whenever it isn't available.
                if (_button != null) _button.style.display = available ? DisplayStyle.Flex : DisplayStyle.None;
            }
            catch (Exception exception)
            { Log.Failure("Adding RETURN TO HUB to the escape menu", exception); }
        }

        private static Button MakeButton(EscapeMenu menu)
        {
            VisualElement openingElement = menu != null && menu.UIDoc != null ? menu.UIDoc.rootVisualElement : null;
            Button rest = openingElement != null ? openingElement.Q<Button>("button_main_menu") : null;
            if (rest == null || rest.parent == null)
            {
                Log.WarnOnce("escape menu button", "The escape menu has no MAIN MENU button to put RETURN TO HUB beside (a game update?).");
                return null;
            }
            var button = new Button { name = "button_fleet_return_to_hub", text = "RETURN TO HUB" };
            // Copying the classes gives it the same look as MAIN MENU.
            foreach (string cssClass in rest.GetClasses()) button.AddToClassList(cssClass);
            button.clicked += Ask;
            // Inserting at MAIN MENU's own index places the new button directly before it.
            rest.parent.Insert(rest.parent.IndexOf(rest), button);
            // A failure to add sounds is ignored and the button is still used.
            try { UIAudioProvider.AddSounds(button, "list"); } catch { }
            return button;
        }

        public static bool ButtonShown
        {
            get
            {
                // Counts as shown only while attached to a panel with a resolved display of Flex.
                return _button != null && _button.panel != null
                    && _button.resolvedStyle.display == DisplayStyle.Flex;
            }
        }

        public static void AskForTest()
        {
            Ask();
        }

        private static void Ask()
        {
            // re-checked: the menu can still be up when the mission ends
            if (!Available || MenuScreenController.Instance == null) return;
            // ReturnToHub runs only if the host confirms.
            MenuScreenController.Instance.ShowConfirmationPopup(
                "RETURN TO HUB", "END THIS MISSION FOR EVERYONE AND GO BACK TO THE HUB TO START AGAIN?",
                ReturnToHub, null, null);
        }

        /// <summary>
        /// Skips the confirmation, but ReturnToHub still checks Available.
        /// </summary>
        public static void ReturnNow()
        {
            ReturnToHub();
        }

        private static void ReturnToHub()
        {
            // Checked again because the popup can be answered after the situation has changed.
            if (!Available) return;
            // A failure to close the menu doesn't stop the return.
            try { if (MenuScreenController.IsOpen()) MenuScreenController.Instance.CloseTop(false); }
            catch { }
            Log.Info("The host ends the mission: everyone returns to the hub.");
            Notice.ShowAll("The host ended the mission: everyone returns to the hub.");
            ClientGame.Current.EndGame((byte)1);
        }
    }
}
