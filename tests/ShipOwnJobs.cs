// What each ship keeps for itself (J18 J19 J20 J21 J22 J23 J33 J34 J39), each job started
// the way the game reaches it: the host's mission (Host.StartMission), the game's own methods that
// the plug-in patched (some of them private handlers, called here as their events would), and the
// messages and RPCs the other players send.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using CG.Game;
using CG.Game.Player;
using CG.GameLoopStateMachine.GameStates;
using CG.Ship.Modules;
using CG.Space;
using ExitGames.Client.Photon;
using Gameplay.Defects;
using Gameplay.Helm;
using Gameplay.NPC.AI;
using Gameplay.Ship.VoidJump;
using Photon.Pun;
using UI.AstralMap;
using UI.MainHUD;
using UI.ObjectMarker;
using UI.Ping;
using UI.PilotHUD;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Xunit;

namespace VoidCrewFleet.Tests
{
    /// <summary>
    /// Helpers shared by the test classes below. They find a ship's component by slot, invoke game
    /// methods (including non-public handlers) by reflection, read private fields, move the local
    /// player onto a ship, and start the standard two-ship PvP match.
    /// </summary>
    internal static class Own
    {
        /// <summary>
        /// These flags find instance members whatever their visibility but no static ones, so Call
        /// and Field work only on instance methods and fields.
        /// </summary>
        public const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        // A part of the ship in that slot.
        public static T Part<T>(int slot) => FleetShips.BySlot(slot).GetComponentInChildren<T>(true);

        // A game method that its event would call (many are private handlers).
        public static object Call(object target, string method, params object[] args) =>
            target.GetType().GetMethod(method, Any).Invoke(target, args);

        /// <summary>
        /// Reads an instance field by name and casts it to T. If the name is wrong, GetField
        /// returns null and the GetValue call throws; a wrong T fails at the cast. Either way a
        /// renamed game field shows up as a test error, not a silent pass.
        /// </summary>
        public static T Field<T>(object target, string name) => (T)target.GetType().GetField(name, Any).GetValue(target);

        /// <summary>
        /// Puts the local player aboard the ship in the given slot, then gives the host 0.05 s to
        /// run. The tests that call it read values that depend on the player's ship straight
        /// afterwards, such as the shown alloys or hull state.
        /// </summary>
        public static void StandOn(int slot)
        {
            // In the chained assignment, Platform is set first and ZonedPlatform then gets the
            // same platform, so the two never disagree.
            LocalPlayer.Instance.ZonedPlatform = LocalPlayer.Instance.Platform = FleetShips.BySlot(slot).Platform;
            Host.Run(0.05f);
        }

        // A PvP match of two ships: actors 1 and 3 on BLUE (slot 0), actor 2 on RED (slot 1).
        public static void StartPvp() =>
            Host.StartMission(Host.Plan(FleetMode.PvP, 2), new[] { 2, 3 }, new Dictionary<int, int> { { 1, 0 }, { 2, 1 }, { 3, 0 } });
    }

    // J18: pings, markers, hints and warnings per ship.
    public class ShipMarkerJobs
    {
        /// <summary>
        /// xUnit makes a new instance of the class for each [Fact], so this reset runs before every
        /// test in the class.
        /// </summary>
        public ShipMarkerJobs() => Host.Reset();

        /// <summary>
        /// A co-op mission of two ships with actors 2 and 3. The test expects a log line for the
        /// second ship, exactly two power-recovery hints, and each hint assigned to a different
        /// ship and following a transform of that same ship. Losing one ship should leave only one
        /// hint.
        /// </summary>
        [Fact]
        public void EachCoopShipHasItsOwnPowerRecoveryHint()
        {
            // The mark is taken before the mission starts and passed to Logged, so only messages
            // written after this point count.
            int mark = Host.Mark;
            Host.StartMission(Host.Plan(FleetMode.Coop, 2), 2, 3);
            Assert.True(Host.Logged("Co-op: ship 2 has its own power-recovery hint.", mark));
            // Shown slot numbers are one higher than the slot index: the log line above names
            // "ship 2" for the hint of slot 1.
            UrgencyMarkerProvider[] hints = UnityEngine.Object.FindObjectsOfType<UrgencyMarkerProvider>();
            Assert.Equal(2, hints.Length);
            foreach (int slot in new[] { 0, 1 })
            {
                // Single throws when no hint or more than one hint belongs to the slot, so this
                // also proves the two hints went to different ships.
                UrgencyMarkerProvider hint = hints.Single(h => FleetShips.AssignedOwner(h) == FleetShips.BySlot(slot));
                // The followed target is read from the hint's private _markerData field, since the
                // test needs the transform the marker actually tracks.
                Transform target = Own.Field<ObjectMarkerData>(hint, "_markerData").FollowTarget;
                Assert.Same(FleetShips.BySlot(slot), FleetShips.OwnerOf(target));
            }

            // Killing slot 1 and running one second is expected to remove that ship's hint and
            // leave only slot 0's.
            FleetShips.BySlot(1).Kill();
            Host.Run(1f);
            Assert.Single(UnityEngine.Object.FindObjectsOfType<UrgencyMarkerProvider>());
        }

        /// <summary>
        /// In PvP, actor 2 is on the other team from local actor 1, and actor 3 is on the same
        /// team. Actor 2's ping is expected to be dropped and actor 3's kept. A call with no sender
        /// is also kept, recorded with sender -1. In co-op, a ping from actor 2 is shown.
        /// </summary>
        [Fact]
        public void PingsOfTheOtherTeamAreDroppedInPvpAndAPingWithoutSenderPasses()
        {
            Own.StartPvp();
            PingComponent pings = UnityEngine.Object.FindObjectOfType<PingComponent>();
            // The third argument of DeliverRpc is the sending actor; here it is actor 2 on RED.
            PhotonHost.DeliverRpc(pings.photonView, "SharedPing", 2, new Vector3(1f, 0f, 0f));
            Assert.Empty(pings.Pings);
            PhotonHost.DeliverRpc(pings.photonView, "SharedPing", 3, new Vector3(2f, 0f, 0f));
            // Calling the handler directly with a default PhotonMessageInfo gives a ping with no
            // sender. The expected list keeps it, after actor 3's ping, with Sender -1.
            Own.Call(pings, "SharedPing", new Vector3(3f, 0f, 0f), default(PhotonMessageInfo));
            Assert.Equal(new[] { 3, -1 }, pings.Pings.Select(p => p.Sender));

            // The reset inside the test starts a fresh co-op mission, so the co-op check does not
            // see the PvP pings.
            Host.Reset();
            Host.StartMission(Host.Plan(FleetMode.Coop, 2), 2, 3);
            pings = UnityEngine.Object.FindObjectOfType<PingComponent>();
            PhotonHost.DeliverRpc(pings.photonView, "SharedPing", 2, Vector3.one);
            Assert.Single(pings.Pings);   // in co-op every crew's pings are shown
        }

        /// <summary>
        /// In PvP, a defect on the enemy ship (slot 1) gets no marker while the player's own defect
        /// does. A hull breach on the enemy ship gets none either. A marker already pointing at an
        /// enemy defect is reported invisible.
        /// </summary>
        [Fact]
        public void EnemyDefectsAndBreachesGetNoMarkersInPvp()
        {
            Own.StartPvp();
            // Each defect is a fresh GameObject parented under the ship's transform
            // (worldPositionStays false). That hierarchy is the only link between the defect and a
            // ship in this test.
            Defect Defect(int slot)
            {
                var go = new GameObject("Defect");
                go.transform.SetParent(FleetShips.BySlot(slot).transform, false);
                return go.AddComponent<Defect>();
            }
            // The providers are created with new and fed through their private handlers, as their
            // events would call them.
            var defects = new DefectMarkerProvider();
            Defect own = Defect(0), enemy = Defect(1);
            Own.Call(defects, "DefectChanged", own);
            Own.Call(defects, "DefectChanged", enemy);
            // Markers.Keys holds only the own defect: the DefectChanged call for the enemy's left
            // no entry.
            Assert.Equal(new[] { own }, defects.Markers.Keys);

            var breaches = new HullMarkerProvider();
            var breach = new GameObject("Breach");
            breach.transform.SetParent(FleetShips.BySlot(1).transform, false);
            // The breach's only link to slot 1 is being parented under that ship; the test expects
            // no marker for it.
            Own.Call(breaches, "BreachUpdated", breach.AddComponent<HullBreach>());
            Assert.Empty(breaches.Markers);

            // A marker already made for an enemy defect is no longer shown.
            var marker = new ObjectMarkerData { MarkerType = ObjectMarkerData.EMarkerType.Defect, FollowTarget = enemy.transform };
            // The same marker object flips from hidden to shown when only its FollowTarget
            // changes. The answer therefore follows the marker's current target, not the ship it
            // was made for.
            Assert.False(ObjectMarkerViewer.Instance.IsVisible(marker));
            marker.FollowTarget = own.transform;
            Assert.True(ObjectMarkerViewer.Instance.IsVisible(marker));
        }

        /// <summary>
        /// The ship HUD shows the hull of the ship the player stands on and follows the player to
        /// slot 1. Hull news from the other ship does not replace it. The quick warning about the
        /// core being removed fires only for the ship the player is aboard.
        /// </summary>
        [Fact]
        public void TheHudFollowsTheShipYouAreOnAndWarnsOnlyOfIt()
        {
            Host.StartMission(Host.Plan(FleetMode.Coop, 2), 2);
            ShipInfoHUD hud = UnityEngine.Object.FindObjectOfType<ShipInfoHUD>();
            // Both hull states are taken before anything runs, so the Same checks below compare
            // against these exact objects.
            HullState one = Own.Part<HullDamageController>(0).State, two = Own.Part<HullDamageController>(1).State;
            // 0.3 s of running lets the HUD pick up the player's current ship before its shown
            // hull is checked; the same wait follows StandOn(1).
            Host.Run(0.3f);
            Assert.Same(one, hud.ShownHullState);
            Own.StandOn(1);
            Host.Run(0.3f);
            Assert.Same(two, hud.ShownHullState);
            // Raises slot 0's hull-change handler while the player stands on slot 1; the shown
            // hull is expected to stay slot 1's.
            Own.Call(hud, "OnHullStateChanged", one);
            Assert.Same(two, hud.ShownHullState);   // ship 1's hull news don't reach it now
            // Back on slot 0, so the warning checks below run aboard slot 0's ship.
            Own.StandOn(0);

            HUD_QuickWarning warning = UnityEngine.Object.FindObjectOfType<HUD_QuickWarning>();
            // Removing the carryable from slot 1's central computer, a ship the player is not on,
            // shows no warning; the same call on slot 0 shows the power warning text.
            Own.Part<CentralShipComputerModule>(1).OnRemoveCarryable(null);
            Assert.Null(warning.Shown);
            Own.Part<CentralShipComputerModule>(0).OnRemoveCarryable(null);
            Assert.Equal("THE SHIP'S CORE IS OUT: NO POWER", warning.Shown);
        }
    }

    // J19: each ship's own alloys and biomass.
    public class ShipResourceJobs
    {
        /// <summary>
        /// Each test here calls Start, which hosts its own room after this reset.
        /// </summary>
        public ShipResourceJobs() => Host.Reset();

        // Actors 1 (rank 3), 2 (rank 5) and 3 (rank 2) start a co-op mission of two ships.
        private static GameSessionSuppliesManager Start()
        {
            // The rank properties are set for all three actors before StartMission, so they are in
            // place when the mission starts; the first test expects 100 starting alloys split 50
            // and 50.
            Host.HostRoom(2, 3);
            PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { { "RP_PR", 3 } });
            PhotonHost.SetPlayerPropertiesAs(2, new Hashtable { { "RP_PR", 5 } });
            PhotonHost.SetPlayerPropertiesAs(3, new Hashtable { { "RP_PR", 2 } });
            Host.StartMission(Host.Plan(FleetMode.Coop, 2), 2, 3);
            return GameSessionSuppliesManager.Instance;
        }

        /// <summary>
        /// A tag is six ints: a fixed marker constant in the fifth place and the ship slot in the
        /// sixth. It travels as the fourth NotifyAlloyChange argument (index 3). The third test
        /// shows that a slot with no ship, such as 9, is not treated as a tag.
        /// </summary>
        private static int[] Tag(int slot) => new[] { 0, 0, 0, 0, 0x56434652, slot };

        /// <summary>
        /// Worked numbers: both ships start at 50. Ship 2's first fabricator upgrade costs 10 (50 →
        /// 40) and is broadcast with ship 2's tag, while the player on ship 1 still sees 50. Aboard
        /// ship 2, the second level costs 20 (40 → 20), and ship 1's first level takes it to 40.
        /// </summary>
        [Fact]
        public void StartIsSplitByCrewAndSpendingOnShipTwoLowersShipTwosAlloysOnly()
        {
            int mark = Host.Mark;
            GameSessionSuppliesManager supplies = Start();
            Assert.True(Host.Logged("Starting alloys by crew (100 for the room): ship 1 50, ship 2 50.", mark));
            Assert.Equal(50, supplies.AlloyAmount);

            // The outbox count is taken first so Mission.Rpcs only looks at RPCs sent after it;
            // Single then requires exactly one alloy change.
            int outbox = PhotonHost.Outbox.Count;
            Own.Part<FabricatorModule>(1).Upgrade();
            PhotonHost.Sent sent = Mission.Rpcs(outbox, "NotifyAlloyChange").Single();
            // Argument 0 is the ship's new amount, 40 = 50 − 10, not the change itself.
            Assert.Equal(40, sent.Args[0]);
            Assert.Equal(Tag(1), sent.Args[3]);
            Assert.Equal(RpcTarget.All, sent.Target);
            Assert.Equal(50, supplies.AlloyAmount);   // the game's own number shows ship 1's
            Assert.StartsWith("ship 1 50 alloys / 0 biomass, ship 2 40 alloys", ShipResources.Describe());

            Own.StandOn(1);
            Assert.Equal(40, supplies.AlloyAmount);   // aboard ship 2, its stock is shown
            Own.Part<FabricatorModule>(1).Upgrade();   // the second level costs 20 of ship 2's 40
            // Ship 1's first upgrade costs 10 like ship 2's did: 50 → 40.
            Own.Part<FabricatorModule>(0).Upgrade();
            Assert.StartsWith("ship 1 40 alloys / 0 biomass, ship 2 20 alloys", ShipResources.Describe());
        }

        /// <summary>
        /// Ship 2 spends 10 (50 → 40), then ship 1 is lost. Once ship 2 is the only ship, the
        /// game's own alloy number becomes ship 2's 40. A later untagged change of −5 is expected
        /// to act on it directly: 40 → 35.
        /// </summary>
        [Fact]
        public void TheLastShipsStockBecomesTheGames()
        {
            GameSessionSuppliesManager supplies = Start();
            Own.Part<FabricatorModule>(1).Upgrade();
            Assert.Equal(50, supplies.AlloyAmount);
            FleetShips.BySlot(0).Kill();
            // 11 s of running comes before the assert that FleetShips.All holds a single ship; the
            // spectator test uses the same wait after a loss.
            Host.Run(11f);
            Assert.Single(FleetShips.All);
            Assert.Equal(40, supplies.AlloyAmount);
            supplies.ModifyAlloyCount(-5, ResourceChangeAlloy.Fabrication, GUIDUnion.Empty());
            Assert.Equal(35, supplies.AlloyAmount);   // the game's own handling again
        }

        /// <summary>
        /// A joining player is sent one catch-up RPC per ship, slot 0 then slot 1, each addressed
        /// only to that player. A tagged change updates its ship and leaves the game's number
        /// alone. A change tagged for a missing slot goes to the game's own handler. An untagged
        /// biomass change goes to the ship in view.
        /// </summary>
        [Fact]
        public void TaggedChangesGoToTheirShipAndUntaggedOnesToTheGame()
        {
            GameSessionSuppliesManager supplies = Start();
            // A player who joins is sent every ship's own level.
            int outbox = PhotonHost.Outbox.Count;
            PhotonHost.AddPlayer(6, "Player 6");
            List<PhotonHost.Sent> catchUp = Mission.Rpcs(outbox, "NotifyAlloyChange");
            // The expected sequence fixes both the count (one per ship) and the order of the
            // catch-up RPCs.
            Assert.Equal(new[] { Tag(0), Tag(1) }, catchUp.Select(r => (int[])r.Args[3]));
            Assert.All(catchUp, r => Assert.Equal(new[] { 6 }, r.TargetActors));
            // A change for ship 2 reaches everyone; the game's number stays ship 1's.
            PhotonHost.DeliverRpc(supplies.photonView, "NotifyAlloyChange", 1, 77, true, (byte)ResourceChangeAlloy.Fabrication, Tag(1));
            Assert.Equal(50, supplies.AlloyAmount);
            Assert.Contains("ship 2 77 alloys", ShipResources.Describe());
            // A slot no ship has (9) is no tag: the game's own handler takes it.
            PhotonHost.DeliverRpc(supplies.photonView, "NotifyAlloyChange", 1, 60, true, (byte)ResourceChangeAlloy.Fabrication, Tag(9));
            Assert.Equal(60, supplies.AlloyAmount);
            // The untagged 60 changed only the game's own number; ship 1's stock in Describe still
            // reads 50.
            Assert.StartsWith("ship 1 50 alloys / 0 biomass, ship 2 77 alloys", ShipResources.Describe());

            // A change that names no ship goes to the ship in view.
            Own.StandOn(1);
            // GUIDUnion.Empty() names no ship. Since the player now stands on slot 1, ship 2's
            // biomass goes 0 → 4, and the shown BiomassAmount is 4 as well.
            supplies.ModifyBiomassCount(4, ResourceChangeBiomass.Other, GUIDUnion.Empty());
            Assert.True(Host.Logged("A resource change did not say which ship it is for; it goes to ship "));
            Assert.Contains("ship 2 77 alloys / 4 biomass", ShipResources.Describe());
            Assert.Equal(4, supplies.BiomassAmount);
        }
    }

    // J20: sounds, shakes and hit effects of the ship you are on.
    public class ShipSoundJobs
    {
        /// <summary>
        /// Each test here starts a two-ship co-op mission with only actor 2 besides the local
        /// player.
        /// </summary>
        public ShipSoundJobs() => Host.Reset();

        /// <summary>
        /// With the player aboard slot 0, a hit on slot 1 counts no hit on slot 1's observer and
        /// fires no status voice on either ship. A hit on slot 0 counts once on slot 0's observer
        /// and fires one line only on slot 0's controller. Camera shakes follow the same rule.
        /// </summary>
        [Fact]
        public void HitsAndShakesOfAnotherShipAreNotFeltAboardYours()
        {
            Host.StartMission(Host.Plan(FleetMode.Coop, 2), 2);
            var a = Own.Part<VFX.PlayerShipHitEffectObserver>(0);
            var b = Own.Part<VFX.PlayerShipHitEffectObserver>(1);
            var voiceA = Own.Part<CG.Ship.Status.ShipStatusNotificationController>(0);
            var voiceB = Own.Part<CG.Ship.Status.ShipStatusNotificationController>(1);
            // The same 5 damage and empty extra arguments are used for both ships, so only the
            // ship differs between the two halves.
            FleetShips.BySlot(1).TakeDamage(5f, Vector3.zero, null, default);
            Assert.Equal(0, b.Hits);
            Assert.Empty(voiceA.Fired.Concat(voiceB.Fired));
            FleetShips.BySlot(0).TakeDamage(5f, Vector3.zero, null, default);
            Assert.Equal(1, a.Hits);
            Assert.Single(voiceA.Fired);
            Assert.Empty(voiceB.Fired);

            CameraShakeEffectController shakes = CameraShakeEffectController.Instance;
            // Slot 1's shake trigger is left unfelt because the player is not aboard; slot 0's
            // trigger shakes the camera.
            Own.Part<CameraShakeEffectTrigger>(1).TriggerCameraShake(1f);
            Assert.False(shakes.Shaking);
            Own.Part<CameraShakeEffectTrigger>(0).TriggerCameraShake(1f);
            Assert.True(shakes.Shaking);
        }

        /// <summary>
        /// A trigger with localPlayerMustBeInShip cleared shakes the camera even from the other
        /// ship. With no fleet plan (null) the game's own behaviour is expected: slot 0's shake and
        /// hit both register.
        /// </summary>
        [Fact]
        public void ATriggerThatNeedsNoShipOrASingleShipIsLeftToTheGame()
        {
            Host.StartMission(Host.Plan(FleetMode.Coop, 2), 2);
            CameraShakeEffectTrigger other = Own.Part<CameraShakeEffectTrigger>(1);
            // Clearing this flag is expected to make the trigger fire whatever ship the player is
            // on.
            other.localPlayerMustBeInShip = false;
            other.TriggerCameraShake(1f);
            Assert.True(CameraShakeEffectController.Instance.Shaking);

            Host.Reset();
            // StartMission with a null plan runs without fleet rules; the test name calls this the
            // single-ship case.
            Host.StartMission(null, 2);
            Own.Part<CameraShakeEffectTrigger>(0).TriggerCameraShake(1f);
            FleetShips.BySlot(0).TakeDamage(5f, Vector3.zero, null, default);
            Assert.True(CameraShakeEffectController.Instance.Shaking);
            Assert.Equal(1, Own.Part<VFX.PlayerShipHitEffectObserver>(0).Hits);
        }
    }

    // J21: the helm you fly, the periscope you hold.
    public class HelmJobs
    {
        /// <summary>
        /// Each test here starts a two-ship co-op mission with actor 2; the player flies or looks
        /// through a chosen ship's equipment.
        /// </summary>
        public HelmJobs() => Host.Reset();

        /// <summary>
        /// Makes the local player fly a ship by setting that ship's helm as the activator of the
        /// ControllingHelm ability and starting it.
        /// </summary>
        private static void Fly(int slot)
        {
            var flying = LocalPlayer.Instance.Locomotion.GetAbility<ControllingHelm>();
            flying.AbilityActivator = Own.Part<Helm>(slot);
            flying.StartAbility();
        }

        /// <summary>
        /// While flying slot 0's helm, asking slot 1's camera for the outside view leaves it Local
        /// while slot 0's switches to External. When the helm interaction mode reaches both pilot
        /// HUDs, only slot 0's is displayed.
        /// </summary>
        [Fact]
        public void OnlyTheFlownHelmsHudAndOutsideCameraShow()
        {
            Host.StartMission(Host.Plan(FleetMode.Coop, 2), 2);
            Fly(0);
            ShipExternalCamera a = Own.Part<ShipExternalCamera>(0), b = Own.Part<ShipExternalCamera>(1);
            b.OnShipExternalViewToggle(ShipExternalCamera.CameraType.External);
            a.OnShipExternalViewToggle(ShipExternalCamera.CameraType.External);
            Assert.Equal(ShipExternalCamera.CameraType.Local, b.ActiveType);
            Assert.Equal(ShipExternalCamera.CameraType.External, a.ActiveType);

            // The mode change is sent to both HUDs, as the one event would reach each; only the
            // flown ship's HUD should react.
            foreach (PilotHUD hud in new[] { Own.Part<PilotHUD>(0), Own.Part<PilotHUD>(1) })
                Own.Call(hud, "InteractionModeChanged", InteractionMode.Helm);
            Assert.True(Own.Part<PilotHUD>(0).Displayed);
            Assert.False(Own.Part<PilotHUD>(1).Displayed);
        }

        /// <summary>
        /// A periscope whose ExternalCamera is slot 1's lets only slot 1's camera go External and
        /// back to Local. Without flying or looking out, the ship stood on decides. Without a fleet
        /// plan, camera and HUD behave as in the base game.
        /// </summary>
        [Fact]
        public void APeriscopeShowsItsOwnShipAndOneShipOrTheLocalViewIsUntouched()
        {
            Host.StartMission(Host.Plan(FleetMode.Coop, 2), 2);
            // The periscope is not parented to any ship; only its ExternalCamera field points to
            // slot 1's camera. The test expects that camera's ship to be the one allowed to
            // switch.
            var periscope = new GameObject("Periscope").AddComponent<Periscope>();
            periscope.ExternalCamera = Own.Part<ShipExternalCamera>(1);
            var looking = LocalPlayer.Instance.Locomotion.GetAbility<LookOutsideShip>();
            looking.AbilityActivator = periscope;
            looking.StartAbility();
            Own.Part<ShipExternalCamera>(0).OnShipExternalViewToggle(ShipExternalCamera.CameraType.External);
            Own.Part<ShipExternalCamera>(1).OnShipExternalViewToggle(ShipExternalCamera.CameraType.External);
            Assert.Equal(ShipExternalCamera.CameraType.Local, Own.Part<ShipExternalCamera>(0).ActiveType);
            Assert.Equal(ShipExternalCamera.CameraType.External, Own.Part<ShipExternalCamera>(1).ActiveType);
            Own.Part<ShipExternalCamera>(1).OnShipExternalViewToggle(ShipExternalCamera.CameraType.Local);
            Assert.Equal(ShipExternalCamera.CameraType.Local, Own.Part<ShipExternalCamera>(1).ActiveType);

            // Without flying or looking out, the camera of the ship you stand on decides.
            looking.StopAbility();
            // After StandOn(1), slot 0's camera is expected to refuse the outside view.
            Own.StandOn(1);
            Own.Part<ShipExternalCamera>(0).OnShipExternalViewToggle(ShipExternalCamera.CameraType.External);
            Assert.Equal(ShipExternalCamera.CameraType.Local, Own.Part<ShipExternalCamera>(0).ActiveType);

            Host.Reset();
            // With no fleet plan, slot 0's camera switches and its pilot HUD shows even though no
            // helm is being flown.
            Host.StartMission(null, 2);
            Own.Part<ShipExternalCamera>(0).OnShipExternalViewToggle(ShipExternalCamera.CameraType.External);
            Own.Call(Own.Part<PilotHUD>(0), "InteractionModeChanged", InteractionMode.Helm);
            Assert.Equal(ShipExternalCamera.CameraType.External, Own.Part<ShipExternalCamera>(0).ActiveType);
            Assert.True(Own.Part<PilotHUD>(0).Displayed);
        }
    }

    // J22: a co-op fleet void-jumps together.
    public class JumpTogetherJobs
    {
        /// <summary>
        /// Each test here starts a fresh mission of its own.
        /// </summary>
        public JumpTogetherJobs() => Host.Reset();

        /// <summary>
        /// Returns a ship's jump system, whose ActiveState type shows whether that ship is inactive
        /// or spinning up.
        /// </summary>
        private static VoidJumpSystem Jump(int slot) => Own.Part<VoidJumpSystem>(slot);

        /// <summary>
        /// Delivers the lever RPC on the slot's void drive as if the given actor had pulled it.
        /// </summary>
        private static void PullLever(int slot, int actor) =>
            PhotonHost.DeliverRpc(Own.Part<VoidDriveModule>(slot).photonView, "TryStartImpulseJumpInternal", actor);

        /// <summary>
        /// Ship 1 is charged and ship 2 is at half charge, so actor 3's pull is refused with a
        /// notice sent only to actor 3, and ship 1 stays inactive. Once both are full, one pull on
        /// ship 2 makes it the leader and spins up both ships. Ship 2's chosen destination becomes
        /// every ship's, and after 18 s both arrive there.
        /// </summary>
        [Fact]
        public void ALeverPullJumpsTheWholeFleetOnceEveryCrewedShipIsCharged()
        {
            Host.StartMission(Host.Plan(FleetMode.Coop, 2), 2, 3);
            Own.Part<VoidDriveModule>(0).JumpCharge = 1f;
            Own.Part<VoidDriveModule>(1).JumpCharge = 0.5f;
            int outbox = PhotonHost.Outbox.Count;
            PullLever(0, 3);
            // Single requires exactly one Notice event since the outbox mark; its content is an
            // object array with the text at index 1.
            PhotonHost.Sent refusal = Host.Events(outbox, Msg.Notice).Single();
            Assert.Equal(new[] { 3 }, refusal.TargetActors);
            // "Ship 2" is slot 1, the ship at 0.5 charge; the refusal names the ship that blocks
            // the jump.
            Assert.Equal("Void drive not charged on Ship 2: every crewed ship's void drive must be charged to jump.", ((object[])refusal.Content)[1]);
            Assert.IsType<VoidJumpInactive>(Jump(0).ActiveState);

            Own.Part<VoidDriveModule>(1).JumpCharge = 1f;
            int mark = Host.Mark;
            // One pull on ship 2's lever, though ship 1 led: ship 2 leads and both spin up.
            PullLever(1, 3);
            // The leader is stored in the room property as a slot index: 1 means Ship 2.
            Assert.Equal(1, Mission.RoomValue("VCF_JumpLead"));
            Assert.True(Host.Logged("Ship 2 leads the void jump.", mark));
            Assert.IsType<VoidJumpSpinningUp>(Jump(0).ActiveState);
            Assert.IsType<VoidJumpSpinningUp>(Jump(1).ActiveState);

            // The destination picked on ship 2's astral map is every ship's; both arrive there.
            var next = new GameSessionSector { Id = 7, Name = "Sector 8" };
            AstralMapController map = Own.Part<AstralMapController>(1);
            // The sector is first added as an objective on slot 1's astral map so the press can
            // select it. The press returns true, and slot 0's jump system then holds the very same
            // sector object.
            map.UIObjectives.Add(new UIObjective { Sector = next });
            Assert.True(AstralMapLink.PressForTest(FleetShips.BySlot(1), next));
            Assert.Same(next, Jump(0).DestinationSector);
            // Slot 0's own map display, read from its private _sectorDisplay field, also shows a
            // destination as selected.
            Assert.True(Own.Field<ObjectiveDisplay>(Own.Part<AstralMapController>(0), "_sectorDisplay").VectorOrDestinationSelected);
            // 18 s is run before the checks that the sector is active, that both ships are in its
            // orbit objects and that slot 1's jump has ended.
            Host.Run(18f);
            Assert.Same(next, GameSessionManager.ActiveSector);
            Assert.Contains(FleetShips.BySlot(0), next.OrbitObjects);
            Assert.Contains(FleetShips.BySlot(1), next.OrbitObjects);
            Assert.IsType<VoidJumpInactive>(Jump(1).ActiveState);
        }

        /// <summary>
        /// In a three-ship mission, a lead message from actor 2 naming slot -1 is ignored. So is
        /// one naming slot 2 after that ship is lost. Naming the living slot 1 sets the room's
        /// leader.
        /// </summary>
        [Fact]
        public void ALeadFromAnotherPlayerMustNameALivingShip()
        {
            Host.StartMission(Host.Plan(FleetMode.Coop, 3), 2, 3);
            // An event's content is an object array: the message type as a byte first, then its
            // argument, here the slot to lead.
            PhotonHost.Deliver(2, Net.EventCode, new object[] { (byte)Msg.JumpLead, -1 });
            Assert.Null(Mission.RoomValue("VCF_JumpLead"));
            FleetShips.BySlot(2).Kill();
            PhotonHost.Deliver(2, Net.EventCode, new object[] { (byte)Msg.JumpLead, 2 });
            Assert.Null(Mission.RoomValue("VCF_JumpLead"));
            PhotonHost.Deliver(2, Net.EventCode, new object[] { (byte)Msg.JumpLead, 1 });
            Assert.Equal(1, Mission.RoomValue("VCF_JumpLead"));

            // A refusal shows only when it comes from the host or a drive's runner, with a text.
            int mark = Host.Mark;
            // Both refusals come from actor 3, one with text and one with an empty string; the log
            // is expected to hold no trace of the text.
            PhotonHost.Deliver(3, Net.EventCode, new object[] { (byte)Msg.JumpRefused, "not yours to say" });
            PhotonHost.Deliver(3, Net.EventCode, new object[] { (byte)Msg.JumpRefused, "" });
            Assert.False(Host.Logged("not yours to say", mark));
        }

        /// <summary>
        /// In PvP, even a fully charged drive refuses to start. TryStartJumpEngine returns
        /// NotAllowed, the quick warning explains why, and the jump system stays inactive.
        /// </summary>
        [Fact]
        public void NoVoidJumpsInFleetBattle()
        {
            Own.StartPvp();
            Own.Part<VoidDriveModule>(0).JumpCharge = 1f;
            Assert.Equal(ImpulseJumpOutcome.NotAllowed, Own.Part<VoidDriveModule>(0).TryStartJumpEngine());
            Assert.Equal("No void jumps in Fleet Battle.", UnityEngine.Object.FindObjectOfType<HUD_QuickWarning>().Shown);
            Assert.IsType<VoidJumpInactive>(Jump(0).ActiveState);
        }
    }

    // J23: a Fleet Pilgrimage brings more enemies (host only).
    public class FleetEnemyJobs
    {
        /// <summary>
        /// Each test starts its own mission, so the director and its difficulty are fresh.
        /// </summary>
        public FleetEnemyJobs() => Host.Reset();

        // The director's spawner of ten units' budget, sending units to a place; its units after the ticks.
        private static Spawner Spawner()
        {
            // A TargetIntensity of 10 is the spawner's budget; all unit counts below are checked
            // against it.
            var profile = ScriptableObject.CreateInstance<SpawnerProfile>();
            profile.TargetIntensity = 10f;
            Spawner spawner = AIDirector.Instance.CreateSpawner(profile);
            // The spawn point is in the active sector, 900 units along z from the origin, with no
            // rotation.
            spawner.SpawnHandle = new CG.Game.Scenarios.Actions.SpawnHandle(GameSessionManager.ActiveSector, new Vector3(0f, 0f, 900f), Quaternion.identity);
            return spawner;
        }

        /// <summary>
        /// Counts the units the spawner tracks through its private trackedUnits list.
        /// </summary>
        private static int Units(Spawner spawner) => Own.Field<System.Collections.IList>(spawner, "trackedUnits").Count;

        /// <summary>
        /// With scaling on, two ships give a group multiplier of 1.25 × 1.6 = 2.0 and three ships 1
        /// × 2.2 = 2.2. The spawner then keeps adding units past its budget of 10 until the rule in
        /// the comment below stops it: 15 units for two ships and 20 for three.
        /// </summary>
        [Fact]
        public void TwoOrThreeShipsGetBiggerGroupsAndABiggerBudget()
        {
            Host.StartMission(Host.Plan(FleetMode.Coop, 2, scaleEnemies: true), 2, 3);
            Assert.Equal(1.25f * 1.6f, AIDirector.Instance.Difficulty.GetSpawnGroupAmountMultiplier(), 3);
            Spawner spawner = Spawner();
            Host.Run(1.1f);
            Assert.Equal(10, Units(spawner));   // the first turn fills the budget as the game would
            // The reported intensity for 10 units is 10 / 1.6 = 6.25, while the private
            // currentIntensity read below is unscaled.
            Assert.Equal(6.25f, spawner.CurrentIntensity, 3);
            Host.Run(8f);
            // One unit fewer would be 14 / 1.6 + 1 = 9.75, still under 10, so a 15th unit is added
            // and the spawner stops there.
            Assert.Equal(15, Units(spawner));   // 15 / 1.6 + 1 is over the budget of 10
            Assert.Equal(15f, Own.Field<float>(spawner, "currentIntensity"), 3);

            Host.Reset();
            Host.StartMission(Host.Plan(FleetMode.Coop, 3, scaleEnemies: true), 2, 3);
            Assert.Equal(1f * 2.2f, AIDirector.Instance.Difficulty.GetSpawnGroupAmountMultiplier(), 3);
            spawner = Spawner();
            Host.Run(12f);
            // By the same rule, 19 / 2.2 + 1 ≈ 9.64 is under 10 and 20 / 2.2 + 1 ≈ 10.09 is over,
            // so three ships stop at 20.
            Assert.Equal(20, Units(spawner));
        }

        /// <summary>
        /// Setting the enemy multiplier to 0.5 reads back as 1. With that value, a scaling mission
        /// keeps the plain 1.25 group multiplier and 10 units. A mission without scaleEnemies, and
        /// a client joining a scaling host's session, both stay at 1.25.
        /// </summary>
        [Fact]
        public void AMultiplierBelowOneIsClampedAndOnlyTheScalingHostScales()
        {
            float was = Settings.EnemyMultiplier.Value;
            // The setting is put back in finally, so a failed assert cannot leave the changed
            // value for later tests.
            try
            {
                Settings.EnemyMultiplier.Value = 0.5f;
                Assert.Equal(1f, Settings.EnemyMultiplier.Value);
                Host.StartMission(Host.Plan(FleetMode.Coop, 2, scaleEnemies: true), 2, 3);
                Assert.Equal(1.25f, AIDirector.Instance.Difficulty.GetSpawnGroupAmountMultiplier(), 3);
                Spawner spawner = Spawner();
                Host.Run(4f);
                Assert.Equal(10, Units(spawner));
            }
            finally
            {
                Settings.EnemyMultiplier.Value = was;
            }

            Host.Reset();
            Host.StartMission(Host.Plan(FleetMode.Coop, 2), 2, 3);
            Assert.Equal(1.25f, AIDirector.Instance.Difficulty.GetSpawnGroupAmountMultiplier(), 3);

            Host.Reset();
            // The host's session is built and given a scaling plan, then this process joins it as
            // a client; the client's director is expected not to scale.
            GameSession hostSide = Host.MissionSession();
            FleetSession.Attach(hostSide, Host.Plan(FleetMode.Coop, 2, scaleEnemies: true));
            Host.JoinMissionAsClient(hostSide.AsJObject(), 2, 1, 3);
            Assert.Equal(1.25f, AIDirector.Instance.Difficulty.GetSpawnGroupAmountMultiplier(), 3);
        }
    }

    // J33: a player without a living character and a place watches the fleet.
    public class SpectatorJobs
    {
        /// <summary>
        /// Each test starts its own mission; spectating depends on the local player's death and the
        /// crew list.
        /// </summary>
        public SpectatorJobs() => Host.Reset();

        /// <summary>
        /// In a three-ship mission, ship 1 is lost. The local crew is marked Dead but plays on
        /// until the character dies. Then the view watches ship 2, respawn is blocked in both the
        /// ability and the main menu, and E moves the view on to ship 3. When the host seats the
        /// player again, the view closes and outlines return.
        /// </summary>
        [Fact]
        public void ThePlayerOfALostShipWatchesTheShipThatIsLeft()
        {
            Host.StartMission(Host.Plan(FleetMode.Coop, 3), 2, 3);
            FleetShips.BySlot(0).Kill();
            Host.Run(11f);
            Assert.Equal(CrewState.Dead, FleetShips.Crews()[1].State);
            Assert.False(Spectator.Active);   // alive, adrift: plays on while it lives
            int mark = Host.Mark;
            LocalPlayer.Instance.Die(DeathCause.PhysicalDamage);
            Host.Run(0.2f);
            Assert.True(Host.Logged("Spectating (Dead): ship 2.", mark));
            Assert.Same(FleetShips.BySlot(1), FleetShips.Watched);
            // The header and title are private static Label fields of Spectator, read by
            // reflection.
            Label Text(string field) => (Label)typeof(Spectator).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.Equal("YOUR SHIP IS LOST", Text("_header").text);
            Assert.Equal("WATCHING SHIP 2", Text("_title").text);
            Assert.False(LocalPlayer.Instance.Locomotion.GetAbility<ClonetubeRespawn>().CanStartAbility());
            MainMenu menu = MenuScreenController.Instance.Open<MainMenu>();
            // TryEnableRespawn is called on the opened menu, and the private force-respawn button
            // is expected to stay disabled.
            menu.TryEnableRespawn();
            Assert.False(Own.Field<Button>(menu, "_forceRespawnButton").enabledSelf);
            MenuScreenController.Instance.CloseTop(false);

            // Presses E through the input system and runs 0.1 s so the view can move to the next
            // ship.
            InputSystem.StandInPress("<Keyboard>/e");
            Host.Run(0.1f);
            Assert.Same(FleetShips.BySlot(2), FleetShips.Watched);
            Assert.Equal("WATCHING SHIP 3", Text("_title").text);

            // The host seats the player on ship 3: the view ends, and outlines are drawn again.
            Assert.True(Knife.HDRPOutline.Core.OutlineObject.ForceAllDisabled);
            // The crew list is copied into a new dictionary before actor 1's entry is replaced, so
            // the dictionary returned by Crews() is not changed in place.
            FleetShips.PublishCrew(new Dictionary<int, CrewEntry>(FleetShips.Crews()) { [1] = CrewEntry.Play(1, 0, 2) });
            Host.Run(0.2f);
            Assert.False(Spectator.Active);
            Assert.False(Knife.HDRPOutline.Core.OutlineObject.ForceAllDisabled);
        }

        /// <summary>
        /// A player whose crew is still playing only dies and may respawn, even after 20 s. A
        /// mission without a fleet plan never spectates either.
        /// </summary>
        [Fact]
        public void APlayingCrewOrAOneShipMissionDoesNotWatch()
        {
            Host.StartMission(Host.Plan(FleetMode.Coop, 2), 2);
            LocalPlayer.Instance.Die(DeathCause.PhysicalDamage);
            Host.Run(20f);
            Assert.False(Spectator.Active);
            Assert.True(LocalPlayer.Instance.Locomotion.GetAbility<ClonetubeRespawn>().CanStartAbility());

            Host.Reset();
            Host.StartMission(null, 2);
            LocalPlayer.Instance.Die(DeathCause.PhysicalDamage);
            Host.Run(20f);
            Assert.False(Spectator.Active);
        }
    }

    // J34: after a lost ship, the host may take everyone back to the hub.
    public class ReturnToHubJobs
    {
        /// <summary>
        /// Each test starts its own mission; the button depends on a loss, the fleet plan and being
        /// host.
        /// </summary>
        public ReturnToHubJobs() => Host.Reset();

        /// <summary>
        /// Opens the escape menu on top of the menu stack; Top and CloseTop act on that stack.
        /// </summary>
        private static EscapeMenu OpenMenu() => MenuScreenController.Instance.Open<EscapeMenu>();

        /// <summary>
        /// Finds the return button by its element name in the escape menu's UI document.
        /// </summary>
        private static Button ReturnButton(EscapeMenu menu) => menu.UIDoc.rootVisualElement.Q<Button>("button_fleet_return_to_hub");

        /// <summary>
        /// After slot 1 is lost, the host is told the choice in the log. The escape menu shows
        /// RETURN TO HUB. Clicking it and confirming the popup sends a notice to everyone and moves
        /// the state machine to the tally screen.
        /// </summary>
        [Fact]
        public void AfterALossTheHostEndsTheMissionForEveryoneFromTheEscapeMenu()
        {
            Host.StartMission(Host.Plan(FleetMode.Coop, 2), 2);
            int mark = Host.Mark;
            FleetShips.BySlot(1).Kill();
            Host.Run(0.5f);
            Assert.True(Host.Logged("You're the host: carry on with the ships that are left, or end the mission for everyone with RETURN TO HUB in the escape menu.", mark));

            EscapeMenu menu = OpenMenu();
            Button button = ReturnButton(menu);
            List<VisualElement> row = button.parent.Children().ToList();
            // The return button's index is the main-menu button's index minus one, so it sits
            // directly before it in the same row.
            Assert.Equal(row.IndexOf(menu.UIDoc.rootVisualElement.Q<Button>("button_main_menu")) - 1, row.IndexOf(button));
            Assert.True(FleetReturn.ButtonShown);

            int outbox = PhotonHost.Outbox.Count;
            button.Click();
            // The cast assumes the click opened a confirmation popup on top; any other screen
            // there would throw.
            var popup = (ConfirmationPopup)MenuScreenController.Instance.Top;
            popup.OnConfirm();
            Host.Run(0.2f);
            Assert.Contains("The host ended the mission: everyone returns to the hub.", Mission.Notices(outbox));
            Assert.IsType<GSTallyScreen>(Host.Machine.CurrentState);
        }

        /// <summary>
        /// Without a loss, in a mission without a fleet plan, or on a client, no button is shown
        /// and ReturnNow leaves the game in GSIngame.
        /// </summary>
        [Fact]
        public void NoLossOneShipOrAClientGetsNoButtonAndReturnNowDoesNothing()
        {
            Host.StartMission(Host.Plan(FleetMode.Coop, 2), 2);
            OpenMenu();
            Assert.False(FleetReturn.ButtonShown);
            FleetReturn.ReturnNow();
            Host.Run(0.2f);
            Assert.IsType<GSIngame>(Host.Machine.CurrentState);

            Host.Reset();
            Host.StartMission(null, 2);
            FleetReturn.ShipWasLost();
            OpenMenu();
            Assert.False(FleetReturn.ButtonShown);

            Host.Reset();
            GameSession hostSide = Host.MissionSession();
            FleetSession.Attach(hostSide, Host.Plan(FleetMode.Coop, 2));
            // This process joins the host's session as a client, so ShipWasLost must not make the
            // return available.
            Host.JoinMissionAsClient(hostSide.AsJObject(), 2, 1);
            FleetReturn.ShipWasLost();
            Assert.False(FleetReturn.Available);
            FleetReturn.ReturnNow();
            Host.Run(0.2f);
            Assert.IsType<GSIngame>(Host.Machine.CurrentState);
        }
    }

    // J39: a player's place is kept by their player id.
    public class RosterJobs
    {
        /// <summary>
        /// Each test starts its own mission; places are matched by the id a player publishes in
        /// VCF_Pid.
        /// </summary>
        public RosterJobs() => Host.Reset();

        /// <summary>
        /// In a four-ship PvP mission, actor 4 on slot 3 drops and the notice says the RED place is
        /// held 3 minutes. A new actor 9 publishing actor 4's test id gets slot 3 back, and actor
        /// 4's entry is gone. The local player's id is 32 lowercase hex digits, published with an
        /// "id:" prefix and saved in the plug-in's config file.
        /// </summary>
        [Fact]
        public void ADroppedPlayerGetsTheirPlaceBackWithTheirId()
        {
            Host.StartMission(Host.Plan(FleetMode.PvP, 4), new[] { 2, 3, 4 }, new Dictionary<int, int> { { 1, 0 }, { 2, 1 }, { 3, 2 }, { 4, 3 } });
            Host.Run(1f);
            int mark = Host.Mark, outbox = PhotonHost.Outbox.Count;
            // RemovePlayer is followed by one second of running before the notices are read.
            PhotonHost.RemovePlayer(4);
            Host.Run(1f);
            Assert.Contains("Player 4 lost their connection: their place on the RED team is held for 3 minutes.", Mission.Notices(outbox));

            PhotonHost.AddPlayer(9, "Player 9", new Hashtable { { "VCF_Pid", "id:player-4" } });
            Host.Run(1f);
            Assert.Contains("Player 9 is back on the RED team, on RED 2.", Mission.Notices(outbox));
            Assert.Equal(3, FleetShips.Crews()[9].Slot);
            Assert.False(FleetShips.Crews().ContainsKey(4));

            // Every player is known by the id it publishes: this one's was made and saved at its first mission.
            string id = Settings.PlayerId.Value;
            // The pattern allows exactly 32 characters from 0-9 and a-f.
            Assert.Matches("^[0-9a-f]{32}$", id);
            Assert.Equal("id:" + id, PhotonNetwork.LocalPlayer.CustomProperties["VCF_Pid"]);
            Assert.Contains(id, File.ReadAllText(Path.Combine(Host.Root, "BepInEx", "config", "com.dalvevel.voidcrew.fleet.cfg")));
        }

        /// <summary>
        /// Actor 4 drops, then its ship (slot 3) is lost while it is away. When actor 29 comes back
        /// with actor 4's id, only actor 29 is told it will watch, and its crew entry is Dead.
        /// </summary>
        [Fact]
        public void APlayerWhoseShipWasLostWhileAwayComesBackToWatch()
        {
            Host.StartMission(Host.Plan(FleetMode.PvP, 4), new[] { 2, 3, 4 }, new Dictionary<int, int> { { 1, 0 }, { 2, 1 }, { 3, 2 }, { 4, 3 } });
            Host.Run(1f);
            PhotonHost.RemovePlayer(4);
            Host.Run(1f);
            FleetShips.BySlot(3).Kill();
            Host.Run(1f);
            int outbox = PhotonHost.Outbox.Count;
            PhotonHost.AddPlayer(29, "Player 29", new Hashtable { { "VCF_Pid", "id:player-4" } });
            Host.Run(1f);
            // Notices sent to everyone have no TargetActors; the filter keeps the one addressed
            // notice, and Single requires exactly one.
            PhotonHost.Sent told = Host.Events(outbox, Msg.Notice).Single(s => s.TargetActors != null);
            Assert.Equal(new[] { 29 }, told.TargetActors);
            Assert.Equal("You're back. Your ship was destroyed in this mission, so you watch the rest of it.", ((object[])told.Content)[1]);
            Assert.Equal(CrewState.Dead, FleetShips.Crews()[29].State);
        }

        /// <summary>
        /// A newcomer showing the id of actor 2, who is still in the room, gets no place and a log
        /// line explains why. Actor 2 keeps slot 1.
        /// </summary>
        [Fact]
        public void ASecondPlayerShowingAPresentPlayersIdGetsNoPlace()
        {
            Own.StartPvp();
            Host.Run(1f);
            int mark = Host.Mark;
            PhotonHost.AddPlayer(19, "Player 19", new Hashtable { { "VCF_Pid", "id:player-2" } });
            Host.Run(1f);
            Assert.True(Host.Logged("Player 19 (19) shows the same player ID as Player 2 (2), who has that place: Player 19 gets none while Player 2 is in the room.", mark));
            Assert.False(FleetShips.Crews().ContainsKey(19));
            Assert.Equal(1, FleetShips.Crews()[2].Slot);
        }

        /// <summary>
        /// With 17 players in a two-ship co-op mission, actor 17 waits. After actor 5 drops and its
        /// place frees, actor 17 is seated and playing.
        /// </summary>
        [Fact]
        public void AWaitingPlayerIsSeatedWhenAPlaceFrees()
        {
            // Range(2, 16) gives actors 2 to 17; with local actor 1 that is 17 players, and the
            // 17th is expected to wait.
            int[] others = Enumerable.Range(2, 16).ToArray();
            Host.StartMission(Host.Plan(FleetMode.Coop, 2), others);
            Host.Run(1f);
            Assert.Equal(CrewState.Waiting, FleetShips.Crews()[17].State);
            int outbox = PhotonHost.Outbox.Count;
            PhotonHost.RemovePlayer(5);
            // 185 s in 0.25 s steps is just over the 3 minutes for which the PvP test's notice
            // says a dropped player's place is held.
            EngineLoop.Run(185f, 0.25f);
            Assert.Contains(Mission.Notices(outbox), n => n.StartsWith("Player 17 gets a free place, on SHIP "));
            Assert.Equal(CrewState.Playing, FleetShips.Crews()[17].State);
        }
    }
}
