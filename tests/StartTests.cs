// J01: the plug-in starts as its host starts it: settings bound, every feature switch ready,
// listeners and ticks registered, the runtime object made and its ticks running.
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
            // HackTerminal.EnsureRegistered is a Slow handler: its line shows the Slow tick ran.
            Assert.Contains(Host.Since(0), line => line.Contains("Hacking terminal") || line.Contains("Hacking Terminal"));
        }
    }
}
