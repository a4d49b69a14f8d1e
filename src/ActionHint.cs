/*
 * Shows one extra key prompt in the HUD's row of key hints, and records where the local player is
 * looking. Sources call Set or Clear, which keep one Hint per source in a dictionary and call
 * Refresh. Refresh picks the highest priority and pushes its key, hold or press style, words and
 * progress into a single KeyBindVE. Ensure places that prompt in the HUD and puts it back there if
 * the HUD is rebuilt. Prepare places it ahead of need. The _shown fields cache what is already on
 * screen, so unchanged values cost no UI work, and they are reset whenever a fresh prompt is made.
 * Aim keeps the last camera pose the game's interaction raycast used.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using CG.GameLoopStateMachine;
using CG.GameLoopStateMachine.GameStates;
using Client.Player.Interactions;
using ToolClasses;
using UI.Core;
using UI.MainHUD;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace VoidCrewFleet
{
	#region Local inputs

	// A prompt in the game's own row of key hints at the bottom of the HUD: the game's own key prompt class, with a
	// key and the words for what pressing it does, hidden while nothing holds one up.
	//
	// Each source holds up at most one prompt, with a priority:
	//   punch   (0)
	//   hack    (10)
	// The highest priority held up is the one shown.
	internal static class ActionHint
	{
		public const int PunchPriority = 0;
		public const int HackPriority = 10;

		private static UIDocument _hud;
		private static VisualElement _hudRoot;
		private static KeyBindVE _prompt;
		private static Label _action;
		private static string _shownKey;
		private static bool _shownHold;
		/// <summary>
		/// Unscaled time before which Prepare won't try again, so the one-second throttle still
		/// runs while the game's time scale is zero.
		/// </summary>
		private static float _nextPrepare;

		// Puts the prompt into the HUD ahead of need, at most once a second, while in game.
		public static void Prepare()
		{
			// A prompt that is still attached to a panel is already in the HUD; once it is removed
			// from the hierarchy, panel is null and placing is retried.
			if (_prompt != null && _prompt.panel != null)
				return;

			if (Time.unscaledTime < _nextPrepare)
				return;
			// The next deadline is set before the in-game check, so failed attempts also wait a
			// second.
			_nextPrepare = Time.unscaledTime + 1f;

			GameStateMachine states = Singleton<GameStateMachine>.Instance;
			if (states == null || !(states.CurrentState is GSIngame))
				return;

			try
			{
				// When no source holds a hint, the new prompt stays hidden, as MakePrompt created
				// it.
				if (Ensure() && Hints.Count > 0)
					Refresh();
			}
			catch (Exception error)
			{
				Log.Failure("Putting the action prompt into the HUD", error);
			}
		}

		/// <summary>
		/// Holds up a prompt for a source: the key path to show, whether it is held or pressed, what it does and
		/// how far along it is. An empty action clears the source's prompt. The higher priority is the one shown
		/// when more than one holds one up.
		/// </summary>
		public static void Set(string source, int priority, string key, bool hold, string action, float progress = 0f)
		{
			if (string.IsNullOrEmpty(action))
			{
				Clear(source);
				return;
			}

			Hint old;
			// An identical hint returns early, so callers can call Set every frame without causing
			// a refresh; progress is compared exactly, so any change in it redraws.
			if (Hints.TryGetValue(source, out old) && old.Priority == priority && old.Key == key && old.Hold == hold && old.Action == action && old.Progress == progress)
				return;

			Hints[source] = new Hint { Priority = priority, Key = key, Hold = hold, Action = action, Progress = progress };
			Refresh();
		}

		public static void Clear(string source)
		{
			if (Hints.Remove(source))
				Refresh();
		}

		private static void Refresh()
		{
			try
			{
				Hint shown = default(Hint);
				bool any = false;
				// Equal priorities are skipped, so among ties the hint met first in the
				// dictionary's enumeration wins. With punch (0) and hack (10) both held, hack is
				// shown.
				foreach (Hint each in Hints.Values)
				{
					if (any && each.Priority <= shown.Priority)
						continue;

					shown = each;
					any = true;
				}

				// With nothing held, the prompt is only hidden and stays in the HUD, so showing it
				// again needs no rebuild.
				if (!any)
				{
					if (_prompt != null)
						_prompt.style.display = DisplayStyle.None;
					return;
				}

				if (!Ensure())
					return;

				// A null key is treated as empty, and SetKey then binds no input action.
				string key = shown.Key ?? "";
				if (key != _shownKey)
					SetKey(key);

				if (shown.Hold != _shownHold)
				{
					_shownHold = shown.Hold;
					_prompt.SetClassState("keybind-key-interaction", shown.Hold ? "hold" : "press");
				}

				if (_action != null && _action.text != shown.Action)
					_action.text = shown.Action;

				// _shownProgress starts at -1 after every new prompt or key, so even a progress of
				// 0 is sent.
				if (shown.Progress != _shownProgress)
				{
					_shownProgress = shown.Progress;
					_prompt.SetProgress(shown.Progress);
				}

				_prompt.style.display = DisplayStyle.Flex;
			}
			catch (Exception error)
			{
				Log.Failure("Showing the action prompt", error);
			}
		}

		private static UIDocument MainHud()
		{
			MainHUDUI mainHud = MainHUDUI.Instance;
			return mainHud != null ? mainHud.GetComponent<UIDocument>() : null;
		}

		// The prompt, placed in the HUD on the first go: in the game's row of key hints, at the end of it.
		// The key it puts first is empty, and is filled in by SetKey.
		private static bool Ensure()
		{
			UIDocument hud = MainHud();
			VisualElement root = hud != null ? hud.rootVisualElement : null;
			if (root == null)
				return false;

			// The prompt is reused only while it belongs to the same document and root and is
			// still attached.
			if (_prompt != null && hud == _hud && root == _hudRoot && _prompt.panel != null)
				return true;

			// The HUD was rebuilt underneath us, or the prompt was taken out of it.
			if (_prompt != null)
				_prompt.RemoveFromHierarchy();
			_prompt = null;
			_action = null;

			_hud = hud;
			_hudRoot = root;

			// Q returns the first descendant with this name, or null.
			VisualElement row = root.Q("InteractionInfoContainer");
			if (row == null)
			{
				Log.WarnOnce("action prompt row", "The game's HUD has no row of key prompts (InteractionInfoContainer), so the punch and hacking prompts don't show.");
				return false;
			}

			// Made by the game's own class and appended, so the game's own prompts keep their place.
			MakePrompt(row, "");
			return _prompt != null;
		}

		private static void MakePrompt(VisualElement row, string key)
		{
			KeyBindVE prompt = new KeyBindVE("FleetActionHint", key, false);
			// Ignoring picking keeps the prompt from catching pointer events meant for the HUD.
			prompt.pickingMode = PickingMode.Ignore;
			prompt.style.display = DisplayStyle.None;
			row.Add(prompt);

			_prompt = prompt;
			// Rich text is turned off, so action words are shown literally and any tags in them
			// are not parsed.
			_action = prompt.Q<Label>("Action");
			if (_action != null)
				_action.enableRichText = false;

			_shownKey = key;
			_shownHold = false;
			// -1 is never a real progress, so the first Refresh always sends one.
			_shownProgress = -1f;
			// This matches _shownHold being false, so a hold hint flips the class in Refresh.
			_prompt.SetClassState("keybind-key-interaction", "press");
		}

		private static void SetKey(string key)
		{
			InputAction input = key.Length > 0 ? KeyAction(key, null) : null;

			// GiveKey fails only when the Key property wasn't found. A new prompt is then built
			// with the key in its constructor. Because MakePrompt resets _shownHold to false,
			// Refresh re-applies a hold state right after this call.
			if (!GiveKey(_prompt, key, input))
			{
				// The key can't be given to the prompt: a fresh one is made with it instead.
				VisualElement row = _prompt.parent;
				_prompt.RemoveFromHierarchy();
				MakePrompt(row, key);
				_prompt.Init(null, input);
			}

			_shownKey = key;
			_shownProgress = -1f;
		}

		internal static bool GiveKey(KeyBindVE prompt, string key, InputAction input)
		{
			if (PromptKey == null)
				return false;

			// Sets Key through reflection, then Init reads the bindings of the given action; a
			// null action leaves the prompt with no bindings.
			PromptKey.SetValue(prompt, key, null);
			prompt.Init(null, input);
			return true;
		}

		// One single-key action per key path (and pad path), made once and kept: the prompt reads the bindings
		// of that action.
		internal static InputAction KeyAction(string path, string padPath)
		{
			// The cache id joins both paths with a bar, so the same keyboard path with and without
			// a pad path gives two separate actions.
			string id = padPath == null ? path : path + "|" + padPath;

			InputAction action;
			if (KeyActions.TryGetValue(id, out action))
				return action;

			// Numbering by the cache size gives each action a distinct name; actions are never
			// removed from the cache.
			action = new InputAction("Fleet prompt " + KeyActions.Count, InputActionType.Button);
			action.AddBinding(path);
			if (padPath != null)
				action.AddBinding(padPath);

			KeyActions[id] = action;
			return action;
		}

		/// <summary>
		/// When this is null, GiveKey returns false and every key change rebuilds the prompt.
		/// </summary>
		private static readonly PropertyInfo PromptKey = GameMember.Property(typeof(KeyBindVE), "Key");
		private static readonly Dictionary<string, Hint> Hints = new Dictionary<string, Hint>();
		private static readonly Dictionary<string, InputAction> KeyActions = new Dictionary<string, InputAction>();
		private static float _shownProgress = -1f;

		private struct Hint
		{
			public int Priority;
			public string Key;
			public bool Hold;
			public string Action;
			public float Progress;
		}
	}

	#endregion

	// Where the local player looks.
	//
	// Recorded off the camera transform the game's own interaction raycast uses (RaycastHandler.FindInteractable)
	// whenever the game runs it. While that reading is fresh it is the answer; otherwise the main camera's.
	internal static class Aim
	{
		/// <summary>
		/// A raycast reading older than this many seconds is stale, and the main camera's pose is
		/// used instead.
		/// </summary>
		private const float FreshSeconds = 0.3f;

		private static Vector3 _eye;
		private static Vector3 _forward;

		// The last view the game's raycast read, while fresh; otherwise the main camera's.
		public static bool Get(out Vector3 eye, out Vector3 forward)
		{
			// _time starts at -1, so the camera fallback is used until the game's raycast has run
			// once.
			if (_time >= 0f && Time.unscaledTime - _time < FreshSeconds)
			{
				eye = _eye;
				forward = _forward;
				return true;
			}

			Camera camera = Camera.main;
			if (camera == null)
			{
				// With no camera, the result is false but the outputs are still defined: origin
				// and +Z.
				eye = Vector3.zero;
				forward = Vector3.forward;
				return false;
			}

			eye = camera.transform.position;
			forward = camera.transform.forward;
			return true;
		}

		[GamePatch("PvP boarding rules", "CG.Client.Player.Interactions.RaycastHandler", "FindInteractable", PatchKind.Postfix)]
		private static void FindInteractablePostfix(Transform ___cameraTransform)
		{
			if (___cameraTransform == null)
				return;

			try
			{
				_eye = ___cameraTransform.position;
				_forward = ___cameraTransform.forward;
				_time = Time.unscaledTime;
			}
			catch (Exception error)
			{
				Log.Failure("Reading where the local player looks", error);
			}
		}

		private static float _time = -1f;
	}
}
