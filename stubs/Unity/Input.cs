// Plain stand-in for Unity's Input System package (UnityEngine.InputSystem, .Controls, .Utilities), written from the
// plug-in's calls; not the package's code. The host's part presses controls through the stand-in-only
// InputSystem.StandInPress / StandInHold / StandInValue; they take effect at the start of the next frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        readonly TValue[] array;

        public ReadOnlyArray(TValue[] array) => this.array = array;
        public int Count => array?.Length ?? 0;
        public TValue this[int index] => array[index];
        public TValue[] ToArray() => array == null ? new TValue[0] : (TValue[])array.Clone();
        public IEnumerator<TValue> GetEnumerator() => ((IEnumerable<TValue>)(array ?? new TValue[0])).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl
    {
        internal bool down, pressedFrame, releasedFrame;

        public bool isPressed => down;
        public bool wasPressedThisFrame => pressedFrame;
        public bool wasReleasedThisFrame => releasedFrame;
        public float ReadValue() => down ? 1f : 0f;
        public override object ReadValueAsObject() => ReadValue();
    }

    public class KeyControl : ButtonControl
    {
    }

    public class Vector2Control : InputControl
    {
        internal Vector2 value;
        public Vector2 ReadValue() => value;
        public override object ReadValueAsObject() => value;
    }

    public class StickControl : Vector2Control
    {
    }

    public class DeltaControl : Vector2Control
    {
    }
}

namespace UnityEngine.InputSystem
{
    public class InputControl
    {
        public string name { get; internal set; }
        public string displayName { get; internal set; }
        public string path => "/" + device?.name + "/" + name;
        public InputDevice device { get; internal set; }
        public virtual object ReadValueAsObject() => null;
        public override string ToString() => path;
    }

    public class InputDevice : InputControl
    {
        readonly Dictionary<string, InputControl> controls = new Dictionary<string, InputControl>(StringComparer.OrdinalIgnoreCase);

        protected InputDevice(string layout)
        {
            name = layout;
            displayName = layout;
            device = this;
        }

        public IEnumerable<InputControl> allControls => controls.Values;

        protected T Add<T>(string controlName, string display = null) where T : InputControl, new()
        {
            var c = new T { name = controlName, displayName = display ?? controlName, device = this };
            controls[controlName] = c;
            return c;
        }

        public InputControl this[string path] => TryGetChildControl(path);

        /// <summary>
        /// Only a direct control name matches here, case-insensitive and with slashes trimmed;
        /// Unity also resolves nested paths such as leftStick/x and wildcards, which give null in
        /// this stub.
        /// </summary>
        public InputControl TryGetChildControl(string path) =>
            path != null && controls.TryGetValue(path.Trim('/'), out var c) ? c : null;
    }

    public class Keyboard : InputDevice
    {
        /// <summary>
        /// In this stub current starts as a fresh device and can be set from outside, as for Mouse
        /// and Gamepad; in Unity the setter is not public and current is null until such a device
        /// is added.
        /// </summary>
        public static Keyboard current { get; set; } = new Keyboard();

        public Keyboard() : base("Keyboard")
        {
            for (char ch = 'a'; ch <= 'z'; ch++)
            {
                Add<KeyControl>(ch.ToString(), char.ToUpperInvariant(ch).ToString());
            }
            for (int d = 0; d <= 9; d++)
            {
                Add<KeyControl>("digit" + d, d.ToString());
                Add<KeyControl>("numpad" + d, "Num " + d);
            }
            for (int f = 1; f <= 12; f++)
            {
                Add<KeyControl>("f" + f, "F" + f);
            }
            var named = new (string, string)[]
            {
                ("space", "Space"), ("enter", "Enter"), ("tab", "Tab"), ("backquote", "`"), ("quote", "'"), ("semicolon", ";"),
                ("comma", ","), ("period", "."), ("slash", "/"), ("backslash", "\\"), ("leftBracket", "["), ("rightBracket", "]"),
                ("minus", "-"), ("equals", "="), ("leftShift", "Left Shift"), ("rightShift", "Right Shift"), ("leftAlt", "Left Alt"),
                ("rightAlt", "Right Alt"), ("leftCtrl", "Left Control"), ("rightCtrl", "Right Control"), ("escape", "Escape"),
                ("leftArrow", "Left Arrow"), ("rightArrow", "Right Arrow"), ("upArrow", "Up Arrow"), ("downArrow", "Down Arrow"),
                ("backspace", "Backspace"), ("pageDown", "Page Down"), ("pageUp", "Page Up"), ("home", "Home"), ("end", "End"),
                ("insert", "Insert"), ("delete", "Delete"), ("capsLock", "Caps Lock"), ("numLock", "Num Lock"),
                ("printScreen", "Print Screen"), ("scrollLock", "Scroll Lock"), ("pause", "Pause"), ("numpadEnter", "Num Enter"),
                ("numpadDivide", "Num /"), ("numpadMultiply", "Num *"), ("numpadPlus", "Num +"), ("numpadMinus", "Num -"),
                ("numpadPeriod", "Num ."), ("numpadEquals", "Num =")
            };
            foreach (var (n, d) in named)
            {
                Add<KeyControl>(n, d);
            }
            Add<ButtonControl>("anyKey", "Any Key");
        }

        KeyControl Key(string n) => (KeyControl)this[n];
        public KeyControl escapeKey => Key("escape");
        public KeyControl enterKey => Key("enter");
        public KeyControl spaceKey => Key("space");
        public KeyControl tabKey => Key("tab");
        public KeyControl leftArrowKey => Key("leftArrow");
        public KeyControl rightArrowKey => Key("rightArrow");
        public KeyControl upArrowKey => Key("upArrow");
        public KeyControl downArrowKey => Key("downArrow");
        public KeyControl leftShiftKey => Key("leftShift");
        public KeyControl leftCtrlKey => Key("leftCtrl");
        public KeyControl leftBracketKey => Key("leftBracket");
        public KeyControl rightBracketKey => Key("rightBracket");
        public KeyControl eKey => Key("e");
        public KeyControl qKey => Key("q");
        public KeyControl fKey => Key("f");
        public KeyControl tKey => Key("t");
        public ButtonControl anyKey => (ButtonControl)this["anyKey"];
    }

    public class Mouse : InputDevice
    {
        public static Mouse current { get; set; } = new Mouse();

        public Mouse() : base("Mouse")
        {
            Add<ButtonControl>("leftButton", "Left Button");
            Add<ButtonControl>("rightButton", "Right Button");
            Add<ButtonControl>("middleButton", "Middle Button");
            Add<Vector2Control>("position", "Position");
            Add<DeltaControl>("delta", "Delta");
            Add<DeltaControl>("scroll", "Scroll");
        }

        public ButtonControl leftButton => (ButtonControl)this["leftButton"];
        public ButtonControl rightButton => (ButtonControl)this["rightButton"];
        public ButtonControl middleButton => (ButtonControl)this["middleButton"];
        public Vector2Control position => (Vector2Control)this["position"];
        public DeltaControl delta => (DeltaControl)this["delta"];
        public DeltaControl scroll => (DeltaControl)this["scroll"];
    }

    public class Gamepad : InputDevice
    {
        public static Gamepad current { get; set; } = new Gamepad();

        public Gamepad() : base("Gamepad")
        {
            foreach (var n in new[] { "buttonSouth", "buttonNorth", "buttonEast", "buttonWest", "leftShoulder", "rightShoulder",
                "leftTrigger", "rightTrigger", "start", "select", "leftStickPress", "rightStickPress" })
            {
                Add<ButtonControl>(n);
            }
            Add<StickControl>("leftStick");
            Add<StickControl>("rightStick");
            Add<Vector2Control>("dpad");
        }

        public ButtonControl buttonSouth => (ButtonControl)this["buttonSouth"];
        public ButtonControl buttonNorth => (ButtonControl)this["buttonNorth"];
        public ButtonControl buttonEast => (ButtonControl)this["buttonEast"];
        public ButtonControl buttonWest => (ButtonControl)this["buttonWest"];
        public ButtonControl leftShoulder => (ButtonControl)this["leftShoulder"];
        public ButtonControl rightShoulder => (ButtonControl)this["rightShoulder"];
        public ButtonControl leftTrigger => (ButtonControl)this["leftTrigger"];
        public ButtonControl rightTrigger => (ButtonControl)this["rightTrigger"];
        public ButtonControl startButton => (ButtonControl)this["start"];
        public StickControl leftStick => (StickControl)this["leftStick"];
        public StickControl rightStick => (StickControl)this["rightStick"];
    }

    public static class InputSystem
    {
        static readonly List<string> pendingPress = new List<string>();
        static readonly Dictionary<string, bool> pendingHold = new Dictionary<string, bool>();
        static readonly Dictionary<string, Vector2> pendingValue = new Dictionary<string, Vector2>();
        static readonly HashSet<ButtonControl> pulsed = new HashSet<ButtonControl>();
        static readonly List<ButtonControl> touched = new List<ButtonControl>();
        static readonly List<Vector2Control> oneFrameValues = new List<Vector2Control>();
        internal static readonly List<InputAction> enabledActions = new List<InputAction>();

        public static ReadOnlyArray<InputDevice> devices =>
            new ReadOnlyArray<InputDevice>(new InputDevice[] { Keyboard.current, Mouse.current, Gamepad.current }.Where(d => d != null).ToArray());

        // Stand-in only: presses the control at that path for one frame (down in the next frame, up in the one after).
        public static void StandInPress(string controlPath)
        {
            lock (pendingPress)
            {
                pendingPress.Add(controlPath);
            }
        }

        // Stand-in only: holds the control down (true) or lets it go (false) from the next frame on.
        public static void StandInHold(string controlPath, bool down)
        {
            lock (pendingPress)
            {
                pendingHold[controlPath] = down;
            }
        }

        // Stand-in only: a 2D value (mouse delta/scroll for one frame; stick or position kept) from the next frame on.
        public static void StandInValue(string controlPath, Vector2 value)
        {
            lock (pendingPress)
            {
                pendingValue[controlPath] = value;
            }
        }

        // "<Keyboard>/leftBracket" -> the current keyboard's leftBracket control; null for a path that names none.
        public static InputControl FindControl(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }
            var p = path.Trim();
            int slash = p.IndexOf('/', p.StartsWith("/") ? 1 : 0);
            if (slash < 0)
            {
                return null;
            }
            string layout = p.Substring(0, slash).Trim('/', '<', '>');
            string control = p.Substring(slash + 1);
            // Only the Keyboard, Mouse (also reached as Pointer) and Gamepad layouts are known
            // here, each mapped to its current device; Unity's FindControl searches every added
            // device and layout, so other layouts give null only in this stub.
            InputDevice device = layout.Equals("Keyboard", StringComparison.OrdinalIgnoreCase) ? Keyboard.current
                : layout.Equals("Mouse", StringComparison.OrdinalIgnoreCase) || layout.Equals("Pointer", StringComparison.OrdinalIgnoreCase) ? Mouse.current
                : layout.Equals("Gamepad", StringComparison.OrdinalIgnoreCase) ? (InputDevice)Gamepad.current : null;
            return device?.TryGetChildControl(control);
        }

        // Called by EngineLoop.Frame before Update: applies what the host's part pressed, then runs action callbacks.
        internal static void BeginFrame()
        {
            var wasDown = new Dictionary<ButtonControl, bool>();
            foreach (var b in touched)
            {
                b.pressedFrame = false;
                b.releasedFrame = false;
                if (pulsed.Contains(b))
                {
                    b.down = false;
                    b.releasedFrame = true;
                }
            }
            pulsed.Clear();
            foreach (var v in oneFrameValues)
            {
                v.value = Vector2.zero;
            }
            oneFrameValues.Clear();
            string[] presses;
            KeyValuePair<string, bool>[] holds;
            KeyValuePair<string, Vector2>[] values;
            lock (pendingPress)
            {
                presses = pendingPress.ToArray();
                holds = pendingHold.ToArray();
                values = pendingValue.ToArray();
                pendingPress.Clear();
                pendingHold.Clear();
                pendingValue.Clear();
            }
            var changed = new List<ButtonControl>();
            foreach (var path in presses)
            {
                if (FindControl(path) is ButtonControl b)
                {
                    if (!b.down)
                    {
                        b.down = true;
                        b.pressedFrame = true;
                        b.releasedFrame = false;
                        changed.Add(b);
                    }
                    pulsed.Add(b);
                    Touch(b);
                }
            }
            foreach (var h in holds)
            {
                if (FindControl(h.Key) is ButtonControl b)
                {
                    pulsed.Remove(b);
                    if (b.down != h.Value)
                    {
                        b.down = h.Value;
                        b.pressedFrame = h.Value;
                        b.releasedFrame = !h.Value;
                        changed.Add(b);
                    }
                    Touch(b);
                }
            }
            foreach (var v in values)
            {
                if (FindControl(v.Key) is Vector2Control c)
                {
                    c.value = v.Value;
                    if (c is DeltaControl)
                    {
                        oneFrameValues.Add(c);
                    }
                }
            }
            foreach (var b in touched)
            {
                if (b.releasedFrame && !changed.Contains(b))
                {
                    changed.Add(b);
                }
            }
            if (changed.Count > 0 && Keyboard.current != null)
            {
                var any = Keyboard.current.anyKey;
                bool anyDown = Keyboard.current.allControls.OfType<KeyControl>().Any(k => k.down);
                if (any.down != anyDown)
                {
                    any.down = anyDown;
                    any.pressedFrame = anyDown;
                    any.releasedFrame = !anyDown;
                    Touch(any);
                }
            }
            foreach (var action in enabledActions.ToArray())
            {
                action.Update(changed);
            }
        }

        static void Touch(ButtonControl b)
        {
            if (!touched.Contains(b))
            {
                touched.Add(b);
            }
        }
    }

    public static class InputControlPath
    {
        [Flags]
        public enum HumanReadableStringOptions
        {
            None = 0,
            OmitDevice = 2,
            UseShortNames = 4
        }

        public static string ToHumanReadableString(string path, HumanReadableStringOptions options = HumanReadableStringOptions.None, InputControl control = null) =>
            ToHumanReadableString(path, out _, out _, options, control);

        // "<Keyboard>/leftBracket" gives device "Keyboard", control "leftBracket", and "[" (or "[ [Keyboard]").
        public static string ToHumanReadableString(string path, out string deviceLayoutName, out string controlPath,
            HumanReadableStringOptions options = HumanReadableStringOptions.None, InputControl control = null)
        {
            deviceLayoutName = null;
            controlPath = null;
            if (string.IsNullOrEmpty(path))
            {
                return "";
            }
            int slash = path.IndexOf('/', path.StartsWith("/") ? 1 : 0);
            if (slash < 0)
            {
                return path;
            }
            deviceLayoutName = path.Substring(0, slash).Trim('/', '<', '>');
            controlPath = path.Substring(slash + 1);
            var found = InputSystem.FindControl(path);
            // UseShortNames is ignored here; with it, Unity shows a control's short display name
            // where one exists.
            string shown = found != null ? found.displayName : controlPath;
            return (options & HumanReadableStringOptions.OmitDevice) != 0 ? shown : shown + " [" + deviceLayoutName + "]";
        }
    }

    public enum InputActionType
    {
        Value,
        Button,
        PassThrough
    }

    public enum InputActionPhase
    {
        Disabled,
        Waiting,
        Started,
        Performed,
        Canceled
    }

    public struct InputBinding
    {
        public string name { get; set; }
        public string path { get; set; }
        public string overridePath { get; set; }
        public string groups { get; set; }
        public string interactions { get; set; }
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }
        public string effectivePath => string.IsNullOrEmpty(overridePath) ? path : overridePath;

        public InputBinding(string path, string action = null, string groups = null, string processors = null,
            string interactions = null, string name = null)
        {
            // The action and processors arguments are dropped here; Unity's InputBinding keeps
            // both as properties.
            this.path = path;
            this.name = name;
            this.groups = groups;
            this.interactions = interactions;
            overridePath = null;
            isComposite = false;
            isPartOfComposite = false;
        }

        public override string ToString() => effectivePath;
    }

    public class InputAction
    {
        public struct CallbackContext
        {
            internal InputAction actionValue;
            internal InputActionPhase phaseValue;
            public InputAction action => actionValue;
            public InputActionPhase phase => phaseValue;
            public InputControl control => actionValue?.activeControl;
            public bool started => phaseValue == InputActionPhase.Started;
            public bool performed => phaseValue == InputActionPhase.Performed;
            public bool canceled => phaseValue == InputActionPhase.Canceled;
            public double time => Time.realtimeSinceStartup;
            public T ReadValue<T>() where T : struct => actionValue.ReadValue<T>();
            public object ReadValueAsObject() => actionValue?.activeControl?.ReadValueAsObject();
            public bool ReadValueAsButton() => actionValue != null && actionValue.IsPressed();
        }

        readonly List<InputBinding> bindingList = new List<InputBinding>();
        int pressedFrame = -1, releasedFrame = -1;
        bool held;

        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null,
            string interactions = null, string processors = null, string expectedControlType = null)
        {
            this.name = name;
            this.type = type;
            // interactions, processors and expectedControlType are ignored and the binding is
            // added without them, unlike Unity, which stores them.
            if (!string.IsNullOrEmpty(binding))
            {
                AddBinding(binding);
            }
        }

        public string name { get; }
        public InputActionType type { get; }
        public Guid id { get; } = Guid.NewGuid();
        public bool enabled { get; private set; }
        public InputActionPhase phase { get; private set; } = InputActionPhase.Disabled;
        public InputControl activeControl { get; private set; }
        public ReadOnlyArray<InputBinding> bindings => new ReadOnlyArray<InputBinding>(bindingList.ToArray());
        public ReadOnlyArray<InputControl> controls =>
            new ReadOnlyArray<InputControl>(bindingList.Select(b => InputSystem.FindControl(b.effectivePath)).Where(c => c != null).ToArray());
        public bool triggered => enabled && pressedFrame == Time.frameCount;

        public event Action<CallbackContext> started;
        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;

        /// <summary>
        /// Returns the action itself here; Unity's AddBinding returns a binding-syntax object for
        /// further setup of that binding.
        /// </summary>
        public InputAction AddBinding(string path, string interactions = null, string processors = null, string groups = null)
        {
            bindingList.Add(new InputBinding(path, name, groups, processors, interactions));
            return this;
        }

        public void ApplyBindingOverride(int bindingIndex, string path)
        {
            var b = bindingList[bindingIndex];
            b.overridePath = path;
            bindingList[bindingIndex] = b;
        }

        public void Enable()
        {
            if (enabled)
            {
                return;
            }
            enabled = true;
            phase = InputActionPhase.Waiting;
            held = controls.OfType<ButtonControl>().Any(b => b.isPressed);
            InputSystem.enabledActions.Add(this);
        }

        public void Disable()
        {
            if (!enabled)
            {
                return;
            }
            enabled = false;
            held = false;
            phase = InputActionPhase.Disabled;
            InputSystem.enabledActions.Remove(this);
        }

        public void Dispose() => Disable();

        public bool IsPressed() => enabled && held;
        public bool WasPressedThisFrame() => enabled && pressedFrame == Time.frameCount;
        public bool WasReleasedThisFrame() => enabled && releasedFrame == Time.frameCount;
        public bool WasPerformedThisFrame() => WasPressedThisFrame();

        public T ReadValue<T>() where T : struct
        {
            object v = activeControl?.ReadValueAsObject();
            if (v is T t)
            {
                return t;
            }
            if (typeof(T) == typeof(float))
            {
                return (T)(object)(held ? 1f : 0f);
            }
            // A type that matches neither the control's value nor float gives default in this
            // stub; Unity throws InvalidOperationException for such a mismatch.
            return default;
        }

        // Called at the start of a frame with the button controls whose state changed.
        internal void Update(List<ButtonControl> changed)
        {
            // type is not consulted here, and only button controls drive the phase and callbacks,
            // so stick, position and delta bindings never fire performed; Unity performs Value and
            // PassThrough actions on value changes of any bound control.
            var mine = controls.OfType<ButtonControl>().ToArray();
            var hit = changed.Where(mine.Contains).ToArray();
            if (hit.Length == 0)
            {
                return;
            }
            bool now = mine.Any(b => b.isPressed);
            // Frames run before this call advanced Time.frameCount, so "this frame" is the current count.
            if (now && !held)
            {
                held = true;
                activeControl = hit.FirstOrDefault(b => b.isPressed) ?? activeControl;
                pressedFrame = Time.frameCount;
                phase = InputActionPhase.Started;
                started?.Invoke(new CallbackContext { actionValue = this, phaseValue = InputActionPhase.Started });
                phase = InputActionPhase.Performed;
                performed?.Invoke(new CallbackContext { actionValue = this, phaseValue = InputActionPhase.Performed });
            }
            else if (!now && held)
            {
                held = false;
                releasedFrame = Time.frameCount;
                phase = InputActionPhase.Canceled;
                canceled?.Invoke(new CallbackContext { actionValue = this, phaseValue = InputActionPhase.Canceled });
                phase = InputActionPhase.Waiting;
            }
        }

        public override string ToString() => name;
    }

    public class InputActionReference : ScriptableObject
    {
        public InputAction action { get; set; }
        public static InputActionReference Create(InputAction action) => new InputActionReference { action = action };
    }
}
