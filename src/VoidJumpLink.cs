/*
 * Runs co-op fleet ships through the void jump as one group by patching the game's void jump state
 * machine and void drive. The lead slot comes from a room property that only the master client
 * writes; other clients send a JumpLead message and hold a pending lead for a few seconds. Each
 * state change of the lead is replayed onto the other ships owned here, while a follower's own
 * state changes are blocked unless one of the allow flags is set. Escape vector signals fan out to
 * every ship, and jump starts are refused until every crewed ship's drive is charged. On arrival
 * each ship steers to the enter point plus an offset along a line ordered by slot.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace VoidCrewFleet
{
    internal static class VoidJumpLink
    {
        /// <summary>
        /// Passed as the first argument of every GamePatch attribute in this class.
        /// </summary>
        public const string Feature = "Ships jump together";
        /// <summary>
        /// State indices compared with the index passed to ChangeActiveStateByIndex; indices from
        /// FirstEndState up are never mirrored and are always refused for followers.
        /// </summary>
        private const int StateInactive = 0;
        private const int StateAligning = 2;
        private const int StateTravellingUnstable = 8;
        private const int FirstEndState = 9;
        internal const string KeyLead = "VCF_JumpLead";
        /// <summary>
        /// Time a lead chosen by a non-master client is honoured before the room property has to
        /// confirm it.
        /// </summary>
        private const float PendingSeconds = 3f;
        /// <summary>
        /// A drive copy run by another player counts as charged from this fraction up, because only
        /// the owner's IsFullyCharged check is exact.
        /// </summary>
        private const float ChargedCopy = 0.99f;

        /// <summary>
        /// Reflection handles that can be null; every use below checks for null before calling or
        /// reading.
        /// </summary>
        private static readonly MethodInfo ChangeStateByIndex = GameMember.Method(typeof(Gameplay.Ship.VoidJump.VoidJumpSystem), "ChangeActiveStateByIndex");
        private static readonly FieldInfo StateIndexField = GameMember.Field(typeof(Gameplay.Ship.VoidJump.VoidJumpSystem), "activeStateIndex");
        private static readonly FieldInfo VoidEnteredField = GameMember.Field(typeof(Gameplay.Ship.VoidJump.VoidJumpSystem), "OnVoidEntered");
        private static readonly FieldInfo LastSentField = GameMember.Field(typeof(Photon.Pun.PhotonView), "lastOnSerializeDataSent");
        /// <summary>
        /// Stack with one entry per ChangeActiveStateByIndex call in progress, so that nested calls
        /// each undo only their own depth increment in the finalizer.
        /// </summary>
        private static readonly List<bool> Counted = new List<bool>();
        /// <summary>
        /// Cache of void jump systems keyed by Unity instance ID, so GetComponentInChildren is not
        /// run on every lookup.
        /// </summary>
        private static readonly Dictionary<int, Gameplay.Ship.VoidJump.VoidJumpSystem> Systems = new Dictionary<int, Gameplay.Ship.VoidJump.VoidJumpSystem>();

        /// <summary>
        /// Above zero while a follower's state change runs; the interdiction roll, interdiction
        /// count and sector exit patches skip their originals during that time.
        /// </summary>
        private static int _followerDepth;
        /// <summary>
        /// These three, together with _vectorDepth, are the only contexts in which a follower may
        /// change state: mirroring the lead, the system's Start, or reading that system's network
        /// stream.
        /// </summary>
        private static bool _mirroring;
        private static bool _starting;
        private static Gameplay.Ship.VoidJump.VoidJumpSystem _reading;
        private static float _nextWarning;
        /// <summary>
        /// Session that the host and pending lead belong to; when the active session changes,
        /// LeaderSlot clears both.
        /// </summary>
        private static object _leadSession;
        private static float _pendingUntil;
        /// <summary>
        /// _vectorDepth counts escape vector SendSignal calls in progress; _sharingVector stops the
        /// fan-out from repeating when other ships' SendSignal runs inside it.
        /// </summary>
        private static int _vectorDepth;
        private static bool _sharingVector;
        /// <summary>
        /// Slot values use -1 for none; _startRequestFrom holds the requesting actor only while
        /// TryStartImpulseJumpInternal runs.
        /// </summary>
        private static int _hostLead = -1;
        private static int _lastLead = -1;
        private static int _pendingLead = -1;
        private static int _pendingRoomLead = -1;
        private static int _startRequestFrom = -1;

        private static bool InFollowerStep
        {
            get { return _followerDepth > 0; }
        }

        internal static bool Linked
        {
            get { return FleetSession.Mode == FleetMode.Coop && FleetShips.Active; }
        }

        /// <summary>
        /// Takes the chosen lead if that ship is alive and otherwise falls back to the lowest
        /// living slot. For example, if slot 2 was chosen but is dying and slots 1 and 3 live, the
        /// lead is 1. Every read also resets stale per-session state and logs when the lead
        /// changes.
        /// </summary>
        public static int LeaderSlot
        {
            get
            {
                object session = GameSessionManager.ActiveSession;
                if (session != _leadSession)
                {
                    _leadSession = session;
                    _hostLead = -1;
                    _pendingLead = -1;
                }
                var chosen = ChosenLead();
                var lead = chosen >= 0 && FleetShips.IsAlive(chosen) ? chosen : -1;
                if (lead < 0) lead = LowestLivingSlot();
                if (lead != _lastLead && _lastLead >= 0 && lead >= 0)
                    Log.Info("Ship " + (lead + 1) + " leads the void jump now.");
                _lastLead = lead;
                return lead;
            }
        }

        /// <summary>
        /// Any exception while reading the ship counts as not living.
        /// </summary>
        private static bool Living(CG.Space.PlayerControlledShip ship)
        {
            try
            {
                return ship != null && !ship.StartedDeath;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns -1 when no living ship has a slot.
        /// </summary>
        private static int LowestLivingSlot()
        {
            var lowest = -1;
            var ships = FleetShips.All;
            for (var i = 0; i < ships.Count; i++)
            {
                var ship = ships[i];
                if (!Living(ship)) continue;
                var slot = FleetShips.Slot(ship);
                if (slot < 0) continue;
                if (lowest < 0 || slot < lowest) lowest = slot;
            }
            return lowest;
        }

        /// <summary>
        /// On the master, a pending lead that is still fresh and has no host lead behind it is
        /// promoted through SetLead, which then writes the room property. On other clients the
        /// pending lead wins only while it has not expired and the room value still equals the one
        /// seen when it was recorded. Example: the room says 0 and the lever of slot 2 is pulled
        /// here, so 2 is returned until the room reads 2 or 3 s pass, and the pending value is then
        /// dropped.
        /// </summary>
        private static int ChosenLead()
        {
            if (Photon.Pun.PhotonNetwork.IsMasterClient)
            {
                if (_hostLead < 0 && _pendingLead >= 0 && Time.unscaledTime < _pendingUntil)
                {
                    var pending = _pendingLead;
                    _pendingLead = -1;
                    SetLead(pending);
                }
                return _hostLead < 0 ? RoomLead() : _hostLead;
            }
            _hostLead = -1;
            var roomLead = RoomLead();
            if (_pendingLead >= 0)
            {
                if (roomLead != _pendingLead && roomLead == _pendingRoomLead && Time.unscaledTime < _pendingUntil) return _pendingLead;
                _pendingLead = -1;
            }
            return roomLead;
        }

        /// <summary>
        /// Returns -1 when not in a room, or when the property is missing or is not an int.
        /// </summary>
        private static int RoomLead()
        {
            object value;
            if (!Photon.Pun.PhotonNetwork.InRoom || Photon.Pun.PhotonNetwork.CurrentRoom == null
                || !Photon.Pun.PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(KeyLead, out value) || !(value is int))
                return -1;
            return (int)value;
        }

        /// <summary>
        /// Only the master writes the room property. Other clients keep the slot as pending and
        /// send JumpLead so that the master can write it. If the write fails it is logged, but the
        /// host lead is still set.
        /// </summary>
        private static void SetLead(int slot)
        {
            if (!Photon.Pun.PhotonNetwork.IsMasterClient)
            {
                HoldPendingLead(slot);
                Net.ToOthers(Msg.JumpLead, new object[] { slot });
                Log.Info("Ship " + (slot + 1) + " leads the void jump (its lever was pulled here; the other players are told).");
                return;
            }
            _hostLead = slot;
            try
            {
                var room = Photon.Pun.PhotonNetwork.CurrentRoom;
                if (room != null)
                {
                    var props = new ExitGames.Client.Photon.Hashtable();
                    props.Add(KeyLead, slot);
                    room.SetCustomProperties(props, null, null);
                }
            }
            catch (System.Exception exc)
            {
                Log.Failure("Sharing the lead ship of the void jump", exc);
            }
            Log.Info("Ship " + (slot + 1) + " leads the void jump.");
        }

        /// <summary>
        /// Records the room value at this moment so that ChosenLead can tell when the room has
        /// caught up or moved elsewhere.
        /// </summary>
        private static void HoldPendingLead(int slot)
        {
            _pendingLead = slot;
            _pendingRoomLead = RoomLead();
            _pendingUntil = Time.unscaledTime + PendingSeconds;
        }

        /// <summary>
        /// A master adopts any living slot it is sent. Other clients hold a lead, and show refusal
        /// text, only when the sender is the host or runs some ship's drive.
        /// </summary>
        public static void Listen()
        {
            Net.On(Msg.JumpLead, (sender, data) =>
            {
                if (!Linked) return;
                var slot = Net.Get<int>(data, 0, -1);
                if (slot < 0 || !FleetShips.IsAlive(slot)) return;
                if (Photon.Pun.PhotonNetwork.IsMasterClient)
                {
                    if (slot != _hostLead) SetLead(slot);
                    return;
                }
                if (RunsADrive(sender)) HoldPendingLead(slot);
            });
            Net.On(Msg.JumpRefused, (sender, data) =>
            {
                var text = Net.Get<string>(data, 0, null);
                if (string.IsNullOrEmpty(text) || !Linked || !RunsADrive(sender)) return;
                Notice.Show(text);
            });
        }

        /// <summary>
        /// True for the host, or for the owner of the photon view of any living ship's drive.
        /// </summary>
        private static bool RunsADrive(int actor)
        {
            if (Net.FromHost(actor)) return true;
            foreach (var ship in FleetShips.All)
            {
                if (ship == null || ship.StartedDeath) continue;
                var drive = ship.GetModule<CG.Ship.Modules.VoidDriveModule>();
                if (drive == null) continue;
                var view = ((Photon.Pun.MonoBehaviourPun)drive).photonView;
                if (view != null && view.OwnerActorNr == actor) return true;
            }
            return false;
        }

        /// <summary>
        /// True once any living ship is past Inactive and ExitVectorSet; a system with a null state
        /// does not count.
        /// </summary>
        public static bool JumpUnderWay()
        {
            var ships = FleetShips.All;
            for (var i = 0; i < ships.Count; i++)
            {
                var ship = ships[i];
                if (ship == null || ship.StartedDeath) continue;
                var system = SystemOf(ship);
                var state = system != null ? system.ActiveState : null;
                if (state != null && !(state is Gameplay.Ship.VoidJump.VoidJumpInactive) && !(state is Gameplay.Ship.VoidJump.VoidJumpExitVectorSet)) return true;
            }
            return false;
        }

        /// <summary>
        /// A ship without a slot is neither follower nor leader, so its jump runs unchanged.
        /// </summary>
        private static bool IsFollower(Gameplay.Ship.VoidJump.VoidJumpSystem system)
        {
            if (!Linked || system == null || system.PlayerShip == null) return false;
            var slot = FleetShips.Slot(system.PlayerShip);
            return slot >= 0 && slot != LeaderSlot;
        }

        private static bool IsLeader(Gameplay.Ship.VoidJump.VoidJumpSystem system)
        {
            return Linked && system != null && system.PlayerShip != null && FleetShips.Slot(system.PlayerShip) == LeaderSlot;
        }

        /// <summary>
        /// Entries for destroyed systems compare equal to null and are removed. The whole cache is
        /// cleared at 32 entries to bound its size.
        /// </summary>
        private static Gameplay.Ship.VoidJump.VoidJumpSystem SystemOf(CG.Space.PlayerControlledShip ship)
        {
            if (ship == null) return null;
            var id = ship.GetInstanceID();
            Gameplay.Ship.VoidJump.VoidJumpSystem system;
            if (Systems.TryGetValue(id, out system))
            {
                if (system != null) return system;
                Systems.Remove(id);
            }
            system = ship.GetComponentInChildren<Gameplay.Ship.VoidJump.VoidJumpSystem>();
            if (system == null) return null;
            if (Systems.Count >= 32) Systems.Clear();
            Systems[id] = system;
            return system;
        }

        /// <summary>
        /// True for the travelling, approaching, spinning down and interdiction states.
        /// </summary>
        public static bool IsTravelling(CG.Space.PlayerControlledShip ship)
        {
            var system = SystemOf(ship);
            if (system == null) return false;
            var state = system.ActiveState;
            return state is Gameplay.Ship.VoidJump.VoidJumpTravellingStable
                || state is Gameplay.Ship.VoidJump.VoidJumpTravellingUnstable
                || state is Gameplay.Ship.VoidJump.VoidJumpApproachingDestination
                || state is Gameplay.Ship.VoidJump.VoidJumpSpinningDown
                || state is Gameplay.Ship.VoidJump.VoidJumpInterdiction;
        }

        /// <summary>
        /// Non-followers always run. A follower runs only inside an allowed context and below
        /// FirstEndState. Each call pushes exactly one entry, so the finalizer pops the entry that
        /// belongs to this call.
        /// </summary>
        [GamePatch(Feature, "Gameplay.Ship.VoidJump.VoidJumpSystem", "ChangeActiveStateByIndex", PatchKind.Prefix)]
        private static bool ChangeStatePrefix(Gameplay.Ship.VoidJump.VoidJumpSystem __instance, int newActiveStateIndex)
        {
            if (!IsFollower(__instance)) { Counted.Add(false); return true; }
            if (!(_mirroring || _starting || _reading == __instance || _vectorDepth > 0) || newActiveStateIndex >= FirstEndState) { Counted.Add(false); return false; }
            _followerDepth++;
            Counted.Add(true);
            return true;
        }

        /// <summary>
        /// Harmony runs finalizers even when a prefix skipped the original or the original threw,
        /// so the depth is always restored.
        /// </summary>
        [GamePatch(Feature, "Gameplay.Ship.VoidJump.VoidJumpSystem", "ChangeActiveStateByIndex", PatchKind.Finalizer)]
        private static void ChangeStateFinalizer()
        {
            if (Counted.Count == 0) return;
            var counted = Counted[Counted.Count - 1];
            Counted.RemoveAt(Counted.Count - 1);
            if (counted) _followerDepth--;
        }

        /// <summary>
        /// After the lead changes state, each other ship whose system is owned here is moved to the
        /// same index by reflection. The loop works on a copy of the list. A mirrored change does
        /// not cascade, because the follower fails IsLeader.
        /// </summary>
        [GamePatch(Feature, "Gameplay.Ship.VoidJump.VoidJumpSystem", "ChangeActiveStateByIndex", PatchKind.Postfix)]
        private static void ChangeStatePostfix(Gameplay.Ship.VoidJump.VoidJumpSystem __instance, int newActiveStateIndex)
        {
            if (!IsLeader(__instance) || newActiveStateIndex >= FirstEndState || ChangeStateByIndex == null) return;
            foreach (var ship in new List<CG.Space.PlayerControlledShip>(FleetShips.All))
            {
                if (ship == null || ship == __instance.PlayerShip) continue;
                var system = SystemOf(ship);
                if (system == null || system.photonView == null || !system.photonView.AmOwner) continue;
                try
                {
                    if (ship.StartedDeath) continue;
                    var mine = StateIndexField != null ? (int)StateIndexField.GetValue(system) : -1;
                    if (mine == newActiveStateIndex) continue;
                    // A follower entering the aligning to travelling range without a hook gets its
                    // own drive attached.
                    if (newActiveStateIndex >= StateAligning && newActiveStateIndex <= StateTravellingUnstable && system.ActiveSystemHook == null)
                    {
                        var drive = ship.GetModule<CG.Ship.Modules.VoidDriveModule>();
                        if (drive != null) system.ActiveSystemHook = drive;
                    }
                    // A follower leaving Inactive takes the lead's FromSector, or the active
                    // sector when the lead has none.
                    if (mine == StateInactive && newActiveStateIndex >= StateAligning && system.FromSector == null) system.FromSector = __instance.FromSector ?? GameSessionManager.ActiveSector;
                    // Set only around the invoke and cleared in finally, so a follower's later
                    // changes of its own are blocked again.
                    _mirroring = true;
                    ChangeStateByIndex.Invoke(system, new object[] { newActiveStateIndex });
                }
                catch (System.Exception exc)
                {
                    Log.Failure("Moving " + FleetShips.Describe(ship) + " through the void jump with the lead ship", exc);
                }
                finally
                {
                    _mirroring = false;
                }
            }
        }

        [GamePatch(Feature, "Gameplay.Ship.VoidJump.VoidJumpSystem", "OnPhotonSerializeView", PatchKind.Prefix)]
        private static void SerializePrefix(Gameplay.Ship.VoidJump.VoidJumpSystem __instance, Photon.Pun.PhotonStream stream)
        {
            // Lets state changes that come from network data through for this follower until the
            // finalizer clears the flag.
            if (stream != null && stream.IsReading && IsFollower(__instance)) _reading = __instance;
        }

        [GamePatch(Feature, "Gameplay.Ship.VoidJump.VoidJumpSystem", "OnPhotonSerializeView", PatchKind.Finalizer)]
        private static void SerializeFinalizer() { _reading = null; }

        [GamePatch(Feature, "Gameplay.Ship.VoidJump.VoidJumpSystem", "Start", PatchKind.Prefix)]
        private static void StartPrefix() { _starting = true; }

        [GamePatch(Feature, "Gameplay.Ship.VoidJump.VoidJumpSystem", "Start", PatchKind.Finalizer)]
        private static void StartFinalizer() { _starting = false; }

        /// <summary>
        /// __state tells the finalizer whether _vectorDepth was raised. Signals other than the
        /// escape vector pair, and any signal sent while a jump is under way, are dropped for
        /// followers. An escape vector signal raises the depth so that state changes it causes pass
        /// ChangeStatePrefix. Only the owner of a system whose state would actually change fans the
        /// signal out.
        /// </summary>
        [GamePatch(Feature, "Gameplay.Ship.VoidJump.VoidJumpSystem", "SendSignal", PatchKind.Prefix)]
        private static bool SignalPrefix(Gameplay.Ship.VoidJump.VoidJumpSystem __instance, VoidJumpSignal signal, out bool __state)
        {
            __state = false;
            if (!Linked) return true;
            if (!(signal == VoidJumpSignal.AimAtEscapeVector || signal == VoidJumpSignal.AbortEscape) || JumpUnderWay()) return !IsFollower(__instance);
            __state = true;
            _vectorDepth++;
            if (_sharingVector || __instance.photonView == null || !__instance.photonView.AmOwner || !ChangesVector(__instance, signal)) return true;
            _sharingVector = true;
            try
            {
                foreach (var ship in new List<CG.Space.PlayerControlledShip>(FleetShips.All))
                {
                    var system = SystemOf(ship);
                    if (system == null || system == __instance) continue;
                    if (ship.StartedDeath || system.photonView == null) continue;
                    // Owned ships get the same signal, and their nested call sees _sharingVector
                    // and skips the fan-out. Ships owned elsewhere get ExitVectorSet, with true
                    // for aim and false for abort.
                    if (system.photonView.AmOwner) system.SendSignal(signal);
                    else system.ExitVectorSet(signal == VoidJumpSignal.AimAtEscapeVector);
                }
            }
            catch (System.Exception exc)
            {
                Log.Failure("Sharing the escape vector with every ship", exc);
            }
            finally
            {
                _sharingVector = false;
            }
            return true;
        }

        [GamePatch(Feature, "Gameplay.Ship.VoidJump.VoidJumpSystem", "SendSignal", PatchKind.Finalizer)]
        private static void SignalFinalizer(bool __state)
        {
            if (__state) _vectorDepth--;
        }

        /// <summary>
        /// Aim changes the vector only from Inactive, and abort only from ExitVectorSet.
        /// </summary>
        private static bool ChangesVector(Gameplay.Ship.VoidJump.VoidJumpSystem system, VoidJumpSignal signal)
        {
            var state = system.ActiveState;
            return signal == VoidJumpSignal.AimAtEscapeVector ? state is Gameplay.Ship.VoidJump.VoidJumpInactive : state is Gameplay.Ship.VoidJump.VoidJumpExitVectorSet;
        }

        /// <summary>
        /// Returns (false, false) without rolling while a follower step runs, so mirrored steps do
        /// not roll an interdiction of their own.
        /// </summary>
        [GamePatch(Feature, "Gameplay.Quests.Quest", "NextJumpInterdictionCheck", PatchKind.Prefix)]
        private static bool InterdictionRollPrefix(ref System.ValueTuple<bool, bool> __result)
        {
            if (!InFollowerStep) return true;
            __result = (false, false);
            return false;
        }

        /// <summary>
        /// During a follower step the interdiction count is not raised, so only the lead's step
        /// counts.
        /// </summary>
        [GamePatch(Feature, "Gameplay.Quests.Quest", "MarkInterdictionEntered", PatchKind.Prefix)]
        private static bool InterdictionCountPrefix()
        {
            return !InFollowerStep;
        }

        /// <summary>
        /// During a follower step the sector is not exited, so only the lead's step leaves it.
        /// </summary>
        [GamePatch(Feature, "GameSessionSectorManager", "ExitCurrentSector", PatchKind.Prefix)]
        private static bool ExitSectorPrefix()
        {
            return !InFollowerStep;
        }

        /// <summary>
        /// For followers the original never runs; only the private OnVoidEntered delegate is
        /// invoked, so the ship's systems still get the event.
        /// </summary>
        [GamePatch(Feature, "Gameplay.Ship.VoidJump.VoidJumpSystem", "EnterVoid", PatchKind.Prefix)]
        private static bool EnterVoidPrefix(Gameplay.Ship.VoidJump.VoidJumpSystem __instance)
        {
            if (!IsFollower(__instance)) return true;
            try
            {
                var entered = VoidEnteredField != null ? VoidEnteredField.GetValue(__instance) as System.Action : null;
                if (entered != null) entered();
            }
            catch (System.Exception exc)
            {
                Log.Failure("Telling " + FleetShips.Describe(__instance.PlayerShip) + "'s systems it entered the void", exc);
            }
            return false;
        }

        /// <summary>
        /// Applies only to a follower entering Inactive with no active sector and no destination.
        /// It notifies and detaches the hook, clears FromSector and skips the original.
        /// </summary>
        [GamePatch(Feature, "Gameplay.Ship.VoidJump.VoidJumpInactive", "OnEnter", PatchKind.Prefix)]
        private static bool InactiveEnterPrefix(Gameplay.Ship.VoidJump.VoidJumpSystem ___voidJumpSystem)
        {
            if (!IsFollower(___voidJumpSystem) || GameSessionManager.ActiveSector != null || ___voidJumpSystem.DestinationSector != null) return true;
            if (___voidJumpSystem.ActiveSystemHook != null)
            {
                ___voidJumpSystem.ActiveSystemHook.OnEnter(___voidJumpSystem.GetState<Gameplay.Ship.VoidJump.VoidJumpInactive>());
                ___voidJumpSystem.ActiveSystemHook = null;
            }
            ___voidJumpSystem.FromSector = null;
            return false;
        }

        [GamePatch(Feature, "Gameplay.Ship.VoidJump.VoidJumpSystem", "EnterSector", PatchKind.Prefix)]
        private static bool EnterSectorPrefix(Gameplay.Ship.VoidJump.VoidJumpSystem __instance)
        {
            // A follower skips EnterSector only when there is no active sector and no destination.
            return !IsFollower(__instance) || GameSessionManager.ActiveSector != null || __instance.DestinationSector != null;
        }

        /// <summary>
        /// Arrival of a fleet ship counts for the scenario only when it is the lead; ships without
        /// a slot go through.
        /// </summary>
        [GamePatch(Feature, "CG.Game.Scenarios.Conditions.ImpulseStatus", "OnOrbitObjectArrivedAtDestination", PatchKind.Prefix)]
        private static bool ArrivalRulePrefix(object orbitObject)
        {
            var ship = orbitObject as CG.Space.PlayerControlledShip;
            if (ship == null || !Linked) return true;
            var slot = FleetShips.Slot(ship);
            return slot < 0 || slot == LeaderSlot;
        }

        /// <summary>
        /// A call with no sender uses the local player's actor number, or 0 without one. Any value
        /// of 0 or more therefore marks a real request, as opposed to a check made on this player's
        /// screen.
        /// </summary>
        [GamePatch(Feature, "CG.Ship.Modules.VoidDriveModule", "TryStartImpulseJumpInternal", PatchKind.Prefix)]
        private static void StartRequestPrefix(Photon.Pun.PhotonMessageInfo info)
        {
            _startRequestFrom = info.Sender != null ? info.Sender.ActorNumber : (Photon.Pun.PhotonNetwork.LocalPlayer != null ? Photon.Pun.PhotonNetwork.LocalPlayer.ActorNumber : 0);
        }

        [GamePatch(Feature, "CG.Ship.Modules.VoidDriveModule", "TryStartImpulseJumpInternal", PatchKind.Finalizer)]
        private static void StartRequestFinalizer() { _startRequestFrom = -1; }

        /// <summary>
        /// Checks in order: fleet inactive, then Fleet Battle refusal, then not linked, then jump
        /// under way, then uncharged drives. During a jump the lead, or any ship when there is no
        /// lead, passes. A real request from another ship is refused and forwarded to the lead's
        /// drive, and a local check reads AlreadyStarted. An exception lets the original run.
        /// </summary>
        [GamePatch(Feature, "CG.Ship.Modules.VoidDriveModule", "TryStartJumpEngine", PatchKind.Prefix)]
        private static bool TryStartJumpPrefix(CG.Ship.Modules.VoidDriveModule __instance, ref CG.Ship.Modules.ImpulseJumpOutcome __result)
        {
            try
            {
                if (!FleetShips.Active) return true;
                var ship = FleetShips.OwnerOf(__instance);
                if (FleetSession.IsPvP) { __result = CG.Ship.Modules.ImpulseJumpOutcome.NotAllowed; Warn("No void jumps in Fleet Battle."); return false; }
                if (!Linked) return true;
                var startFromInstance = _startRequestFrom >= 0;
                var self = FleetShips.Slot(ship);
                if (JumpUnderWay())
                {
                    var lead = LeaderSlot;
                    if (self == lead || lead < 0) return true;
                    if (startFromInstance)
                    {
                        var chief = FleetShips.BySlot(lead);
                        var chiefDrive = chief != null ? chief.GetModule<CG.Ship.Modules.VoidDriveModule>() : null;
                        __result = CG.Ship.Modules.ImpulseJumpOutcome.NotAllowed;
                        if (chiefDrive != null && chiefDrive != __instance) chiefDrive.TryStartImpulseJump();
                    }
                    else __result = CG.Ship.Modules.ImpulseJumpOutcome.AlreadyStarted;
                    return false;
                }
                var uncharged = UnchargedShips();
                if (uncharged.Count > 0)
                {
                    __result = CG.Ship.Modules.ImpulseJumpOutcome.NotAllowed;
                    var message = "Void drive not charged on " + string.Join(" and ", uncharged.ToArray()) + ": every crewed ship's void drive must be charged to jump.";
                    if (startFromInstance)
                    {
                        Log.Info("Void jump refused (" + FleetShips.Describe(ship) + "'s lever): " + message + " Drives as seen here: " + DescribeCharges() + ".");
                        // The master sends Notice and others send JumpRefused, which receivers
                        // show only from the host or a drive runner; the requester on this machine
                        // is not messaged.
                        if (_startRequestFrom != FleetShips.LocalActor)
                            Net.ToActor(_startRequestFrom, Photon.Pun.PhotonNetwork.IsMasterClient ? Msg.Notice : Msg.JumpRefused, new object[] { message });
                    }
                    else if (Warn(message))
                    {
                        Log.Info("Void jump refused on this player's screen (" + FleetShips.Describe(ship) + "'s lever): " + message + " Drives as seen here: " + DescribeCharges() + ".");
                    }
                    return false;
                }
                // A real request makes the requester's ship the lead before the game changes its
                // jump state, so that the change is the lead's and the others follow it.
                if (startFromInstance && self >= 0) SetLead(self);
            }
            catch (System.Exception exc)
            {
                Log.Failure("Checking the void jump", exc);
            }
            return true;
        }

        /// <summary>
        /// Logs the game's refusals of a jump; a copy's charge refusal may become Success.
        /// </summary>
        [GamePatch(Feature, "CG.Ship.Modules.VoidDriveModule", "TryStartJumpEngine", PatchKind.Postfix)]
        private static void TryStartJumpPostfix(CG.Ship.Modules.VoidDriveModule __instance, ref CG.Ship.Modules.ImpulseJumpOutcome __result)
        {
            try
            {
                if (!Linked) return;
                var startFromInstance = _startRequestFrom >= 0;
                var ship = FleetShips.OwnerOf(__instance);
                if (__result == CG.Ship.Modules.ImpulseJumpOutcome.Success) return;
                var chargeRefusal = __result == CG.Ship.Modules.ImpulseJumpOutcome.NotFullyCharged || __result == CG.Ship.Modules.ImpulseJumpOutcome.NotCharged;
                var view = ((Photon.Pun.MonoBehaviourPun)__instance).photonView;
                // On a local check of a drive run elsewhere, a charge refusal with the copy at
                // 0.99 or more is turned into Success so the pull reaches the owner. Example: a
                // copy reads 0.995 while IsFullyCharged is false, and the result becomes Success.
                if (!startFromInstance && chargeRefusal && view != null && !view.AmOwner && __instance.JumpCharge >= ChargedCopy)
                {
                    Log.Info("Void jump: " + FleetShips.Describe(ship) + "'s drive reads " + (__instance.JumpCharge * 100f).ToString("0.0") + " % here; the pull goes on to the game that runs it, which checks its charge exactly.");
                    __result = CG.Ship.Modules.ImpulseJumpOutcome.Success;
                    return;
                }
                if (__result == CG.Ship.Modules.ImpulseJumpOutcome.AlreadyStarted || __result == CG.Ship.Modules.ImpulseJumpOutcome.NotAllowed) return;
                Log.Info("Void jump refused by the game (" + FleetShips.Describe(ship) + "'s lever" + (startFromInstance ? "" : ", on this player's screen") + "): " + __result + ". Drives as seen here: " + DescribeCharges() + ".");
            }
            catch (System.Exception exc)
            {
                Log.Failure("Choosing the lead ship of the void jump", exc);
            }
        }

        /// <summary>
        /// Only living slots with crew in the room are checked, and a missing drive counts as
        /// uncharged. An owned drive must be fully charged, while a remote copy counts from 0.99.
        /// Example: a copy at 0.985 is listed, a copy at 0.99 is not, and an owned drive at 0.995
        /// that is not fully charged is listed.
        /// </summary>
        private static List<string> UnchargedShips()
        {
            var uncharged = new List<string>();
            foreach (var slot in FleetShips.AliveSlots())
            {
                if (!FleetShips.HasCrewInRoom(slot)) continue;
                var ship = FleetShips.BySlot(slot);
                var drive = ship != null ? ship.GetModule<CG.Ship.Modules.VoidDriveModule>() : null;
                if (drive == null)
                {
                    uncharged.Add("Ship " + (slot + 1));
                    continue;
                }
                if (drive.IsFullyCharged) continue;
                var view = ((Photon.Pun.MonoBehaviourPun)drive).photonView;
                if (view == null || view.AmOwner || drive.JumpCharge < ChargedCopy) uncharged.Add("Ship " + (slot + 1));
            }
            return uncharged;
        }

        /// <summary>
        /// Used only in log lines; unlike UnchargedShips it also lists crewless ships and says who
        /// runs each drive.
        /// </summary>
        private static string DescribeCharges()
        {
            var parts = new List<string>();
            foreach (var slot in FleetShips.AliveSlots())
            {
                var ship = FleetShips.BySlot(slot);
                var drive = ship != null ? ship.GetModule<CG.Ship.Modules.VoidDriveModule>() : null;
                if (drive == null)
                {
                    parts.Add("ship " + (slot + 1) + " has no drive");
                    continue;
                }
                var view = ((Photon.Pun.MonoBehaviourPun)drive).photonView;
                var runner = view == null ? "not networked" : view.AmOwner ? "run here" : "run by player " + view.OwnerActorNr;
                parts.Add("ship " + (slot + 1) + " " + (drive.JumpCharge * 100f).ToString("0.0") + " % (" + runner + (FleetShips.HasCrewInRoom(slot) ? "" : ", no crew") + ")");
            }
            return string.Join(", ", parts.ToArray());
        }

        /// <summary>
        /// Shows at most one warning per 3 s of unscaled time and returns whether it showed one. If
        /// the view event bus throws, Notice is used instead.
        /// </summary>
        private static bool Warn(string text)
        {
            if (Time.unscaledTime < _nextWarning) return false;
            _nextWarning = Time.unscaledTime + 3f;
            try
            {
                CG.Client.ViewEventBus.Instance.OnShowQuickWarning.Publish(text);
            }
            catch
            {
                Notice.Show(text);
            }
            return true;
        }

        /// <summary>
        /// Optional patch; __state carries the charge from before UpdateOn into the postfix.
        /// </summary>
        [GamePatch(Feature, "CG.Ship.Modules.VoidDriveModule", "UpdateOn", PatchKind.Prefix, Optional = true)]
        private static void ChargePrefix(CG.Ship.Modules.VoidDriveModule __instance, out float __state)
        {
            __state = __instance.JumpCharge;
        }

        [GamePatch(Feature, "CG.Ship.Modules.VoidDriveModule", "UpdateOn", PatchKind.Postfix, Optional = true)]
        private static void ChargePostfix(CG.Ship.Modules.VoidDriveModule __instance, float __state)
        {
            // Fires only on the update that crosses into fully charged: the charge was below 1
            // before and the drive reports full after, in co-op.
            if (__state >= 1f || !__instance.IsFullyCharged || FleetSession.Mode != FleetMode.Coop) return;
            SendWholeState(__instance);
        }

        /// <summary>
        /// Only the owner of the view acts. Clearing the view's record of its last sent data means
        /// the next serialization is not compared against it.
        /// </summary>
        private static void SendWholeState(CG.Ship.Modules.VoidDriveModule drive)
        {
            try
            {
                var view = ((Photon.Pun.MonoBehaviourPun)drive).photonView;
                if (view == null || !view.AmOwner || LastSentField == null) return;
                LastSentField.SetValue(view, null);
                var slot = FleetShips.Slot(FleetShips.OwnerOf(drive));
                Log.Info((slot >= 0 ? "Ship " + (slot + 1) + "'s" : "A") + " void drive is fully charged (it is run here): its state goes out to every player again, so it reads as charged on every screen.");
            }
            catch (System.Exception exc)
            {
                Log.Failure("Sending a charged void drive's state to every player", exc);
            }
        }

        /// <summary>
        /// before counts living slotted ships with a lower slot, and count counts all of them.
        /// Example: with living slots 0, 2 and 5, slot 2 gets before 1 and count 3. Returns zero
        /// when this ship is not among them.
        /// </summary>
        private static Vector3 ArrivalOffset(Gameplay.Ship.VoidJump.VoidJumpSystem system, Code.Gameplay.Sector.ImpulseEnterPoint enter)
        {
            if (!Linked || system == null || system.PlayerShip == null || enter == null) return Vector3.zero;
            var slot = FleetShips.Slot(system.PlayerShip);
            if (slot < 0) return Vector3.zero;
            var found = false;
            var before = 0;
            var count = 0;
            var ships = FleetShips.All;
            for (var i = 0; i < ships.Count; i++)
            {
                var other = ships[i];
                if (!Living(other)) continue;
                var otherSlot = FleetShips.Slot(other);
                if (otherSlot < 0) continue;
                count++;
                if (otherSlot < slot) before++;
                else if (otherSlot == slot) found = true;
            }
            if (!found) return Vector3.zero;
            // The side axis is horizontal and perpendicular to the enter facing; a facing of
            // almost zero length falls back to world forward.
            var forward = enter.LookDirectionPosition - enter.Position;
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward;
            var side = Vector3.Cross(Vector3.up, forward.normalized);
            return ShipSpawn.LineOffset(before, count, side, Settings.ShipSpacing.Value);
        }

        /// <summary>
        /// Null when there is no destination or no sector asset.
        /// </summary>
        private static Code.Gameplay.Sector.ImpulseEnterPoint EnterPoint(Gameplay.Ship.VoidJump.VoidJumpSystem system)
        {
            var sector = system != null ? system.DestinationSector : null;
            if (sector == null || sector.SectorAsset == null) return null;
            return sector.SectorAsset.PlayerShipEnterPoint;
        }

        /// <summary>
        /// On entering the approaching or interdiction state, the relocation velocity is
        /// overwritten so it covers the distance to this ship's own target in 0.1 s. Example: a
        /// target 50 units away gives 500 units per second.
        /// </summary>
        [GamePatch(Feature, "CG.Ship.Modules.VoidDriveModule", "OnEnter", PatchKind.Postfix)]
        private static void DriveEnterPostfix(Gameplay.Ship.VoidJump.VoidJumpState jumpState, Gameplay.Ship.VoidJump.VoidJumpSystem ___voidJumpSystem, ref Vector3 ___velocityToRelocateInVoid)
        {
            try
            {
                if (!Linked || !(jumpState is Gameplay.Ship.VoidJump.VoidJumpApproachingDestination) && !(jumpState is Gameplay.Ship.VoidJump.VoidJumpInterdiction)) return;
                var enter = EnterPoint(___voidJumpSystem);
                if (enter == null) return;
                var target = enter.Position + ArrivalOffset(___voidJumpSystem, enter);
                ___velocityToRelocateInVoid = (target - ___voidJumpSystem.PlayerShipPlatform.Position) / 0.1f;
            }
            catch (System.Exception exc)
            {
                Log.Failure("Aiming a ship at its arrival point", exc);
            }
        }

        /// <summary>
        /// Replaces the game's update for the approaching and interdiction states. A non-controller
        /// does nothing, and a missing enter point or an exception falls back to the original.
        /// </summary>
        [GamePatch(Feature, "CG.Ship.Modules.VoidDriveModule", "UpdateState", PatchKind.Prefix)]
        private static bool DriveUpdatePrefix(CG.Ship.Modules.VoidDriveModule __instance, Gameplay.Ship.VoidJump.VoidJumpState jumpState, Gameplay.Ship.VoidJump.VoidJumpSystem ___voidJumpSystem, CG.Ship.Modules.Helm ___helm, Gameplay.Ship.ShipEngine ___shipEngine, Vector3 ___velocityToRelocateInVoid)
        {
            if (!Linked || !(jumpState is Gameplay.Ship.VoidJump.VoidJumpApproachingDestination) && !(jumpState is Gameplay.Ship.VoidJump.VoidJumpInterdiction)) return true;
            try
            {
                if (!__instance.HookPv.AmController) return false;
                var enter = EnterPoint(___voidJumpSystem);
                if (enter == null) return true;
                // Engine input is zeroed once RotateTowardsPerFrame returns true.
                if (___helm.RotateTowardsPerFrame(enter.LookDirectionPosition - enter.Position)) ___shipEngine.SetInput(Vector3.zero, Vector3.zero);
                var toTarget = enter.Position + ArrivalOffset(___voidJumpSystem, enter) - ___voidJumpSystem.PlayerShipPlatform.Position;
                var platform = (Gameplay.SpacePlatforms.SpacePlatform)___voidJumpSystem.PlayerShipPlatform;
                // Stops within 5 units, or once the velocity points away from the target after
                // overshooting; otherwise it keeps the relocation velocity.
                if (toTarget.magnitude < 5f || Vector3.Dot(toTarget.normalized, ___velocityToRelocateInVoid.normalized) < 0f)
                    platform.Velocity = Vector3.zero;
                else
                    ___voidJumpSystem.PlayerShipPlatform.SetVelocity(___velocityToRelocateInVoid, platform.AngularVelocity);
                return false;
            }
            catch (System.Exception exc)
            {
                Log.Failure("Steering a ship to its arrival point", exc);
                return true;
            }
        }
    }
}
