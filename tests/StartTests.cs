// J01: the plug-in starts as its host starts it: settings bound, every feature switch ready,
// listeners and ticks registered, the runtime object made and its ticks running.
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;

namespace VoidCrewFleet.Tests
{
    public class StartTests
    {
        public StartTests() => Host.Start();

        [Fact]
        public void AwakeRunsToItsEndAndEverySwitchIsReady()
        {
            Assert.True(File.Exists(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg")));
            Assert.NotNull(Settings.Profile);
            Assert.All(Features.All, feature => Assert.True(Patcher.IsReady(feature), feature + " is not ready"));
            Assert.DoesNotContain(Host.Since(0), line => line.Contains("Not running") || line.Contains("Could not patch"));
            GameObject runtime = GameObject.Find("VoidCrewFleet");
            Assert.NotNull(runtime);
            Assert.NotNull(runtime.GetComponent<FleetRuntime>());
            Assert.True(FleetRuntime.GameReady);
            Assert.True(Host.Logged("The game has loaded; Void Crew Fleet is active."));
            // HackTerminal.EnsureRegistered is a Slow handler: its line shows the Slow tick ran, and
            // the game's Data Shard was there to be cloned.
            Assert.True(Host.Logged("The Airlock Hacking Terminal is ready (PvP fabricators offer it)."));
            Assert.False(Host.Logged("Data Shard wasn't found"));
            Assert.True(HackTerminal.Registered);
        }

        // The example program is the host's start; a settings file written before it runs decides
        // whether the plug-in runs at all.
        [Theory]
        [InlineData("[General]\nEnabled = false\n", "is turned off in its config (General > Enabled).")]
        [InlineData("[General]\nthis line is no setting\n", "could not read its settings file")]
        public void TheSettingsFileCanStopThePlugin(string file, string expected)
        {
            string root = Path.Combine(Path.GetTempPath(), "fleet-start-" + System.Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(root, "BepInEx", "config", Plugin.Guid + ".cfg"), file);
            string output = RunExample(root);
            Assert.Contains(expected, output);
            Assert.DoesNotContain("ready (", output);
            Assert.DoesNotContain("The game has loaded", output);
        }

        // Also used by the settings, profiler and self-test jobs (WholePluginJobs.cs), which keep the game at
        // its main menu for longer.
        internal static string RunExample(string root, string menuSeconds = null)
        {
            // tests/bin/<configuration>/<framework>/ -> example/bin/<configuration>/<framework>/Example.dll
            DirectoryInfo here = new DirectoryInfo(System.AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            string framework = here.Name, configuration = here.Parent.Name;
            string repo = here.Parent.Parent.Parent.Parent.FullName;
            string example = Path.Combine(repo, "example", "bin", configuration, framework, "Example.dll");
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(example);
            start.ArgumentList.Add(root);
            if (menuSeconds != null) start.ArgumentList.Add(menuSeconds);
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }
}
