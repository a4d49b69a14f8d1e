// Plain stand-in for the game's input services (CG.Input), written from the plug-in's calls; not the game's code.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace CG.Input
{
    public enum InputStateRequestType
    {
        None,
        Block,
        CompletelyDisabled
    }

    // Who wants the game's input actions blocked, and how much.
    public static class InputActionMapRequests
    {
        private static readonly Dictionary<IInputActionMapRequest, InputStateRequestType> requests =
            new Dictionary<IInputActionMapRequest, InputStateRequestType>();

        public static IReadOnlyDictionary<IInputActionMapRequest, InputStateRequestType> Requests => requests;

        // The strongest request in force.
        public static InputStateRequestType Current
        {
            get
            {
                InputStateRequestType strongest = InputStateRequestType.None;
                foreach (InputStateRequestType type in requests.Values)
                {
                    if (type > strongest)
                    {
                        strongest = type;
                    }
                }
                return strongest;
            }
        }

        public static void AddOrChangeRequest(IInputActionMapRequest requester, InputStateRequestType type) => requests[requester] = type;

        public static void RemoveRequest(IInputActionMapRequest requester) => requests.Remove(requester);
    }

    // The cursor shows while any source asks for it.
    public static class CursorUtility
    {
        private static readonly HashSet<IShowCursorSource> sources = new HashSet<IShowCursorSource>();

        public static bool CursorShown => sources.Count > 0;

        public static void ShowCursor(IShowCursorSource source, bool show)
        {
            if (show)
            {
                sources.Add(source);
            }
            else
            {
                sources.Remove(source);
            }
            Cursor.visible = CursorShown;
        }
    }

    // A game service: Instance is what the host's part set, else the first live one.
    public class ServiceBase<T> : MonoBehaviour where T : ServiceBase<T>
    {
        static T instance;

        public static T Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = FindObjectOfType<T>();
                }
                return instance;
            }
            set => instance = value;
        }
    }

    // The game's input actions.
    public class InputActionReferences
    {
        public InputActionReference Fire1;
        public InputActionReference Fire2;
    }

    public class InputService : ServiceBase<InputService>
    {
        public InputActionReferences InputActionReferences = new InputActionReferences();
        public bool UsingGamepad { get; set; }

        // The game's fire actions: the left and right mouse buttons.
        private void Awake()
        {
            InputActionReferences.Fire1 = Action("Fire1", "<Mouse>/leftButton");
            InputActionReferences.Fire2 = Action("Fire2", "<Mouse>/rightButton");
        }

        private static InputActionReference Action(string name, string path)
        {
            var action = new InputAction(name, InputActionType.Button, path);
            action.Enable();
            return InputActionReference.Create(action);
        }
    }
}
