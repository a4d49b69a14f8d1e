// Fleet Battle (PvP), part one (J25 J26 J27 J28 J29). Each match is hosted by the local
// player (actor 1, BLUE 1) through Host.StartMission; the other players' shots, punches, requests
// and messages arrive as the game's RPCs and the fleet's event 173, and the local player's own
// actions go through the game's methods that the plug-in patched.
using System.Collections.Generic;
using System.Linq;
using CG.Client.Player.Interactions;
using CG.Game;
using CG.Game.Player;
using CG.Ship.Shield;
using CG.Space;
using ExitGames.Client.Photon;
using Gameplay.Carryables;
using Gameplay.CompositeWeapons;
using Gameplay.Enhancements;
using Gameplay.Power;
using Photon.Pun;
using UI.Core;
using UI.MainHUD;
using UnityEngine;
using Keys = UnityEngine.InputSystem.InputSystem;
using UnityEngine.UIElements;
using Xunit;

namespace VoidCrewFleet.Tests
{
    /// <summary>
    /// Shared steps for the PvP tests: start a match with chosen ships and crews, find each team's
    /// first ship and its parts, and place a character next to a part so that the code under test
    /// sees it aboard that ship.
    /// </summary>
    internal static class Pvp
    {
        // A match of ships (2 or 4) with the plan's hull multiplier; the host (actor 1) and the others
        // pick slots 0, 1, 2, 3... in turn (slot i is on team i % 2), the host being on BLUE 1.
        public static void Start(int ships = 2, float hull = 4f, params int[] others)
        {
            FleetPlan plan = Host.Plan(FleetMode.PvP, ships);
            plan.HullMultiplier = hull;
            // With no other actors given, actor 2 is added so that every match has an opponent;
            // with two ships it gets slot (0 + 1) % 2 = 1, the RED ship.
            if (others.Length == 0) others = new[] { 2 };
            // The host, actor 1, is always put in slot 0, so the local player is always on BLUE 1.
            var slots = new Dictionary<int, int> { { 1, 0 } };
            // Slot numbers wrap at the ship count. With Start(4, 4f, 2, 3, 4), actors 2, 3 and 4
            // get slots 1, 2 and 3. With Start(2, 4f, 2, 33), actor 2 gets slot 1 and actor 33
            // gets (1 + 1) % 2 = 0, which puts 33 on BLUE with the host.
            for (int i = 0; i < others.Length; i++) slots[others[i]] = (i + 1) % ships;
            Host.StartMission(plan, others, slots);
            // Half a second of game time passes before the test looks at the mission, so the tests
            // see the match as it stands after that first run.
            Host.Run(0.5f);
        }

        /// <summary>
        /// Slot 0 and slot 1 are the first ship of each team. In a four-ship match these are only
        /// BLUE 1 and RED 1, not the teams' second ships.
        /// </summary>
        public static PlayerControlledShip Blue => FleetShips.BySlot(0);
        public static PlayerControlledShip Red => FleetShips.BySlot(1);

        /// <summary>
        /// The true argument lets the search also find inactive parts. It returns the first match
        /// in hierarchy order, or null if the ship has none.
        /// </summary>
        public static T Part<T>(PlayerControlledShip ship) where T : Component => ship.GetComponentInChildren<T>(true);

        // A character steps onto a ship (its platform) at a place near one of its parts.
        public static Player Stand(int actor, Component near, Vector3 offset)
        {
            // Actor 1 is always the local character; any other actor's character is looked up
            // through the fleet.
            Player character = actor == 1 ? LocalPlayer.Instance : FleetShips.CharacterOf(actor);
            character.transform.position = near.transform.position + offset;
            // If the reference is a character, the ship is the one that character is aboard;
            // otherwise it is the ship that owns the part.
            PlayerControlledShip ship = near is Player other ? FleetShips.AboardShip(other) : FleetShips.OwnerOf(near);
            // Both platform fields are set together. With no owning ship, such as for a loose
            // part, both become null and the character counts as aboard nothing.
            character.Platform = character.ZonedPlatform = ship != null ? ship.Platform : null;
            return character;
        }
    }

    // J25: the two teams' ships and crews are enemies; hulls tougher; hits go to the right team.
    public class PvpCombatJobs
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so Host.Reset runs before every
        /// test in it.
        /// </summary>
        public PvpCombatJobs() => Host.Reset();

        [Fact]
        public void TeamsAreEnemiesWithTougherHullsAndAShotHitsTheEnemyShip()
        {
            // The mark is taken before the match starts, so the log checks below only see lines
            // written from this point on.
            int mark = Host.Mark;
            Pvp.Start();
            PlayerControlledShip blue = Pvp.Blue, red = Pvp.Red;
            Assert.True(Host.Logged("PvP: BLUE 1's hull has 4 times the hit points (400).", mark));
            Assert.True(Host.Logged("PvP: RED 1's hull has 4 times the hit points (400).", mark));
            // The expected 400 is the 100 base hit points, shown in the multiplier-of-one test,
            // times the default multiplier of 4.
            Assert.Equal(400f, red.HitPoints);
            Assert.All(blue.GetComponentsInChildren<OrbitObject>(true), part => Assert.Equal(PvpCombat.BlueFaction, part.faction));
            Assert.All(red.GetComponentsInChildren<OrbitObject>(true), part => Assert.Equal(PvpCombat.RedFaction, part.faction));
            Assert.Equal(new[] { 1, 5 }, new[] { 1, 2 }.Select(a => FleetShips.CharacterOf(a).faction));
            Assert.True(blue.IsHostile(red) && red.IsHostile(blue));
            // Counting from outbox position 0 covers everything sent since the reset. The test
            // expects exactly two sends, one for each direction of the single enemy pair.
            Assert.Equal(2, Mission.Rpcs(0, "NotifyAggressiveTowards").Count);
            red.faction = PvpCombat.BlueFaction;   // a drifted faction is put back
            // After 0.3 s the test expects the faction to have been restored from RED's team.
            Host.Run(0.3f);
            Assert.Equal(PvpCombat.RedFaction, red.faction);

            // A BLUE shot on RED's gun hits RED 1 itself; a shot on its own team's gun does nothing more.
            var shot = new GameObject("Shot").AddComponent<WeaponProjectile>();
            shot.SourceWeapon = Pvp.Part<CompositeWeaponModule>(blue);
            // The target is RED's gun, not its hull, yet the hit counts against RED 1's hull. At
            // damage factor 1 the hull drops from 400 to 390, which is 10 hit points per unit of
            // factor.
            Assert.True(shot.TryHit(default(RaycastHit), Pvp.Part<CompositeWeaponModule>(red), 1f));
            Assert.Equal(390f, red.HitPoints);
            shot.TryHit(default(RaycastHit), Pvp.Part<CompositeWeaponModule>(blue), 1f);
            // BLUE's hull stays at 400 after its own gun is shot by BLUE.
            Assert.Equal(400f, blue.HitPoints);
        }

        [Fact]
        public void PlayerWhoJoinsLaterIsToldEachEnemyPairOnce()
        {
            Pvp.Start();
            // Only messages queued after this count are checked, so the sends made at the start of
            // the match are left out.
            int outbox = PhotonHost.Outbox.Count;
            PhotonHost.AddPlayer(35, "Player 35");
            Host.Run(1f);
            List<PhotonHost.Sent> told = Mission.Rpcs(outbox, "NotifyAggressiveTowards");
            Assert.Equal(2, told.Count);
            Assert.All(told, rpc => Assert.Equal(new[] { 35 }, rpc.TargetActors));
            // Sorting by descending view ID makes the check independent of send order. It also
            // expects RED's view ID to be the higher of the two.
            Assert.Equal(new[] { Pvp.Red.ViewID, Pvp.Blue.ViewID }, told.Select(rpc => (int)rpc.Args[0]).OrderByDescending(v => v));
        }

        [Fact]
        public void MultiplierOfOneLeavesTheHullsAsTheyAre()
        {
            int mark = Host.Mark;
            Pvp.Start(hull: 1f);
            Assert.Equal(100f, Pvp.Blue.MaxHitPointsValue);
            // This phrase is a substring of the multiplier log lines, so its absence shows that no
            // hull was reported as changed.
            Assert.False(Host.Logged("times the hit points", mark));
        }

        [Fact]
        public void GunnersReportsCountOnlyForTheirOwnTeamsShipAgainstTheOther()
        {
            // Actor 12 is the only other player, so it gets slot 1 and reports as RED's gunner.
            Pvp.Start(2, 4f, 12);
            PlayerControlledShip blue = Pvp.Blue, red = Pvp.Red;
            var distributor = UnityEngine.Object.FindObjectOfType<ProjectileDamageDistributor>();
            int blueGun = Pvp.Part<CompositeWeaponModule>(blue).GetViewID(), redGun = Pvp.Part<CompositeWeaponModule>(red).GetViewID();
            // The report arrives as actor 12's SendDamageData RPC with the same damage for every
            // target; source is the view ID of the gun claimed to have fired.
            void Report(int[] targets, float damage, int source) =>
                PhotonHost.DeliverRpc(distributor.photonView, "SendDamageData", 12, targets, targets.Select(t => damage).ToArray(), source);

            int mark = Host.Mark;
            Report(new[] { red.ViewID }, 50f, blueGun);     // RED's gunner names BLUE's gun
            Assert.Equal(400f, red.HitPoints);
            // The log text also promises that only the first such refusal is logged in normal
            // mode.
            Assert.True(Host.Logged("PvP: ignored 1 hit reported by player 12: it named BLUE 1, not a ship of its team, as the one that fired; further ones are only logged in verbose mode.", mark));

            Report(new[] { blue.ViewID }, 50f, redGun);     // its own gun on the enemy hull
            // BLUE's hull goes from 400 to 350, the full 50 reported by RED's own gun.
            Assert.Equal(350f, blue.HitPoints);
            ShieldDamagable shield = Pvp.Part<ShieldDamagable>(blue);
            Report(new[] { shield.GetViewID() }, 30f, redGun); // on the enemy shield, applied once
            // The shield starts at 100, like RED's shield in the last check, so 70 means the 30
            // was taken once.
            Assert.Equal(70f, shield.HitPoints);
            Report(new[] { red.ViewID, Pvp.Part<ShieldDamagable>(red).GetViewID() }, 20f, redGun);   // its own ship
            // Neither RED's hull nor its shield changes when a RED gun is reported hitting RED's
            // own ship.
            Assert.Equal(400f, red.HitPoints);
            Assert.Equal(100f, Pvp.Part<ShieldDamagable>(red).HitPoints);
        }

        [Fact]
        public void ShotsADyingProjectileLeavesAreItsShipsOnEveryClient()
        {
            Pvp.Start();
            var dying = new GameObject("Torpedo").AddComponent<CG.Space.Projectiles.SyncedProjectile>();
            dying.Source = Pvp.Blue;
            dying.ProjectilesOnDeath = 1;
            int outbox = PhotonHost.Outbox.Count;
            dying.TrySpawnProjectilesOnDeath();
            // Exactly one FireProjectileInternal send is expected for the single projectile the
            // dying torpedo spawns.
            Assert.Equal(-1000, (int)Mission.Rpcs(outbox, "FireProjectileInternal").Single().Args[2]);   // slot 0 in the launcher id
            // The last projectile held by the synchronizer is the one just spawned. It must carry
            // BLUE's ship and faction so that its hits count for BLUE.
            var shot = UnityEngine.Object.FindObjectOfType<CG.Space.Projectiles.SyncedProjectilesSynchronizer>().Projectiles.Last();
            Assert.Same(Pvp.Blue, shot.Source);
            Assert.Equal(PvpCombat.BlueFaction, shot.Faction);
        }

        [Fact]
        public void ShotThatHitsTheEnemyStopsThere()
        {
            Pvp.Start();
            var shot = new GameObject("Shot").AddComponent<PenetratingWeaponProjectile>();
            shot.SourceWeapon = Pvp.Part<CompositeWeaponModule>(Pvp.Blue);
            shot.TryHit(default(RaycastHit), Pvp.Red, 1f);
            // After a hit on the enemy, the first question whether the shot may pass through is
            // answered no.
            Assert.False(shot.CanPenetrate());
            Assert.True(shot.CanPenetrate());   // asked once: the next hit may go on
            shot.TryHit(default(RaycastHit), Pvp.Part<ShieldDamagable>(Pvp.Red), 1.5f);
            Assert.False(shot.CanPenetrate());
            // The expected 375 counts both hits against RED's hull: 10 for factor 1, and 15 for
            // factor 1.5 even though the second hit landed on the shield.
            Assert.Equal(400f - 10f - 15f, Pvp.Red.HitPoints);
        }
    }

    // J26: fists up near an enemy, punches with a cooldown, 20 % damage judged by the one punched.
    public class PvpPunchJobs
    {
        public PvpPunchJobs() => Host.Reset();

        /// <summary>
        /// Finds the hint element by name in the HUD document. It returns its Action label only
        /// while the hint is shown (display Flex); otherwise it returns null, so Prompt()?.text is
        /// null whenever no hint is shown.
        /// </summary>
        private static Label Prompt()
        {
            VisualElement hint = MainHUDUI.Instance.GetComponent<UIDocument>().rootVisualElement.Q("FleetActionHint");
            return hint != null && hint.style.display == DisplayStyle.Flex ? hint.Q<Label>("Action") : null;
        }

        [Fact]
        public void EnemysPunchFromCloseByTakesAFifthOfTheHealth()
        {
            Pvp.Start();
            Pvp.Stand(2, LocalPlayer.Instance, new Vector3(0f, 0f, 1.5f));
            // The message carries arm 0, target actor 1 and the standard damage, as if sent by
            // actor 2 standing 1.5 m away.
            Host.From(2, Msg.FistSwing, (byte)0, 1, PvpPunch.Damage);
            // Health is a fraction of 1, and a single punch leaves 0.8, compared to four decimal
            // places.
            Assert.Equal(0.8f, LocalPlayer.Instance.HitPoints, 4);
        }

        [Fact]
        public void RaisingTheFistsNearAnEnemyAndPunchingWithACooldown()
        {
            Pvp.Start();
            Pvp.Stand(2, LocalPlayer.Instance, new Vector3(0f, 0f, 1.2f));
            // The local character's own pick-up, and an item at hand.
            CarryableInteract hands = LocalPlayer.Instance.GetComponent<CarryableInteract>();
            Grabbable item = new GameObject("Item").AddComponent<Grabbable>();
            Host.Run(0.3f);
            Assert.Equal("RAISE YOUR FISTS", Prompt()?.text);

            // The right button is released in the finally block, so a failing assertion cannot
            // leave it held for the rest of the test.
            Keys.StandInHold("<Mouse>/rightButton", true);
            try
            {
                Host.Run(0.5f);
                Assert.Equal("PUNCH PLAYER 2", Prompt()?.text);
                // The raised stance is published in the local player's Photon custom properties;
                // the guard test shows that other clients read this key to show raised fists.
                Assert.Equal(true, PhotonNetwork.LocalPlayer.CustomProperties[PvpPunch.KeyStance]);
                hands.StartInteraction(item, false);   // fists up: nothing is picked up
                Assert.Null(hands.Held);

                int outbox = PhotonHost.Outbox.Count;
                // The two presses are only 0.1 s apart, which is inside the cooldown.
                Keys.StandInPress("<Mouse>/leftButton");
                Host.Run(0.1f);
                Keys.StandInPress("<Mouse>/leftButton");   // within the cooldown: no second punch
                Host.Run(0.1f);
                List<PhotonHost.Sent> punches = Host.Events(outbox, Msg.FistSwing);
                Assert.Single(punches);
                // The event content is the message code, the arm, the target actor and the damage.
                Assert.Equal(new object[] { (byte)Msg.FistSwing, (byte)0, 2, PvpPunch.Damage }, (object[])punches[0].Content);
                Assert.Contains(2, punches[0].TargetActors);
                // By now 0.6 s have passed since the first punch, enough for the cooldown to let
                // the next press through.
                Host.Run(0.4f);
                Keys.StandInPress("<Mouse>/leftButton");
                Host.Run(0.1f);
                Assert.Equal((byte)1, ((object[])Host.Events(outbox, Msg.FistSwing).Last().Content)[1]);   // the other arm
            }
            finally
            {
                Keys.StandInHold("<Mouse>/rightButton", false);
            }
            // After the button is released, the stance key is cleared, the prompt returns and
            // picking up works again.
            Host.Run(0.5f);
            Assert.Null(PhotonNetwork.LocalPlayer.CustomProperties[PvpPunch.KeyStance]);
            Assert.Equal("RAISE YOUR FISTS", Prompt()?.text);
            hands.StartInteraction(item, false);
            Assert.Same(item, hands.Held);
        }

        [Fact]
        public void OtherPlayersRaisedFistsAreSeenAsAGuard()
        {
            Pvp.Start();
            Player red = Pvp.Stand(2, LocalPlayer.Instance, new Vector3(0f, 0f, 3f));
            Transform arm = red.GetComponentInChildren<Animator>().GetBoneTransform(HumanBodyBones.RightUpperArm);
            Host.Run(0.3f);
            // Without a stance property the arm keeps its rest rotation.
            Assert.Equal(Quaternion.identity, arm.localRotation);

            // Sets actor 2's properties as if actor 2 had sent them, the same way the local
            // player's stance is published.
            PhotonHost.SetPlayerPropertiesAs(2, new Hashtable { { PvpPunch.KeyStance, true } });
            Host.Run(0.3f);
            // Any turn of more than 10 degrees away from the rest rotation counts as a visible
            // guard.
            Assert.True(Quaternion.Angle(Quaternion.identity, arm.localRotation) > 10f);
        }

        [Fact]
        public void PunchesFromATeammateFromAfarOrTooManyAreIgnoredAndDamageIsCapped()
        {
            // Actor 2 gets slot 1 (RED) and actor 33 gets slot 0 (BLUE).
            Pvp.Start(2, 4f, 2, 33);   // 33 is on BLUE
            LocalPlayer me = LocalPlayer.Instance;
            int mark = Host.Mark;
            Pvp.Stand(33, me, new Vector3(0f, 0f, 1f));
            Host.From(33, Msg.FistSwing, (byte)1, 1, PvpPunch.Damage);
            Assert.True(Host.Logged("PvP: ignored a punch from player 33, who is not on the other team (further ones are only logged in verbose mode).", mark));

            Pvp.Stand(2, me, new Vector3(0f, 0f, 10f));
            Host.From(2, Msg.FistSwing, (byte)0, 1, PvpPunch.Damage);
            Assert.True(Host.Logged("PvP: ignored a punch from Player 2, 10.0 m away", mark));
            // Neither the teammate's punch nor the one from 10 m away changed the health, which is
            // still 1.
            Assert.Equal(1f, me.HitPoints);

            Pvp.Stand(2, me, new Vector3(0f, 0f, 1f));
            // The three punches are sent with no game time between them, each claiming damage 5,
            // far above the cap.
            for (int i = 0; i < 3; i++) Host.From(2, Msg.FistSwing, (byte)0, 1, 5f);
            Assert.Equal(0.6f, me.HitPoints, 4);   // two landed, each capped at 0.2; the third was too fast
            Host.Run(0.5f);
            // After 0.5 s a punch is accepted again and capped, taking health from 0.6 to 0.4.
            Host.From(2, Msg.FistSwing, (byte)0, 1, 5f);
            Assert.Equal(0.4f, me.HitPoints, 4);
        }
    }

    // J27: a team with no ships left (or no players for 30 s) loses; Victory and Defeat for each side.
    public class PvpMatchJobs
    {
        public PvpMatchJobs() => Host.Reset();

        [Fact]
        public void TeamWithNoShipsLeftLosesAndTheMatchEndsWithVictoryForTheOther()
        {
            Pvp.Start();
            int mark = Host.Mark, outbox = PhotonHost.Outbox.Count;
            Pvp.Red.Kill();
            Host.Run(0.5f);
            // The losing team's number is kept in a room property, and RED is team 1.
            Assert.Equal(1, Mission.RoomValue("VCF_LoserTeam"));
            // The broadcast content is the message code, the losing team and a false flag.
            Assert.Equal(new object[] { (byte)Msg.MatchResult, 1, false }, (object[])Host.Events(outbox, Msg.MatchResult).Single().Content);
            Assert.True(Host.Logged("The RED team has no ships left: the BLUE team wins!", mark));

            // Only after 12 more seconds is the end of the match logged and the host's result set
            // to Victory.
            Host.Run(12f);
            Assert.True(Host.Logged("PvP: the match is over; the BLUE team won.", mark));
            Assert.Equal(QuestResult.Victory, ClientGame.Current.Result);
        }

        [Fact]
        public void LosingOneShipWhileTheTeamHasAnotherEndsNothing()
        {
            // Actors 2, 3 and 4 take slots 1, 2 and 3, so RED holds slots 1 and 3 and still has
            // its second ship once slot 1 is killed.
            Pvp.Start(4, 4f, 2, 3, 4);
            int mark = Host.Mark;
            Pvp.Red.Kill();
            // 13 s is longer than the 12.5 s after which the two-ship match above had already
            // ended.
            Host.Run(13f);
            Assert.True(Host.Logged("RED 1 is destroyed! The RED team fights on with 1 ship.", mark));
            Assert.Null(Mission.RoomValue("VCF_LoserTeam"));
            Assert.NotEqual(ClientGameState.Ending, ClientGame.Current.GameState);
        }

        [Fact]
        public void TeamWhosePlayersAllLeftForfeitsAfterThirtySeconds()
        {
            Pvp.Start();
            int mark = Host.Mark;
            // 170 s is still within the 3-minute hold, so no loser is set yet.
            PhotonHost.RemovePlayer(2);   // its place is held for 3 minutes first
            Host.Run(170f);
            Assert.Null(Mission.RoomValue("VCF_LoserTeam"));
            Host.Run(12f);
            // The warning is logged between 180 and 182 s, once the hold has run out.
            Assert.True(Host.Logged("Everyone on the RED team has left. If nobody joins it within 30 seconds, the BLUE team wins.", mark));
            Host.Run(20f);
            // At about 202 s the 30-second countdown has not yet run out.
            Assert.Null(Mission.RoomValue("VCF_LoserTeam"));
            Host.Run(12f);
            // At about 214 s the countdown is over and RED forfeits.
            Assert.True(Host.Logged("The RED team forfeits: the BLUE team wins!", mark));
            Assert.Equal(1, Mission.RoomValue("VCF_LoserTeam"));
            Host.Run(3.5f);
            Assert.Equal(QuestResult.Victory, ClientGame.Current.Result);
        }

        [Fact]
        public void EndOfTheMissionFromAPlayerWhoIsNotTheHostIsIgnored()
        {
            // Actor 27 takes slot 0 and is on the host's own team, so even a teammate may not end
            // the mission.
            Pvp.Start(2, 4f, 2, 27);
            int mark = Host.Mark;
            PhotonHost.DeliverRpc(ClientGame.Current.photonView, "EndGame", 27, (byte)QuestResult.Victory);
            Assert.True(Host.Logged("Player 27 sent the end of the mission, which only the host's game may end; ignored.", mark));
            // The state change is delivered as a raw event from actor 27 rather than as an RPC.
            PhotonHost.Deliver(27, ClientGame.StateEventCode, new object[] { (byte)ClientGameState.Ending, (byte)QuestResult.Victory });
            Assert.True(Host.Logged("Player 27 sent a change of the mission's state, which only the host's game sends; ignored.", mark));
            Assert.NotEqual(ClientGameState.Ending, ClientGame.Current.GameState);
        }

        [Fact]
        public void ClientTakesTheResultOnlyFromTheHost()
        {
            GameSession hosted = Host.MissionSession();
            FleetSession.Attach(hosted, Host.Plan(FleetMode.PvP, 2));
            Host.JoinMissionAsClient(hosted.AsJObject(), 2, 1, 3);
            // The crew table is set as actor 1, the host, so that it is accepted as the match's
            // crew list.
            PhotonHost.SetRoomPropertiesAs(1, new Hashtable { { "VCF_Crew", new[] { 1, 0, 0, 0, 2, 1, 1, 0, 3, 0, 0, 0 } } });
            int mark = Host.Mark;
            // Results from actor 3 are ignored because only the host's results are accepted.
            Host.From(3, Msg.MatchResult, 0, false);
            Host.From(1, Msg.MatchResult, 2, false);
            // Neither the result from actor 3 nor the host's result naming team 2 was taken, so no
            // loser is set yet.
            Assert.Equal(-1, PvpMatch.LoserTeam);
            Host.From(1, Msg.MatchResult, 1, false);
            Host.From(1, Msg.MatchResult, 1, false);
            Assert.Equal(1, PvpMatch.LoserTeam);
            // The host's result was sent twice, but the win message appears only once.
            Assert.Single(Host.Since(mark), l => l.Contains("The RED team has no ships left: the BLUE team wins!"));

            // The host's end of the mission (its own Victory) is this RED player's Defeat.
            PhotonHost.Deliver(1, ClientGame.StateEventCode, new object[] { (byte)ClientGameState.Ending, (byte)QuestResult.Victory });
            Assert.Equal(QuestResult.Defeat, ClientGame.Current.Result);
        }
    }

    // J28: aboard an enemy ship only its System Enhancement panels and power switches may be used.
    public class PvpBoardingJobs
    {
        public PvpBoardingJobs() => Host.Reset();

        // The local player stands 1.5 m before a part, looking at it, for a few frames of the game's
        // interaction raycast; what the raycast settled on.
        private static AbstractInteractable LookAt(Component part)
        {
            // The character is placed 1.6 m below the part and 1.5 m back along z.
            Pvp.Stand(1, part, new Vector3(0f, -1.6f, -1.5f));
            Host.Run(0.1f);
            // Current holds the interactable the raycast settled on; it is null when the target
            // was refused.
            return LocalPlayer.Instance.GetComponent<RaycastHandler>().Current;
        }

        [Fact]
        public void EnemySeatIsRefusedWithAWarningAndItsPanelIsNot()
        {
            Pvp.Start();
            var warnings = new List<string>();
            // The subscription is removed in the finally block so that the collecting list does
            // not outlive the test.
            CG.Client.ViewEventBus.Instance.OnShowQuickWarning.Subscribe(warnings.Add);
            try
            {
                TakeoverChair seat = Pvp.Part<TakeoverChair>(Pvp.Red);
                Assert.Null(LookAt(seat));
                Assert.Equal(new[] { "ENEMY SHIP: its seats, helm, turrets, terminals and clone tubes are for its own crew only." }, warnings);

                var panelSwitch = Pvp.Part<Enhancement>(Pvp.Red).GetComponentInChildren<SwitchClicker>();
                // Aboard the enemy ship, a System Enhancement panel's switch is still accepted as
                // a target.
                Assert.Same(panelSwitch, LookAt(panelSwitch));
                // On the player's own ship the seat is not refused: the raycast settles on the
                // clicker under it.
                Assert.Same(Pvp.Part<TakeoverChair>(Pvp.Blue).GetComponentInChildren<ClickerInteractable>(), LookAt(Pvp.Part<TakeoverChair>(Pvp.Blue)));
            }
            finally
            {
                CG.Client.ViewEventBus.Instance.OnShowQuickWarning.Unsubscribe(warnings.Add);
            }
        }

        [Fact]
        public void HostRefusesAnEnemysRequestsForItsShipsDoorAndSeat()
        {
            // Actor 2 gets slot 1 (RED) and actor 3 gets slot 2, which is team 0 (BLUE).
            Pvp.Start(2, 4f, 2, 3);   // 3 is on BLUE
            int mark = Host.Mark, outbox = PhotonHost.Outbox.Count;
            var doors = Pvp.Blue.GetComponent<DoorController>();
            PhotonHost.DeliverRpc(doors.photonView, "RequestOpenOnMaster", 2, 0);
            Assert.Empty(doors.OpenRequests);
            // The refusal is answered with a single NotifyClientOfOutcome send.
            PhotonHost.Sent answer = Mission.Rpcs(outbox, "NotifyClientOfOutcome").Single();
            Assert.Equal(new[] { 2 }, answer.TargetActors);
            Assert.Equal(new object[] { false, 0 }, answer.Args);
            Assert.True(Host.Logged("PvP: refused a door of BLUE 1 to player 2 of the other team (further ones are only logged in verbose mode).", mark));
            PhotonHost.DeliverRpc(doors.photonView, "RequestOpenOnMaster", 3, 0);
            // The request from BLUE's actor 3 is recorded as the pair of the requested 0 and actor
            // 3.
            Assert.Equal(new[] { new KeyValuePair<int, int>(0, 3) }, doors.OpenRequests);

            TakeoverChair seat = Pvp.Part<TakeoverChair>(Pvp.Blue);
            PhotonHost.DeliverRpc(seat.photonView, "RequestSitInChair", 2);
            Assert.False(seat.IsTaken);
            PhotonHost.DeliverRpc(seat.photonView, "RequestSitInChair", 3);
            // The seat is given to actor 3 after the same request from RED's actor 2 left it
            // empty.
            Assert.Equal(3, seat.SittingActor);

            Enhancement panel = Pvp.Part<Enhancement>(Pvp.Blue);
            PhotonHost.DeliverRpc(panel.photonView, "StateChangePun", 2, (int)EnhancementState.Powered);
            Assert.Equal(EnhancementState.Off, panel.State);
            Assert.True(Host.Logged("PvP: refused a change to a panel of BLUE 1 asked by player 2, who is not on its team", mark));
            PhotonHost.DeliverRpc(panel.photonView, "StateChangePun", 3, (int)EnhancementState.Powered);
            Assert.Equal(EnhancementState.Powered, panel.State);
        }

        [Fact]
        public void PartOnNoShipIsAllowed()
        {
            Pvp.Start();
            // The lever is created on no ship, 300 m from RED, so Stand gives the character no
            // platform.
            var loose = new GameObject("Loose lever").AddComponent<ClickerInteractable>();
            loose.transform.position = Pvp.Red.transform.position + new Vector3(0f, 0f, 300f);
            Assert.Same(loose, LookAt(loose));
        }
    }

    // J29: using an enemy's System Enhancement panel switches that system off for everyone for 120 s.
    public class PvpSabotageJobs
    {
        public PvpSabotageJobs() => Host.Reset();

        [Fact]
        public void UsingTheEnemysPanelSwitchesItsSystemOffForTwoMinutes()
        {
            Pvp.Start();
            int mark = Host.Mark, outbox = PhotonHost.Outbox.Count;
            Enhancement panel = Pvp.Part<Enhancement>(Pvp.Red);
            // The power drain is searched for on the panel and its parents.
            PowerDrain drain = panel.GetComponentInParent<PowerDrain>();
            Pvp.Stand(1, panel, new Vector3(0f, 0f, -1f));
            // The click is made through the local player's patched switch on RED's panel while the
            // host stands 1 m in front of it.
            panel.GetComponent<EnhancementSwitchActivator>().OnSwitchClicked();

            // The sabotage record holds four ints: the panel's view ID, 0, the end time and 1.
            int[] sab = Mission.RoomInts("VCF_Sab");
            Assert.Equal(new[] { panel.photonView.ViewID, 0, 1 }, new[] { sab[0], sab[1], sab[3] });
            // The end time is a server timestamp in milliseconds, about 120 000 ms from now, with
            // up to one second allowed for time that already passed.
            Assert.InRange(sab[2] - PhotonNetwork.ServerTimestamp, 119000, 120000);
            Assert.Contains("SABOTAGE! The BLUE team switched off RED 1's SHIELD GENERATOR for 120 seconds.", Mission.Notices(outbox));
            Assert.True(Host.Logged("PvP: SHIELD GENERATOR of RED 1 is sabotaged.", mark));
            Assert.False(drain.IsOn.Value);
            // A request to switch the drain back on is refused while the sabotage lasts.
            Assert.False(drain.IsOn.RequestChange(true));
            Assert.Equal(EnhancementState.Off, panel.State);   // the panel itself was not changed

            // At 119 s the system is still off; 2 s later, past the 120-second mark, it is on
            // again and the record is gone.
            Host.Run(119f);
            Assert.False(drain.IsOn.Value);
            Host.Run(2f);
            Assert.True(drain.IsOn.Value);
            Assert.True(Host.Logged("PvP: SHIELD GENERATOR of RED 1 works again.", mark));
            Assert.Null(Mission.RoomValue("VCF_Sab"));
        }

        [Fact]
        public void RequestFromAwayFromThePanelTwiceOrOnAPanelBeingFixedIsIgnored()
        {
            // Actor 2 is on RED, and actor 3 is on BLUE with the host.
            Pvp.Start(2, 4f, 2, 3);   // 3 is on BLUE
            Enhancement blue = Pvp.Part<Enhancement>(Pvp.Blue);
            int view = blue.photonView.ViewID;
            int mark = Host.Mark, outbox = PhotonHost.Outbox.Count;
            Host.From(2, Msg.Sabotage, view, 0);   // RED's player is on its own ship
            Assert.True(Host.Logged("PvP: ignored a sabotage request from player 2, who is not alive at that panel aboard BLUE 1.", mark));
            // Actor 3 stands right at the panel, so only being on the same team can make its
            // request fail.
            Pvp.Stand(3, blue, Vector3.zero);
            Host.From(3, Msg.Sabotage, view, 0);   // a teammate
            Assert.Null(Mission.RoomValue("VCF_Sab"));

            Pvp.Stand(2, blue, new Vector3(0f, 0f, -1f));
            Host.From(2, Msg.Sabotage, view, 0);
            Host.From(2, Msg.Sabotage, view, 0);
            // The second identical request leaves a single four-int record and sends only one
            // notice.
            Assert.Equal(4, Mission.RoomInts("VCF_Sab").Length);
            Assert.Single(Mission.Notices(outbox));

            Enhancement red = Pvp.Part<Enhancement>(Pvp.Red);
            // RED's panel is put into the Fixing state before the host, a BLUE player, asks to
            // sabotage it from 1 m away.
            red.RequestStateChange(EnhancementState.Fixing);
            Pvp.Stand(1, red, new Vector3(0f, 0f, -1f));
            Host.From(1, Msg.Sabotage, red.photonView.ViewID, 0);
            // The record is still the single one from BLUE's panel, so the request on the panel in
            // the Fixing state added nothing.
            Assert.Equal(4, Mission.RoomInts("VCF_Sab").Length);
        }
    }
}
