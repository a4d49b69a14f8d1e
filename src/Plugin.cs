/*
 * Loads the mod under BepInEx: sets up logging, reads the settings and stops early when they fail
 * or switch the mod off. Otherwise it applies the Harmony patches, registers the mod, starts
 * listening for fleet messages and reports the patches, each as a separate Step so one failure
 * leaves the others running. It then creates a hidden object, kept across scene loads, carrying
 * the FleetRuntime component, and Update recreates it if it is ever destroyed.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace VoidCrewFleet
{
    // The BepInEx entry point: reads the settings, applies the game patches,
    // registers the mod and starts the runtime object.
    [BepInPlugin(Guid, "Void Crew Fleet", Version)]
    // Loads after the ship customizer mod when that one is present.
    [BepInDependency("com.dalvevel.voidcrew.shipcustomizer", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.dalvevel.voidcrew.fleet";
        public const string Name = "Void Crew Fleet";
        public const string Version = "0.4.7";

        private GameObject _runtime;
        private bool _running;

        private void Awake()
        {
            // Logging comes first so that a settings failure below can still be reported.
            Log.Init(Logger);
            // The settings file is bound before anything can switch features off.
            try { Settings.Bind(Config); }
            catch (System.Exception e)
            {
                Log.Error(Name + " " + Version + " could not read its settings file ("
                    + Config.ConfigFilePath + "), so it is not running. Delete that file "
                    + "and start the game again. Details: " + e);
                return;
            }
            if (!Settings.Enabled.Value)
            {
                Log.Info(Name + " " + Version + " is turned off in its config (General > Enabled).");
                return;
            }
            Log.Info(Name + " " + Version
                + " | Unity " + Application.unityVersion
                + " | game " + Application.version
                + " | BepInEx " + typeof(BaseUnityPlugin).Assembly.GetName().Version
                + ", Harmony " + typeof(Harmony).Assembly.GetName().Version);
            // The plugin's Guid doubles as the Harmony ID for these patches.
            Step("Applying the game patches", () => Patcher.ApplyAll(new Harmony(Guid)));
            Step("Registering with the game's mod list and marking hosted rooms [mod_session]", ModRegistration.Register);
            Step("Listening for fleet messages", Features.Listen);
            Step("Reporting the patches", () => Patcher.Report(Features.All));

            // The Update loop below notices when Unity has destroyed the runtime.
            _running = Step("Starting the runtime", CreateRuntime);
        }

        private void Update()
        {
            // A destroyed Unity object compares equal to null, so this catches destruction as well
            // as a missing object.
            if (_running && _runtime == null)
            {
                Log.Warn("The plugin's runtime object was destroyed by the game; recreating it.");
                _running = Step("Restarting the runtime", CreateRuntime);
            }
        }

        // A feature that cannot be set up leaves the rest running; the reason
        // goes to the log.
        internal static bool Step(string what, System.Action step)
        {
            // Returns whether the step finished, so a caller can track success as Awake does for
            // the runtime.
            try { step(); return true; }
            catch (System.Exception e)
            {
                Log.Error(what + " failed, so part of the plugin may not work. Please send "
                    + "BepInEx\\LogOutput.log with a bug report. Details: " + e);
                return false;
            }
        }

        private void CreateRuntime()
        {
            _runtime = new GameObject("VoidCrewFleet");
            // Kept alive across scene loads and hidden from the hierarchy and from saving, so
            // scene changes alone do not remove it.
            DontDestroyOnLoad(_runtime);
            _runtime.hideFlags = HideFlags.HideAndDontSave;
            _runtime.AddComponent<FleetRuntime>();
        }
    }
}
