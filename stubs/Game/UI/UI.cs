// Plain stand-in for the game's shared UI parts (UI, UI.Core, UI.Core.Audio, UI.Settings), written from the plug-in's calls; not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UI.MainHUD;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace UI
{
    public static class UItoolkitExtensionMethods
    {
        // A click handler that reacts to the given button whatever else the element filters.
        public static void AddUnfilteredClickable(VisualElement element, Clickable clickable, MouseButton button)
        {
            element.AddManipulator(clickable);
        }

        public static void AddClickedEvent(Button button, Action onClick)
        {
            button.clicked += onClick;
        }

        // A copy of the template's tree (the flag only says whether the copy ignores the template's own picking).
        public static TemplateContainer InstantiateWithIgnore(this VisualTreeAsset asset, bool ignorePicking)
        {
            TemplateContainer copy = asset.Instantiate();
            if (ignorePicking)
            {
                copy.pickingMode = PickingMode.Ignore;
            }
            return copy;
        }
    }
}

namespace UI.Core
{
    // The game's screens are UI documents on a shared panel; a stand-in screen's document is built
    // from a template whose build makes the named elements the game's screens have.
    internal static class ScreenDocuments
    {
        private static PanelSettings shared;

        public static PanelSettings Shared => shared != null ? shared : (shared = ScriptableObject.CreateInstance<PanelSettings>());

        public static VisualTreeAsset Template(string name, Action<VisualElement> build)
        {
            VisualTreeAsset template = ScriptableObject.CreateInstance<VisualTreeAsset>();
            template.name = name;
            template.StandInBuild = build;
            return template;
        }

        // The owner's document, on the shared panel, built from the template when it is empty.
        public static UIDocument Ensure(Component owner, VisualTreeAsset template)
        {
            UIDocument doc = owner.GetComponent<UIDocument>();
            if (doc == null)
            {
                doc = owner.gameObject.AddComponent<UIDocument>();
            }
            if (doc.visualTreeAsset == null)
            {
                doc.visualTreeAsset = template;
            }
            if (doc.panelSettings == null)
            {
                doc.panelSettings = Shared;
            }
            if (doc.rootVisualElement.childCount == 0 && doc.visualTreeAsset != null)
            {
                doc.visualTreeAsset.CloneTree(doc.rootVisualElement);
            }
            return doc;
        }
    }

    // A key prompt: the key ("Key" label) and what it does ("Action" label).
    public class KeyBindVE : StateVE
    {
        private readonly Label keyLabel;
        private readonly Label actionLabel;
        private readonly VisualElement progress;

        public KeyBindVE(string name, string key, bool keyFirst)
        {
            this.name = name;
            AddToClassList("keybind");
            keyLabel = new Label { name = "Key" };
            actionLabel = new Label { name = "Action" };
            progress = new VisualElement { name = "Progress" };
            if (keyFirst)
            {
                Add(keyLabel);
                Add(actionLabel);
            }
            else
            {
                Add(actionLabel);
                Add(keyLabel);
            }
            Add(progress);
            Key = key;
        }

        public string Key
        {
            get => keyLabel.text;
            private set => keyLabel.text = value ?? "";
        }

        public InputAction Action { get; private set; }

        public float Progress { get; private set; }

        // Binds the prompt to an action; without a key of its own it shows the action's first binding.
        public void Init(string actionName, InputAction action)
        {
            Action = action;
            if (actionName != null)
            {
                actionLabel.text = actionName;
            }
            if (string.IsNullOrEmpty(Key) && action != null && action.bindings.Count > 0)
            {
                Key = action.bindings[0].effectivePath;
            }
        }

        public void SetProgress(float value)
        {
            Progress = Mathf.Clamp01(value);
            progress.style.width = new Length(Progress * 100f, LengthUnit.Percent);
        }
    }

    // How long a rank has been held (shown beside the rank).
    public struct Times
    {
        public int Days;
        public int Hours;
    }

    // A player's rank badge.
    public class RankDisplayVE : VisualElement
    {
        private readonly Label rankLabel = new Label { name = "RankLabel" };

        public int Rank { get; private set; }
        public bool Free { get; private set; }

        public RankDisplayVE()
        {
            Add(rankLabel);
        }

        public void Show(int rank, bool free, bool animate, Times times)
        {
            Rank = rank;
            Free = free;
            rankLabel.text = rank.ToString();
            EnableInClassList("rank--free", free);
        }
    }
}

namespace UI.Core.Audio
{
    // Hover and click sounds of UI elements, by sound group.
    public static class UIAudioProvider
    {
        public static void AddSounds(VisualElement element, string group)
        {
            element.AddToClassList("audio-hover__" + group);
            element.AddToClassList("audio-click__" + group);
        }
    }
}

namespace UI.Settings
{
    // A setting whose value stays between a minimum and a maximum.
    public class ClampedSetting<T> where T : IComparable<T>
    {
        protected T min;
        protected T max;
        protected T value;

        public event Action<T> OnValueChanged;

        public ClampedSetting(T value, T min, T max)
        {
            this.min = min;
            this.max = max;
            this.value = Clamp(value);
        }

        public T MinValue => min;
        public T MaxValue => max;
        public T Value => value;

        public T Clamp(T candidate)
        {
            if (candidate.CompareTo(min) < 0)
            {
                return min;
            }
            return candidate.CompareTo(max) > 0 ? max : candidate;
        }

        public void SetValue(T newValue, bool silent)
        {
            value = Clamp(newValue);
            if (!silent)
            {
                OnValueChanged?.Invoke(value);
            }
        }
    }

    public class IntSetting : ClampedSetting<int>
    {
        public IntSetting(int value, int min, int max) : base(value, min, max)
        {
        }
    }

    // A settings row with an int slider (and optional step markers).
    public class SliderIntSettingEntryVE : VisualElement
    {
        public enum NumberDisplayMode
        {
            Number,
            Steps,
            StepsWithValue,
        }

        public SliderInt slider;
        private IntSetting setting;
        private readonly Label valueLabel = new Label { name = "ValueLabel" };
        private readonly VisualElement stepContainer = new VisualElement { name = "StepContainer" };

        public SliderIntSettingEntryVE(string label, NumberDisplayMode mode = NumberDisplayMode.Number)
        {
            DisplayMode = mode;
            slider = new SliderInt(label, 0, 1);
            Add(slider);
            Add(valueLabel);
            Add(stepContainer);
        }

        public int HighValue { get; set; }

        public NumberDisplayMode DisplayMode { get; set; }

        public IntSetting Setting => setting;

        public void Bind(IntSetting intSetting)
        {
            setting = intSetting;
            slider.lowValue = intSetting.MinValue;
            slider.highValue = intSetting.MaxValue;
            HighValue = intSetting.MaxValue;
            if (DisplayMode != NumberDisplayMode.Number)
            {
                for (int step = intSetting.MinValue; step <= intSetting.MaxValue; step++)
                {
                    var selector = new VisualElement { name = step.ToString() };
                    selector.AddToClassList("step-selector");
                    stepContainer.Add(selector);
                }
            }
            Reload();
        }

        // Shows the bound setting's value again.
        public void Reload()
        {
            if (setting != null)
            {
                slider.SetValueWithoutNotify(setting.Value);
            }
            UpdateLabels();
        }

        private void UpdateLabels()
        {
            valueLabel.text = setting != null ? setting.Value.ToString() : "";
        }
    }
}

namespace UI.CharacterHUD
{
    // Gives a UI document its localized texts.
    public class UILocalizationProvider : MonoBehaviour
    {
        private UnityEngine.Localization.LocalizedStringTable localizationData;

        public static UILocalizationProvider AddUILocalizationProviderAtRuntime(GameObject target,
            UnityEngine.Localization.LocalizedStringTable table, UIDocument document)
        {
            UILocalizationProvider provider = target.AddComponent<UILocalizationProvider>();
            provider.localizationData = table;
            return provider;
        }
    }
}
