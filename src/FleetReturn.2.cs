using System;
using CG.Game;
using CG.Space;
using Photon.Pun;
using UI.Core.Audio;
using UnityEngine;
using UnityEngine.UIElements;

namespace VoidCrewFleet
{
    // The host also ends the mission for everyone, with RETURN TO HUB in the escape menu.
    //
    // Once a ship is gone, the host's escape menu gains a RETURN TO HUB button that asks with the
    // game's own confirmation popup; when the host accepts, the mission ends for every player and
    // everyone returns to the hub. It stops being offered once the hub has been reached.
    internal static class FleetReturn
    {
        internal const string Feature = "Return to hub";

        /// <summary>
        /// Compared by reference with the active session, so a new session makes this stale and
        /// hides the button without any reset.
        /// </summary>
        static object _lostIn;          // session in which a ship was lost
        static Button _button;

        internal static void OnShipLost(PlayerControlledShip ship) => _lostIn = GameSessionManager.ActiveSession;

        // A ship was lost in this session. The host alone can return everyone to the hub, and is
        // told so.
        internal static void ShipWasLost()
        {
            _lostIn = GameSessionManager.ActiveSession;
            if (PhotonNetwork.IsMasterClient)
                Notice.Show("You're the host: carry on with the ships that are left, or end the mission "
                            + "for everyone with RETURN TO HUB in the escape menu.");
        }

        internal static bool Available
        {
            get
            {
                try
                {
                    // Only the host, away from the hub, and only with a fleet of two or more
                    // ships.
                    if (!PhotonNetwork.IsMasterClient || GameSessionManager.InHub
                        || FleetSession.ShipCount < 2)
                        return false;
                    if (_lostIn == null || _lostIn != GameSessionManager.ActiveSession)
                        return false;
                    var game = ClientGame.Current;
                    return game != null && game.GameState != ClientGameState.Summary;
                }
                catch { return false; }
            }
        }

        // OnEnter is when the menu (re)creates the page, so the button is re-checked there.
        [GamePatch(Feature, "EscapeMenu", "OnEnter", PatchKind.Postfix)]
        static void EscapeMenuPostfix(EscapeMenu __instance)
        {
            try
            {
                bool available = Available;
                // A null panel means the menu rebuilt its page and the old button is detached, so
                // a new one is made and inserted.
                if (available && (_button == null || _button.panel == null))
                    _button = MakeButton(__instance);
                // When the button exists but is not available, it is hidden rather than removed.
                if (_button != null)
                    _button.style.display = available ? DisplayStyle.Flex : DisplayStyle.None;
            }
            catch (Exception e) { Log.Failure("Adding RETURN TO HUB to the escape menu", e); }
        }

        // Just before MAIN MENU, styled like it.
        static Button MakeButton(EscapeMenu menu)
        {
            var root = menu != null && menu.UIDoc != null ? menu.UIDoc.rootVisualElement : null;
            var main = root?.Q<Button>("button_main_menu");
            if (main == null || main.parent == null)
            {
                // Warned once only: this runs every time the escape menu opens.
                Log.WarnOnce("escape menu button",
                             "The escape menu has no MAIN MENU button to put RETURN TO HUB beside "
                             + "(a game update?).");
                return null;
            }

            var button = new Button { name = "button_fleet_return_to_hub", text = "RETURN TO HUB" };
            // Copying MAIN MENU's style classes makes the button look the same as it.
            foreach (var styleClass in main.GetClasses()) button.AddToClassList(styleClass);
            button.clicked += Ask;
            // Inserting at MAIN MENU's own index puts the new button directly before it.
            main.parent.Insert(main.parent.IndexOf(main), button);
            // The click sounds are optional, so a failure here still keeps the button.
            try { UIAudioProvider.AddSounds(button, "list"); }
            catch { }
            return button;
        }

        // The game's own ask-first popup.
        static void Ask()
        {
            // Checked again on click, because the state may have changed since the menu opened.
            if (!Available || MenuScreenController.Instance == null) return;
            MenuScreenController.Instance.ShowConfirmationPopup(
                "RETURN TO HUB", "END THIS MISSION FOR EVERYONE AND GO BACK TO THE HUB TO START AGAIN?",
                ReturnToHub, null);
        }

        internal static bool ButtonShown
            => _button != null && _button.panel != null
               && _button.resolvedStyle.display == DisplayStyle.Flex;

        // For tests: the ask-first popup, and the return itself.
        internal static void AskForTest() => Ask();
        internal static void ReturnNow() => ReturnToHub();

        // The game's own end of the mission, for every client.
        static void ReturnToHub()
        {
            if (!Available) return;   // the menu may have been left with the popup still open
            try
            {
                // The menu is closed first so it is not left open over the end of the mission.
                if (MenuScreenController.IsOpen()) MenuScreenController.Instance.CloseTop(false);
            }
            catch { }
            Log.Info("The host ends the mission: everyone returns to the hub.");
            Notice.ShowAll("The host ended the mission: everyone returns to the hub.");
            ClientGame.Current.EndGame(1);
        }
    }
}
