/*
 * Confines a ship's destruction to what that ship concerns when several player ships are in play.
 * DeathBeganPrefix drops a destruction sent by anyone but the ship's owner, controller or host. It
 * then sets Dying for the length of NetPublishShipDeathBegan, and DeathBeganFinalizer clears it.
 * In between it notes the wreck, raises ShipLost and, on the host, moves the crews. The other
 * prefixes read Dying through Filtering and the Local* properties, so they filter only what the
 * game does synchronously inside that call. Coroutines kill a caught local player and destroy the
 * ship after the sequence's delays. Tick, when called, removes a wreck left past its due time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

using BepInEx;
using Photon.Pun;
using UnityEngine;
using CG.Space;
using CG.Game;
using CG.Game.Player;
using CG.Client.Audio;

namespace VoidCrewFleet
{
    /// <summary>
    /// When one of several player ships is destroyed, only what that ship concerns goes with it. Its
    /// death sequence and its clone tubes answer for it alone, and the game-over screens, voice line and
    /// character callbacks only for a local player whose game it ends. Those caught in the blast die
    /// with it, the host moves the crews on and removes the wreck, and the mission is lost only with
    /// the last ship.
    /// </summary>
    static class ShipDeath
    {
        /// <summary>
        /// Passed as the feature name in every GamePatch attribute of this class.
        /// </summary>
        public const string Feature = "Several player ships";
        /// <summary>
        /// Compared squared in DiesWith: a character aboard no ship dies with the ship when within
        /// 150 units of it, a squared distance of up to 22500.
        /// </summary>
        public const float BlastRadius = 150f;
        // After a ship's sequence should have ended, its wreck gets a little longer to account for the
        // sequence running slower than it says.
        private const float WreckGraceSeconds = 3f;
        /// <summary>
        /// Maps each ship whose death was taken with several ships in play to the unscaled time
        /// after which the host removes its wreck. An entry is added once per ship, and Tick drops
        /// it when it falls due or when the ship object is gone.
        /// </summary>
        private static readonly Dictionary<PlayerControlledShip, float> WreckDue = new Dictionary<PlayerControlledShip, float>();
        /// <summary>
        /// Length of a whole death sequence. Every sequence's Awake overwrites it, so 9 holds only
        /// until one has woken. With 9 seconds, a wreck falls due 12 seconds after the death began.
        /// </summary>
        private static float _sequenceSeconds = 9f;
        /// <summary>
        /// Found by reflection and may be null, in which case VoicePrefix lets the game's own voice
        /// line play.
        /// </summary>
        private static readonly MethodInfo ForceEndMessage = GameMember.Method(typeof(VoiceController), "ForceEndMessage");

        /// <summary>The ship whose death is going through right now, if any.</summary>
        public static PlayerControlledShip Dying { get; private set; }

        /// <summary>
        /// Raised when a ship's death is taken while more than one ship is in play, for whatever keeps
        /// its own books to close when a ship is lost. A handler that throws is logged.
        /// </summary>
        public static event Action<PlayerControlledShip> ShipLost;

        private static bool Filtering
        {
            // True only inside a ship's death with at least two ships registered. Every
            // presentation patch lets the game run unchanged otherwise.
            get { return Dying != null && FleetShips.All.Count > 1; }
        }

        [GamePatch(Feature, "CG.Space.PlayerControlledShip", "NetPublishShipDeathBegan", PatchKind.Prefix)]
        static bool DeathBeganPrefix(PlayerControlledShip __instance)
        {
            // First, before anything keys off Dying: a client can't start another player's ship's death.
            try
            {
                // Returning false skips the game's method before Dying is set. The finalizer still
                // runs and clears it.
                if (!SentByShipOrHost(__instance))
                    return false;
            }
            catch (Exception e)
            {
                // A failed check falls through, so an error never drops a destruction.
                Log.Failure("Checking who started a ship's death", e);
            }

            // Marked before the one-ship check, so the other patches know which ship is dying.
            Dying = __instance;
            // With under two ships nothing more is done here, and the game's method runs as in the
            // base game.
            if (FleetShips.All.Count < 2)
                return true;

            // A death at unscaled time 100 with a 9-second sequence gives a due time of 112.
            // Unscaled time keeps the due time apart from any time scale.
            try
            {
                Log.Info(FleetShips.Describe(__instance) + " is destroyed.");
                // Noted here and checked once the sequence should be over (Tick), in case the wreck stays.
                if (__instance != null && !WreckDue.ContainsKey(__instance))
                    WreckDue[__instance] = Time.unscaledTime + SequenceSeconds() + WreckGraceSeconds;
            }
            catch (Exception e)
            {
                Log.Failure("Noting a destroyed ship", e);
            }

            // Raised on every client that takes the death, host or not, and before the host's crew
            // handling.
            RaiseShipLost(__instance);

            // Only the host moves the crews on.
            if (!PhotonNetwork.IsMasterClient)
                return true;

            try
            {
                // A failure here is logged, and the game's death still goes ahead.
                HandleCrew(__instance);
            }
            catch (Exception e)
            {
                Log.Failure("Moving a destroyed ship's crew", e);
            }

            return true;
        }

        private static void RaiseShipLost(PlayerControlledShip ship)
        {
            // Copied to a local first, so a handler added or removed during the raise doesn't
            // change this pass.
            Action<PlayerControlledShip> a = ShipLost;
            if (a == null)
                return;

            // Each handler on its own, so one that throws doesn't stop the rest.
            foreach (Delegate d in a.GetInvocationList())
            {
                try
                {
                    ((Action<PlayerControlledShip>)d)(ship);
                }
                catch (Exception e)
                {
                    // The log names the handler's declaring type and method, so the failing
                    // listener can be told apart.
                    Log.Failure("Reacting to a destroyed ship (" + d.Method.DeclaringType.Name + "." + d.Method.Name + ")", e);
                }
            }
        }

        /// <summary>
        /// Does this ship's destruction come from the ship's owner or controller, or from the room's host?
        /// One sent by anyone else, or replayed from a player who has left the room, is dropped. With
        /// fewer than two ships every sender is let through.
        /// </summary>
        private static bool SentByShipOrHost(PlayerControlledShip ship)
        {
            if (ship == null || FleetSession.ShipCount < 2)
                return true;

            // A ship without a PhotonView has no sender to compare and is let through.
            PhotonView view = ship.photonView;
            if (view == null)
                return true;

            int sender;
            // When no sender is reported, the call is dropped only if RpcSender.FromAbsentPlayer
            // says it was replayed for a leaver. Any other case is let through.
            if (!RpcSender.Of(view, out sender))
            {
                // Replayed from the room for a player who has since left.
                if (!RpcSender.FromAbsentPlayer(view))
                    return true;

                Log.WarnOnce("ship death from a leaver for " + view.ViewID, "A player who has left the room sent the destruction of " + FleetShips.Describe(ship) + " (replayed from the room); ignored.");
                return false;
            }

            // Either actor tied to the view may send it. With owner 2 and controller 3, senders 2
            // and 3 pass, and sender 4 goes on to the host check.
            if (sender == view.OwnerActorNr || sender == view.ControllerActorNr)
                return true;

            // With no master client known, only the owner or controller counts.
            Photon.Realtime.Player master = PhotonNetwork.MasterClient;
            if (master != null && sender == master.ActorNumber)
                return true;

            Log.WarnOnce("ship death from " + sender + " for " + view.ViewID, "Player " + sender + " sent the destruction of " + FleetShips.Describe(ship) + ", which isn't theirs to send; ignored.");
            return false;
        }

        [GamePatch(Feature, "CG.Space.PlayerControlledShip", "NetPublishShipDeathBegan", PatchKind.Finalizer)]
        static void DeathBeganFinalizer()
        {
            // Harmony runs a finalizer whether the prefix skipped the method or the method threw,
            // so Dying never outlives this call.
            Dying = null;
        }

        /// <summary>The slots of the living ships other than the dying one.</summary>
        private static List<int> SurvivingSlots(PlayerControlledShip dying)
        {
            // Remove does nothing when the dying ship's slot isn't among the living slots.
            List<int> slots = FleetShips.AliveSlots();
            slots.Remove(FleetShips.Slot(dying));
            return slots;
        }

        private static void HandleCrew(PlayerControlledShip dying)
        {
            // A negative slot, or no surviving ship, leaves the crews where they are.
            int slot = FleetShips.Slot(dying);
            List<int> survivors = SurvivingSlots(dying);
            if (slot < 0 || survivors.Count == 0)
                return;   // no other ship to carry on

            // The PvP roster takes the loss where it can; otherwise the crews are published without this ship.
            if (!PvpRoster.OnShipLost(slot))
                FleetShips.PublishCrew(CrewRules.LoseShip(FleetShips.Crews(), slot));

            // Everyone hears which ship is lost and how many carry on.
            if (!FleetSession.IsPvP)
            {
                int remaining = survivors.Count;
                // With three ships and one lost, remaining is 2, and the notice ends "carries on
                // with 2 ships."
                Notice.ShowAll(FleetSlots.Name(slot, false) + " is lost! Its crew can't be re-cloned this mission: they play on while they live, then watch. The fleet carries on with " + remaining + (remaining == 1 ? " ship." : " ships."));
            }

            // In PvP only while the lost ship's team still has a ship of its own.
            if (FleetSession.IsPvP && !TeamFightsOn(FleetShips.TeamOfSlot(slot), dying))
                return;

            FleetReturn.ShipWasLost();
        }

        /// <summary>Does a team still have a living ship other than the dying one?</summary>
        public static bool TeamFightsOn(int team, PlayerControlledShip dying)
        {
            // With survivors in slots 1 and 2, both on team 0, team 0 gets true and team 1 gets
            // false.
            foreach (int slot in SurvivingSlots(dying))
            {
                if (FleetShips.TeamOfSlot(slot) == team)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Is this character on the ship when it goes? Aboard a ship, only if it is that ship; aboard
        /// none, when within the blast radius of it.
        /// </summary>
        public static bool DiesWith(CG.Game.Player.Player character, PlayerControlledShip ship)
        {
            if (character == null || ship == null)
                return false;

            // Aboard any ship, identity alone decides, so someone on another ship never dies with
            // this one, however close it is.
            PlayerControlledShip holder = FleetShips.AboardShip(character);
            if (holder != null)
                return holder == ship;

            // Squared distances avoid a square root: 100 units away gives 10000, within 22500, and
            // the character dies; 200 units gives 40000, and they don't.
            return (character.WorldPosition - ship.WorldPosition).sqrMagnitude <= BlastRadius * BlastRadius;
        }

        private static bool LocalDies
        {
            // Read only by VoicePrefix, so the voice line can also reach a player caught in the
            // blast outside the hull.
            get
            {
                try
                {
                    return DiesWith(LocalPlayer.Instance, Dying);
                }
                catch
                {
                    return true;   // in doubt, as the base game would
                }
            }
        }

        /// <summary>Is the local player standing on the ship that's going down?</summary>
        private static bool LocalAboard
        {
            get
            {
                try
                {
                    LocalPlayer p = LocalPlayer.Instance;
                    // Unlike LocalDies there is no blast radius here: a player floating next to
                    // the hull isn't aboard.
                    return p != null && Dying != null && FleetShips.AboardShip(p) == Dying;
                }
                catch
                {
                    // An exception counts as aboard, which lets the game-over path run.
                    return true;
                }
            }
        }

        private static bool AnotherShipSurvives
        {
            get { return FleetShips.AnotherLivingShip(Dying); }
        }

        /// <summary>
        /// Whether the local player's side fights on without the dying ship: any other living ship, or
        /// in PvP a living ship of their own team.
        /// </summary>
        private static bool SideFightsOn
        {
            get
            {
                if (!FleetSession.IsPvP)
                    return AnotherShipSurvives;

                // A local player with no team gets a negative team and never has a side that
                // fights on.
                int team = FleetShips.TeamOfActor(FleetShips.LocalActor);
                return team >= 0 && TeamFightsOn(team, Dying);
            }
        }

        /// <summary>
        /// Does the dying ship end the local player's game? Only when they are aboard it, and it is
        /// either their own crew's ship or the last of their side.
        /// </summary>
        private static bool LocalGameOver
        {
            get
            {
                // In co-op, a visitor aboard ship B whose own crew is ship A isn't B's crew; A
                // still lives, so their game goes on.
                if (!LocalAboard)
                    return false;

                // Their own crew's ship always ends their game: this ship's crew watches the end.
                if (OwnCrewOfDying)
                    return true;

                return !SideFightsOn;
            }
        }

        /// <summary>Does the local player's crew entry belong to the dying ship's slot?</summary>
        private static bool OwnCrewOfDying
        {
            get
            {
                CrewEntry own;
                // own.Slot >= 0 keeps an unassigned entry from matching a dying ship whose slot is
                // also negative.
                return Dying != null && FleetShips.TryGetEntry(FleetShips.LocalActor, out own) && own.Slot >= 0 && own.Slot == FleetShips.Slot(Dying);
            }
        }

        // ---------------------------------------------------------------- presentation ----

        [GamePatch(Feature, "PlayerShipDeathSequence", "OnPlayerShipDeathInitiated", PatchKind.Prefix)]
        static bool DeathSequencePrefix(PlayerShipDeathSequence __instance)
        {
            try
            {
                // Outside a filtered death, the game's sequence runs for every ship.
                if (!Filtering)
                    return true;

                // Each ship's explosion is its own: watching one in danger must not fake yours exploding.
                PlayerControlledShip owner = FleetShips.OwnerOf(__instance);
                // Returning false skips the whole sequence for a ship that isn't the dying one.
                if (owner != null && owner != Dying)
                    return false;

                // An owner that can't be found falls through and is handled as the dying ship's
                // sequence.
                if (owner == null)
                    Log.WarnOnce("death sequence owner", "A ship death sequence could not tell which ship it belongs to.");

                // A player whose game ends sees the game's own sequence unchanged, and nothing
                // below runs for them.
                if (LocalGameOver)
                    return true;

                // Caught in the blast? Then the local player dies as the hull's renderers go out.
                if (FleetRuntime.Instance != null)
                {
                    // The four stage delays add up to the moment the renderers go out; delays of
                    // 1, 2, 2 and 1 give 6 seconds.
                    float dieDelay = __instance.startExplodeDelay + __instance.startStageTwoDelay + __instance.startStageThreeDelay + __instance.disableRenderersDelay;
                    // Dying is passed in as a value because the finalizer clears it long before
                    // the coroutine resumes.
                    FleetRuntime.Instance.StartCoroutine(DieWithShipLater(Dying, dieDelay));
                }

                // The host destroys the ship once the whole sequence has run.
                if (PhotonNetwork.IsMasterClient && FleetRuntime.Instance != null)
                {
                    // Adds actualDeathDelay to the same sum, so the host destroys the ship after
                    // any local death check has run.
                    float destroyDelay = __instance.startExplodeDelay + __instance.startStageTwoDelay + __instance.startStageThreeDelay + __instance.disableRenderersDelay + __instance.actualDeathDelay;
                    FleetRuntime.Instance.StartCoroutine(DestroyLater(Dying, destroyDelay));
                }
                // For a player whose game goes on, the game's sequence is skipped, and only the
                // coroutines above act.
                return false;
            }
            catch (Exception e)
            {
                Log.Failure("Choosing who sees a ship's death sequence", e);
                // Unlike the other patches here, a failure skips the game's sequence instead of
                // letting it run.
                return false;
            }
        }

        /// <summary>
        /// After the delay, kills the local player with the ship if they are still alive and still
        /// caught in it.
        /// </summary>
        private static IEnumerator DieWithShipLater(PlayerControlledShip ship, float delay)
        {
            // WaitForSeconds follows scaled time, unlike the unscaled clock WreckDue uses.
            yield return new WaitForSeconds(delay);
            try
            {
                LocalPlayer me = LocalPlayer.Instance;
                // Unity's == treats a destroyed ship as null, so a ship removed during the wait
                // ends this.
                if (me == null || me.IsDead || ship == null)
                    yield break;   // nobody to kill, or the ship is gone already

                if (!DiesWith(me, ship))
                    yield break;   // back where they don't go down with it

                Log.Info("The local player is caught in the explosion of " + FleetShips.Describe(ship) + ".");
                me.Die(DeathCause.Explosion);
            }
            catch (Exception e)
            {
                Log.Failure("Dying with a lost ship", e);
            }
        }

        private static IEnumerator DestroyLater(PlayerControlledShip ship, float delay)
        {
            yield return new WaitForSeconds(delay);
            try
            {
                // A ship already gone after the wait is left alone.
                if (ship != null)
                    ship.SequenceDestroyShip();
            }
            catch (Exception e)
            {
                Log.Failure("Destroying a lost ship", e);
            }
        }

        /// <summary>
        /// How long a ship's death sequence runs, read off the sequence's own Awake - the game's
        /// figure - with nine seconds as the fallback.
        /// </summary>
        [GamePatch(Feature, "PlayerShipDeathSequence", "Awake", PatchKind.Postfix, Optional = true)]
        static void SequenceAwakePostfix(PlayerShipDeathSequence __instance)
        {
            if (__instance == null)
                return;

            // Delays of 1, 2, 2, 1 and 3 give 9 seconds. The last sequence to wake sets the wreck
            // due time used for every ship.
            _sequenceSeconds = __instance.startExplodeDelay + __instance.startStageTwoDelay + __instance.startStageThreeDelay + __instance.disableRenderersDelay + __instance.actualDeathDelay;
        }

        private static float SequenceSeconds()
        {
            return _sequenceSeconds;
        }

        /// <summary>
        /// Removes a lost ship's wreck once its death sequence should have run, where the sequence's own
        /// destroy didn't reach the scene object. Runs on every client; the host alone takes the object
        /// down.
        /// </summary>
        public static void Tick()
        {
            // Returns at once on frames with no death pending.
            if (WreckDue.Count == 0)
                return;

            // Entries are collected first and removed afterwards, because removing from a
            // Dictionary inside its foreach throws.
            List<PlayerControlledShip> done = null;
            foreach (KeyValuePair<PlayerControlledShip, float> pair in WreckDue)
            {
                // Clients other than the host drop only entries whose ship is gone, and due
                // entries wait for the host. With a due time of 112, the host takes the wreck at
                // 112.5.
                if (pair.Key == null || (PhotonNetwork.IsMasterClient && Time.unscaledTime > pair.Value))
                {
                    if (done == null) done = new List<PlayerControlledShip>();
                    done.Add(pair.Key);
                }
            }

            if (done == null)
                return;

            foreach (PlayerControlledShip ship in done)
            {
                WreckDue.Remove(ship);
                if (ship == null)
                    continue;             // the sequence's destroy reached the scene object this time
                try
                {
                    Log.Info("The wreck of " + FleetShips.Describe(ship) + " was still there; the host removes it.");
                    ship.SequenceDestroyShip();
                }
                catch (Exception e)
                {
                    Log.Failure("Removing a lost ship's wreck", e);
                }
            }
        }

        [GamePatch(Feature, "CloneTube", "PlayerShipDestroyed", PatchKind.Prefix)]
        static bool CloneTubePrefix(CloneTube __instance)
        {
            try
            {
                if (!Filtering)
                    return true;

                // A tube whose ship can't be found doesn't match Dying and is skipped.
                return FleetShips.OwnerOf(__instance) == Dying;   // only the dying ship's tubes close
            }
            catch (Exception e)
            {
                Log.Failure("Choosing which clone tubes close as a ship dies", e);
                // On failure every tube behaves as in the base game.
                return true;
            }
        }

        // ------------------------------------------------- game over and the screens around it ----

        /// <summary>
        /// Should this game-over callback run? With several ships, only for a local player whose game
        /// the dying ship ends.
        /// </summary>
        private static bool AtGameOver(string what)
        {
            try
            {
                // Outside a filtered death the callback always runs; inside one, only when
                // LocalGameOver holds.
                return !Filtering || LocalGameOver;
            }
            catch (Exception e)
            {
                Log.Failure("Choosing whether " + what + " ends with a ship", e);
                // Errors fall back to running the game's callback.
                return true;
            }
        }

        [GamePatch(Feature, "CustomCharacterLocomotion", "PlayerShipDestroyed", PatchKind.Prefix)]
        static bool CharacterPrefix(CustomCharacterLocomotion __instance)
        {
            try
            {
                if (!Filtering)
                    return true;

                // Other players' characters carry on - you don't stop yours when their ship goes.
                CG.Game.Player.Player player = __instance.GetComponent<CG.Game.Player.Player>();
                // A locomotion without a Player component keeps the game's behaviour.
                return player == null || FleetShips.AboardShip(player) == Dying;
            }
            catch (Exception e)
            {
                Log.Failure("Choosing whose abilities stop as a ship dies", e);
                return true;
            }
        }

        [GamePatch(Feature, "CG.Graphics.LocalPlayerOcclusionController", "OnPlayerShipDeathInitiated", PatchKind.Prefix)]
        static bool OcclusionPrefix()
        {
            // The label only names the screen in failure logs.
            return AtGameOver("the interior view");
        }

        [GamePatch(Feature, "UI.ObjectMarker.ObjectMarkerViewer", "OnShipDestroyed", PatchKind.Prefix)]
        static bool MarkersPrefix()
        {
            return AtGameOver("the markers");
        }

        [GamePatch(Feature, "CG.Client.Audio.VoiceController", "PlayerShipDeathInitiated", PatchKind.Prefix)]
        static bool VoicePrefix(VoiceController __instance)
        {
            try
            {
                if (!Filtering)
                    return true;

                if (!LocalDies)
                    return false;   // your ship's still there: its own crew's line isn't yours

                // The last of the side hears the game's line; otherwise the running line is stopped.
                if (!SideFightsOn || ForceEndMessage == null)
                    return true;

                // Called with no arguments to cut the line now playing; the game's death line is
                // then skipped below.
                ForceEndMessage.Invoke(__instance, null);
            }
            catch (Exception e)
            {
                Log.Failure("Stopping the ship's voice line", e);
            }

            // Reached after stopping the line or after an error, and either way the game's death
            // line is skipped.
            return false;
        }

        // The HUD lets go of the ship only when the local game is over.
        [GamePatch(Feature, "UI.MainHUD.ShipInfoHUD", "UnsubscribeFromPlayerShip", PatchKind.Prefix)]
        static bool ShipHudPrefix()
        {
            return AtGameOver("the HUD");
        }

        // The scenarios' own game-over triggers: only the last ship's death may trigger them.
        [GamePatch(Feature, "CG.Game.Scenarios.Conditions.PlayerStatus", "PlayerShipDeath", PatchKind.Prefix)]
        static bool StatusConditionPrefix()
        {
            return MissionLost();
        }

        [GamePatch(Feature, "CG.Game.Scenarios.Conditions.PlayerShipDestroyed", "PlayerShipDeath", PatchKind.Prefix)]
        static bool DestroyedConditionPrefix()
        {
            return MissionLost();
        }

        private static bool MissionLost()
        {
            try
            {
                // PvP with several ships never loses through these conditions. In co-op with two
                // ships, the first death gives false because another ship lives, and the second
                // gives true.
                return !Filtering || (!FleetSession.IsPvP && !AnotherShipSurvives);
            }
            catch (Exception e)
            {
                Log.Failure("Checking whether the mission's ships are lost", e);
                return true;
            }
        }

        [GamePatch(Feature, "CG.Game.Scenarios.Conditions.SpaceObjectDestruction", "OnSpaceObjectDestroyed", PatchKind.Prefix)]
        static bool ObjectDestroyedConditionPrefix(object orbitObject)
        {
            try
            {
                PlayerControlledShip ship = orbitObject as PlayerControlledShip;
                // Anything but a player ship, or a session with under two ships, leaves the
                // condition to the game. Dying isn't read here; the ship comes from the event
                // itself.
                if (ship == null || FleetSession.ShipCount < 2)
                    return true;

                // In PvP a destroyed player ship never ends the mission by itself; otherwise only the last one does.
                if (FleetSession.IsPvP)
                    return false;

                return !FleetShips.AnotherLivingShip(ship);
            }
            catch (Exception e)
            {
                Log.Failure("Checking whether the mission's ships are lost", e);
                return true;
            }
        }
    }
}
