/*
 * Boots the plugin in a fixed order: it sets up logging and binds the settings, and stops early if
 * they can't be read or the plugin is turned off. It then runs each startup stage through Step, so
 * one failing stage is logged without stopping the later ones. The last stage builds a hidden,
 * persistent GameObject carrying FleetRuntime. Update recreates that object if the game destroys
 * it while the runtime should be running.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace VoidCrewFleet
{
	[BepInPlugin(Guid, Name, Version)]
	[BepInDependency("com.dalvevel.voidcrew.shipcustomizer", BepInDependency.DependencyFlags.SoftDependency)]
	public class Plugin : BaseUnityPlugin
	{
		public const string Guid = "com.dalvevel.voidcrew.fleet";
		public const string Name = "Void Crew Fleet";
		public const string Version = "0.4.0";

		/// <summary>
		/// The object that hosts FleetRuntime; Update compares it to null to detect its
		/// destruction.
		/// </summary>
		private GameObject _runtime;
		/// <summary>
		/// True only when the latest CreateRuntime succeeded, so a runtime that fails to start is
		/// not retried every frame.
		/// </summary>
		private bool _running;

		private void Awake()
		{
			// Logging is set up first so the settings failure below can already be reported.
			Log.Init(Logger);
			try
			{
				Settings.Bind(Config);
			}
			catch (Exception e)
			{
				Log.Error(Name + " " + Version + " could not read its settings file (" + Config.ConfigFilePath
					+ "), so it is not running. Delete that file and start the game again. Details: " + e);
				return;
			}
			if (!Settings.Enabled.Value)
			{
				Log.Info(Name + " " + Version + " is turned off in its config (General > Enabled).");
				return;
			}
			Log.Info(Name + " " + Version + " | Unity " + Application.unityVersion + " | game " + Application.version
				+ " | BepInEx " + typeof(BaseUnityPlugin).Assembly.GetName().Version
				+ ", Harmony " + typeof(Harmony).Assembly.GetName().Version);
			// Each stage is wrapped separately, so a failed patch step still lets registration,
			// listening and the runtime start.
			Step("Applying the game patches", () => Patcher.ApplyAll(new Harmony(Guid)));
			Step("Registering with the game's mod list and marking hosted rooms [mod_session]", ModRegistration.Register);
			Step("Listening for fleet messages", Features.Listen);
			Step("Reporting the patches", () => Patcher.Report(Features.All));
			_running = Step("Starting the runtime", CreateRuntime);
		}

		private void Update()
		{
			// Unity's overloaded equality makes a destroyed GameObject compare equal to null,
			// which is how a destroyed runtime is noticed.
			if (_running && _runtime == null)
			{
				Log.Warn("The plugin's runtime object was destroyed by the game; recreating it.");
				_running = Step("Restarting the runtime", CreateRuntime);
			}
		}

		/// <summary>
		/// Returns true when the step finished, and false after logging the exception it threw.
		/// </summary>
		private static bool Step(string what, Action step)
		{
			try
			{
				step();
				return true;
			}
			catch (Exception e)
			{
				Log.Error(what + " failed, so part of the plugin may not work. Please send BepInEx\\LogOutput.log with a bug report. Details: " + e);
				return false;
			}
		}

		private void CreateRuntime()
		{
			_runtime = new GameObject("VoidCrewFleet");
			DontDestroyOnLoad(_runtime);
			// DontDestroyOnLoad keeps the object across scene loads, and HideAndDontSave keeps it
			// out of the hierarchy and out of saved scenes.
			_runtime.hideFlags = HideFlags.HideAndDontSave;
			_runtime.AddComponent<FleetRuntime>();
		}
	}
}
