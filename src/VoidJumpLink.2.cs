/*
 * Harmony patches on the void jump system and void drive keep every fleet ship's jump in lockstep
 * with one lead ship. When the lead ship's system changes state, a postfix replays that state
 * index on each follower this client owns. A prefix refuses any other follower change unless it
 * comes from that replay, from Start, from reading the network stream, or from sharing an exit
 * signal. While an allowed follower change runs, _followerDepth is raised, and the interdiction
 * and sector-exit patches use it to skip their side effects. The jump engine prefix refuses a
 * start until all drives are charged and records the lead slot in a room property, and the drive
 * patches steer arriving ships into a line.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using CG.Client;
using CG.Ship.Modules;
using CG.Space;
using ExitGames.Client.Photon;
using Gameplay.Ship;
using Gameplay.Ship.VoidJump;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace VoidCrewFleet;

/// <summary>
/// Keeps the void jumps of a co-op fleet in step. The lead ship's state changes are mirrored onto
/// the other ships, a follower's own state changes, interdiction rolls and sector exits are held back,
/// and a jump starts only when every living ship's void drive is charged. Arriving ships are steered
/// to places beside each other at the enter point.
///
/// In a PvP match no void jump is allowed.
/// </summary>
static class VoidJumpLink
{
    public const string Feature = "Two ships jump together";

    /// <summary>Above zero while a state change that a follower is allowed to make is running.</summary>
    private static int _followerDepth;

    private static bool InFollowerStep => _followerDepth > 0;

    private const int StateInactive = 0;
    private const int StateAligning = 2;
    private const int StateTravellingUnstable = 8;
    /// <summary>
    /// State indexes at or above this are end states: they are never mirrored from the leader and
    /// are always refused on a follower.
    /// </summary>
    private const int FirstEndState = 9;
    /// <summary>
    /// _mirroring is set only around each reflected call in the postfix, and _starting is set from
    /// the Start prefix until its finalizer, so the follower prefix can tell these changes apart.
    /// </summary>
    private static bool _mirroring, _starting;
    /// <summary>
    /// The follower system whose network stream is being read, so state changes arriving from its
    /// owner pass the follower prefix.
    /// </summary>
    private static VoidJumpSystem _reading;
    /// <summary>
    /// Unscaled time before which Warn shows nothing, which keeps warnings at least 3 seconds
    /// apart.
    /// </summary>
    private static float _nextWarning;

    /// <summary>The actor who asked for the jump start that is being handled, -1 outside of one.</summary>
    private static int _startRequestFrom = -1;

    /// <summary>
    /// Reflected handle on the game's state change method, used to move followers; when it is null
    /// the mirroring postfix does nothing.
    /// </summary>
    private static readonly MethodInfo ChangeStateByIndex =
        GameMember.Method(typeof(VoidJumpSystem), "ChangeActiveStateByIndex");
    /// <summary>
    /// Read to find a follower's current index; when it is null the index counts as -1, so the
    /// change is always replayed.
    /// </summary>
    private static readonly FieldInfo StateIndexField =
        GameMember.Field(typeof(VoidJumpSystem), "activeStateIndex");

    /// <summary>
    /// A stack with one entry per running ChangeActiveStateByIndex call, true when that call raised
    /// _followerDepth; the finalizer pops one entry per call, so nested, refused or throwing calls
    /// leave the depth balanced.
    /// </summary>
    private static readonly List<bool> Counted = new();
    /// <summary>
    /// Room custom property key that carries the host's lead slot to the other clients.
    /// </summary>
    private const string KeyLead = "VCF_JumpLead";

    /// <summary>The lead slot the host has chosen.</summary>
    private static int _hostLead = -1;
    /// <summary>
    /// The session in which _hostLead was chosen; a new active session clears that choice.
    /// </summary>
    private static object _leadSession;

    /// <summary>
    /// Only in a co-op match with active fleet ships; otherwise no ship counts as leader or
    /// follower and every patch lets the game run unchanged.
    /// </summary>
    private static bool Linked => FleetSession.Mode == FleetMode.Coop && FleetShips.Active;

    /// <summary>
    /// A ship without a slot (-1) is neither follower nor leader.
    /// </summary>
    private static bool IsFollower(VoidJumpSystem system)
    {
        if (!Linked || system == null || system.PlayerShip == null)
            return false;
        var slot = FleetShips.Slot(system.PlayerShip);
        return slot >= 0 && slot != LeaderSlot;
    }

    private static bool IsLeader(VoidJumpSystem system)
        => Linked && system != null && system.PlayerShip != null
           && FleetShips.Slot(system.PlayerShip) == LeaderSlot;

    /// <summary>
    /// Number of exit-signal SendSignal calls now running; each nested call adds one and its
    /// finalizer takes it away.
    /// </summary>
    private static int _vectorDepth;
    /// <summary>
    /// Set while the exit signal is relayed, so the relayed calls do not relay it again.
    /// </summary>
    private static bool _sharingVector;

    /// <summary>The slot that leads the void jump: the host's choice while that ship is alive,
    /// otherwise the first living slot.</summary>
    public static int LeaderSlot
    {
        get
        {
            // Reading this property has side effects: it resets the host choice on a new session
            // and logs lead changes.
            var session = GameSessionManager.ActiveSession;
            if (session != _leadSession)
            {
                _leadSession = session;
                _hostLead = -1;
            }
            // The master client uses its own stored choice, while the others read the room
            // property the host set.
            var hosted = PhotonNetwork.IsMasterClient ? _hostLead : RoomLead();
            // A chosen slot whose ship is dead is dropped. Example: host chose slot 2, ship 2 is
            // dead, living slots are [0, 1], so slot 0 leads.
            var slot = hosted >= 0 && FleetShips.IsAlive(hosted) ? hosted : -1;
            if (slot < 0)
            {
                var alive = FleetShips.AliveSlots();
                slot = alive.Count > 0 ? alive[0] : -1;
            }
            // Logs only when the lead moves from one valid slot to another; _lastLead is updated
            // on every read, so each change is logged once.
            if (slot != _lastLead && _lastLead >= 0 && slot >= 0)
                Log.Info($"Ship {slot + 1} leads the void jump now.");
            _lastLead = slot;
            return slot;
        }
    }

    /// <summary>
    /// -1 outside a room, when the property is missing, or when its value is not an int.
    /// </summary>
    private static int RoomLead()
        => PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom is { } room
           && room.CustomProperties.TryGetValue(KeyLead, out var value) && value is int slot
               ? slot
               : -1;

    private static void SetLead(int slot)
    {
        // Stored before the room property is set, so the host's own lead changes even when sharing
        // it throws.
        _hostLead = slot;
        try
        {
            if (PhotonNetwork.CurrentRoom != null)
                PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { KeyLead, slot } });
        }
        catch (Exception e) { Log.Failure("Sharing the lead ship of the void jump", e); }
        Log.Info($"Ship {slot + 1} leads the void jump.");
    }

    private static int _lastLead = -1;

    /// <summary>True while any living fleet ship is in a void jump state other than inactive or
    /// exit vector set.</summary>
    public static bool JumpUnderWay()
    {
        foreach (var ship in FleetShips.All)
        {
            // Destroyed or dying ships never hold the fleet in a jump.
            if (ship == null || ship.StartedDeath) continue;
            var system = SystemOf(ship);
            // A ship with no system or no active state counts as not jumping.
            var state = system != null ? system.ActiveState : null;
            if (state != null
                && state is not VoidJumpInactive
                && state is not VoidJumpExitVectorSet)
                return true;
        }
        return false;
    }

    private static VoidJumpSystem SystemOf(PlayerControlledShip ship)
        => ship != null ? ship.GetComponentInChildren<VoidJumpSystem>() : null;

    public static bool IsTravelling(PlayerControlledShip ship)
    {
        var system = SystemOf(ship);
        if (system == null) return false;
        var state = system.ActiveState;
        // Aligning and exit vector set count as not travelling; only the states from travelling
        // through spinning down and interdiction do.
        return state is VoidJumpTravellingStable or VoidJumpTravellingUnstable
            or VoidJumpApproachingDestination or VoidJumpSpinningDown or VoidJumpInterdiction;
    }

    // ------------------------------------------------------------------ one jump, one state

    /// <summary>
    /// A follower's system only changes state when the lead ship's change is mirrored onto it, while
    /// it starts, while it reads the network stream, or while an escape vector is shared. End states
    /// are always refused on a follower.
    /// </summary>
    [GamePatch(Feature, "Gameplay.Ship.VoidJump.VoidJumpSystem", "ChangeActiveStateByIndex", PatchKind.Prefix)]
    private static bool ChangeStatePrefix(VoidJumpSystem __instance, int newActiveStateIndex)
    {
        // Non-followers always run, and they still push an entry so the finalizer has one to pop
        // for every call.
        if (!IsFollower(__instance))
        {
            Counted.Add(false);
            return true;
        }
        // A follower change outside the allowed windows, or any end state, is skipped by returning
        // false, and its false entry still goes on the stack.
        if (!(_mirroring || _starting || _reading == __instance
            || _vectorDepth > 0) || newActiveStateIndex >= FirstEndState)
        {
            Counted.Add(false);
            return false;
        }
        // Only allowed follower changes raise the depth that the interdiction, interdiction count
        // and sector-exit prefixes read.
        _followerDepth++;
        Counted.Add(true);
        return true;
    }

    [GamePatch(Feature, "Gameplay.Ship.VoidJump.VoidJumpSystem", "ChangeActiveStateByIndex",
        PatchKind.Finalizer)]
    private static void ChangeStateFinalizer()
    {
        // Guards against popping an empty stack.
        if (Counted.Count == 0) return;
        var followed = Counted[^1];
        Counted.RemoveAt(Counted.Count - 1);
        if (followed) _followerDepth--;
    }

    /// <summary>
    /// When the lead ship changes state, every other living fleet ship owned here is moved to the
    /// same state.
    /// </summary>
    [GamePatch(Feature, "Gameplay.Ship.VoidJump.VoidJumpSystem", "ChangeActiveStateByIndex",
        PatchKind.Postfix)]
    private static void ChangeStatePostfix(VoidJumpSystem __instance, int newActiveStateIndex)
    {
        // End states are not mirrored, and this runs only after the leader's own change.
        if (!IsLeader(__instance) || newActiveStateIndex >= FirstEndState) return;
        if (ChangeStateByIndex == null) return;
        // A copy: moving a follower can change the fleet while this goes over it.
        foreach (var ship in new List<PlayerControlledShip>(FleetShips.All))
        {
            // Skips the leader itself.
            if (ship == null || ship == __instance.PlayerShip) continue;
            var system = SystemOf(ship);
            // Only followers whose PhotonView is owned on this client are moved here.
            if (system == null || system.photonView == null || !system.photonView.AmOwner) continue;
            try
            {
                if (ship.StartedDeath) continue;
                // Already in that state: changing it again would run its handlers a second time.
                var current = StateIndexField != null ? (int)StateIndexField.GetValue(system) : -1;
                if (current == newActiveStateIndex) continue;
                // A follower without an active system hook gets its own void drive before it moves
                // into a travelling state.
                if (newActiveStateIndex is >= 2 and <= 8 && system.ActiveSystemHook == null)
                {
                    var drive = ship.GetModule<VoidDriveModule>();
                    if (drive != null) system.ActiveSystemHook = drive;
                }
                // Set just for this call so the follower prefix lets it through; finally clears it
                // even when the call throws.
                _mirroring = true;
                ChangeStateByIndex.Invoke(system, new object[] { newActiveStateIndex });
            }
            catch (Exception e)
            {
                Log.Failure($"Moving {FleetShips.Describe(ship)} through the void jump with the lead ship", e);
            }
            finally { _mirroring = false; }
        }
    }

    [GamePatch(Feature, "Gameplay.Ship.VoidJump.VoidJumpSystem", "OnPhotonSerializeView", PatchKind.Prefix)]
    private static void SerializePrefix(VoidJumpSystem __instance, PhotonStream stream)
    {
        // Only incoming data on a follower opens the window, and the finalizer always closes it.
        if (stream != null && stream.IsReading && IsFollower(__instance))
            _reading = __instance;
    }

    [GamePatch(Feature, "Gameplay.Ship.VoidJump.VoidJumpSystem", "OnPhotonSerializeView", PatchKind.Finalizer)]
    private static void SerializeFinalizer() => _reading = null;

    [GamePatch(Feature, "Gameplay.Ship.VoidJump.VoidJumpSystem", "Start", PatchKind.Prefix)]
    private static void StartPrefix() => _starting = true;

    [GamePatch(Feature, "Gameplay.Ship.VoidJump.VoidJumpSystem", "Start", PatchKind.Finalizer)]
    private static void StartFinalizer() => _starting = false;

    // ------------------------------------------------------------------ one set of drive handlers, not three

    [GamePatch(Feature, "CG.Ship.Modules.VoidDriveModule", "TryStartImpulseJumpInternal",
        PatchKind.Prefix)]
    private static void StartRequestPrefix(PhotonMessageInfo info)
        => _startRequestFrom = info.Sender != null ? info.Sender.ActorNumber
            : PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : 0;

    [GamePatch(Feature, "CG.Ship.Modules.VoidDriveModule", "TryStartImpulseJumpInternal",
        PatchKind.Finalizer)]
    private static void StartRequestFinalizer() => _startRequestFrom = -1;

    /// <summary>
    /// No jump in a PvP match. In a co-op fleet, a lever pulled on a ship that is not the leader while
    /// a jump is under way is passed on to the leader's void drive, and a new jump starts only when
    /// every living ship's void drive is charged.
    /// </summary>
    [GamePatch(Feature, "CG.Ship.Modules.VoidDriveModule", "TryStartJumpEngine",
        PatchKind.Prefix)]
    private static bool TryStartJumpPrefix(VoidDriveModule __instance,
        ref ImpulseJumpOutcome __result)
    {
        try
        {
            // Without fleet ships the original always runs.
            if (!FleetShips.Active) return true;
            var ship = FleetShips.OwnerOf(__instance);
            if (FleetSession.IsPvP)
            {
                // In PvP the original is skipped and the caller gets PendingHost.
                __result = ImpulseJumpOutcome.PendingHost;
                Warn("No void jumps in a PvP match: the fight ends when a ship is destroyed.");
                return false;
            }
            if (!Linked) return true;

            // True only on the master client while it handles a request recorded by
            // StartRequestPrefix, including one from its own actor.
            var askedFromAnotherShip = _startRequestFrom >= 0 && PhotonNetwork.IsMasterClient;
            var slot = FleetShips.Slot(ship);

            if (JumpUnderWay())
            {
                var lead = LeaderSlot;
                // The leader's own lever, or a fleet with no living leader, goes through as usual.
                if (slot == lead || lead < 0) return true;
                if (askedFromAnotherShip)
                {
                    // On the host, a lever on another ship is passed on to the leader's drive, and
                    // the caller gets PendingHost.
                    var leaderShip = FleetShips.BySlot(lead);
                    var leaderModule = leaderShip != null
                        ? leaderShip.GetModule<VoidDriveModule>() : null;
                    __result = ImpulseJumpOutcome.PendingHost;
                    if (leaderModule != null && leaderModule != __instance)
                        leaderModule.TryStartImpulseJump();
                }
                else __result = ImpulseJumpOutcome.AlreadyActive;
                return false;
            }

            // The whole fleet jumps together or not at all.
            var uncharged = UnchargedShips();
            if (uncharged.Count > 0)
            {
                __result = ImpulseJumpOutcome.PendingHost;
                var text = "Void drive not charged on " + string.Join(" and ", uncharged)
                    + ": every ship's void drive must be charged to jump.";
                // The host logs the refusal and sends the text to the requester, unless the
                // requester is the host itself; a local lever shows a warning instead.
                if (askedFromAnotherShip)
                {
                    Log.Info($"Void jump refused ({FleetShips.Describe(ship)}'s lever): {text}");
                    if (_startRequestFrom != FleetShips.LocalActor)
                        Net.ToActor(_startRequestFrom, Msg.Notice, text);
                }
                else Warn(text);
                return false;
            }
            // The ship whose lever the host accepts leads the jump.
            if (askedFromAnotherShip && slot >= 0)
                SetLead(slot);
        }
        catch (Exception e) { Log.Failure("Checking the void jump", e); }
        return true;
    }

    /// <summary>
    /// Builds one-based names for each living slot without a fully charged drive. Example: slots 0
    /// and 2 uncharged give "Ship 1 and Ship 3".
    /// </summary>
    private static List<string> UnchargedShips()
    {
        var result = new List<string>();
        foreach (var slot in FleetShips.AliveSlots())
        {
            var ship = FleetShips.BySlot(slot);
            var module = ship != null ? ship.GetModule<VoidDriveModule>() : null;
            // A living slot with no ship or no drive module counts as uncharged.
            if (module == null || !module.IsFullyCharged) result.Add($"Ship {slot + 1}");
        }
        return result;
    }

    private static void Warn(string text)
    {
        if (Time.unscaledTime < _nextWarning) return;
        _nextWarning = Time.unscaledTime + 3f;
        // If publishing on the event bus throws, Notice.Show shows the text instead.
        try { ViewEventBus.Instance.OnShowQuickWarning.Publish(text); }
        catch { Notice.Show(text); }
    }

    // ------------------------------------------------------------------ everyone emerges in one line

    /// <summary>The offset from the destination's enter point for this ship among the living ships,
    /// in a line across the enter direction. Zero when the ship is not linked or not alive.</summary>
    private static Vector3 ArrivalOffset(VoidJumpSystem system, Code.Gameplay.Sector.ImpulseEnterPoint enter)
    {
        if (!Linked || system == null || system.PlayerShip == null || enter == null) return Vector3.zero;
        // The enter direction is flattened to the horizontal plane; a vector shorter than 0.1
        // (square below 0.01) falls back to world forward.
        var forward = enter.LookDirectionPosition - enter.Position;
        forward.y = 0f;
        if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward;
        // The line runs sideways: perpendicular to the flattened enter direction, in the
        // horizontal plane.
        var side = Vector3.Cross(Vector3.up, forward.normalized);
        var alive = FleetShips.AliveSlots();
        // The index is taken among living slots, not raw slots, so dead ships leave no gap.
        // Example: living [0, 2], the ship in slot 2 gets index 1 of 2.
        var index = alive.IndexOf(FleetShips.Slot(system.PlayerShip));
        if (index < 0) return Vector3.zero;
        return ShipSpawn.LineOffset(index, alive.Count, side, Settings.ShipSpacing.Value);
    }

    private static Code.Gameplay.Sector.ImpulseEnterPoint EnterPoint(VoidJumpSystem system)
    {
        var dest = system != null ? system.DestinationSector : null;
        return dest != null && dest.SectorAsset != null ? dest.SectorAsset.PlayerShipEnterPoint : null;
    }

    /// <summary>
    /// On approaching the destination or an interdiction, the velocity that carries the ship in the
    /// void is aimed at the ship's own place beside the enter point instead of the enter point itself.
    /// </summary>
    [GamePatch(Feature, "CG.Ship.Modules.VoidDriveModule", "OnEnter", PatchKind.Postfix)]
    private static void DriveEnterPostfix(VoidJumpState jumpState, VoidJumpSystem ___voidJumpSystem,
        ref Vector3 ___velocityToRelocateInVoid)
    {
        try
        {
            // Only approaching the destination and interdiction are changed; other states keep the
            // game's velocity.
            if (!Linked || jumpState is not (VoidJumpApproachingDestination or VoidJumpInterdiction)) return;
            var enter = EnterPoint(___voidJumpSystem);
            if (enter == null) return;
            var target = enter.Position + ArrivalOffset(___voidJumpSystem, enter);
            // The displacement divided by 0.1, ten times the distance. Example: a target 50 units
            // ahead gives a velocity of 500 toward it.
            ___velocityToRelocateInVoid = (target - ___voidJumpSystem.PlayerShipPlatform.Position) / 0.1f;
        }
        catch (Exception e) { Log.Failure("Aiming a ship at its arrival point", e); }
    }

    /// <summary>
    /// The per-frame steering while approaching the destination or an interdiction: the ship turns
    /// toward the enter direction and stops once it is close to its own place or has passed it.
    /// </summary>
    [GamePatch(Feature, "CG.Ship.Modules.VoidDriveModule", "UpdateState", PatchKind.Prefix)]
    private static bool DriveUpdatePrefix(VoidDriveModule __instance, VoidJumpState jumpState,
        VoidJumpSystem ___voidJumpSystem, Helm ___helm, ShipEngine ___shipEngine,
        Vector3 ___velocityToRelocateInVoid)
    {
        // Other states, or unlinked play, run the original update.
        if (!Linked || jumpState is not (VoidJumpApproachingDestination or VoidJumpInterdiction)) return true;
        try
        {
            // A client that is not the controller skips the original and does nothing.
            if (!__instance.HookPv.AmController) return false;
            var enter = EnterPoint(___voidJumpSystem);
            if (enter == null) return true;
            // Engine input is zeroed whenever the helm call returns true.
            if (___helm.RotateTowardsPerFrame(enter.LookDirectionPosition - enter.Position))
                ___shipEngine.SetInput(Vector3.zero, Vector3.zero);

            var toTarget = enter.Position + ArrivalOffset(___voidJumpSystem, enter)
                           - ___voidJumpSystem.PlayerShipPlatform.Position;
            // The ship stops within 5 units of its place, or once the place lies behind the stored
            // velocity (negative dot), which means it has passed it. Otherwise it keeps the stored
            // velocity and its angular velocity.
            if (toTarget.magnitude < 5f || Vector3.Dot(toTarget.normalized, ___velocityToRelocateInVoid.normalized) < 0f)
                ___voidJumpSystem.PlayerShipPlatform.Velocity = Vector3.zero;
            else
                ___voidJumpSystem.PlayerShipPlatform.SetVelocity(
                    ___velocityToRelocateInVoid, ___voidJumpSystem.PlayerShipPlatform.AngularVelocity);
            // Skips the original steering; on an exception the original runs instead.
            return false;
        }
        catch (Exception e) { Log.Failure("Steering a ship to its arrival point", e); return true; }
    }


    /// <summary>
    /// Outside a jump, an exit signal sent by the owner of a ship's system is sent to every other
    /// living fleet ship owned here too, and follower state changes are let through while it runs.
    /// Any other signal, or any signal during a jump, is refused on a follower.
    /// </summary>
    [GamePatch(Feature, "Gameplay.Ship.VoidJump.VoidJumpSystem", "SendSignal", PatchKind.Prefix)]
    private static bool SignalPrefix(VoidJumpSystem __instance, VoidJumpSignal signal, out bool __state)
    {
        // __state tells the finalizer whether this call raised _vectorDepth.
        __state = false;
        if (!Linked) return true;
        // Any non-exit signal, or any signal during a jump, runs only on non-followers.
        if (!(signal == VoidJumpSignal.YouCanNowExit || signal == VoidJumpSignal.YouCanNowExitEncounter)
            || JumpUnderWay())
            return !IsFollower(__instance);
        __state = true;
        // Raised before relaying, so the state changes that followers make for the relayed signal
        // pass the follower prefix.
        _vectorDepth++;
        // Relayed calls and systems not owned here go straight to the original.
        if (_sharingVector || __instance.photonView == null || !__instance.photonView.AmOwner)
            return true;
        _sharingVector = true;
        try
        {
            // Iterates over a copy of the fleet list.
            foreach (var ship in new List<PlayerControlledShip>(FleetShips.All))
            {
                var system = SystemOf(ship);
                if (system == null || system == __instance) continue;
                if (ship.StartedDeath || system.photonView == null || !system.photonView.AmOwner)
                    continue;
                // Each relayed call re-enters this prefix, adds to the depth, and returns true at
                // the _sharingVector check.
                system.SendSignal(signal);
            }
        }
        catch (Exception e) { Log.Failure("Sharing the escape vector with every ship", e); }
        finally { _sharingVector = false; }
        return true;
    }

    [GamePatch(Feature, "Gameplay.Ship.VoidJump.VoidJumpSystem", "SendSignal", PatchKind.Finalizer)]
    private static void SignalFinalizer(bool __state)
    {
        if (__state) _vectorDepth--;
    }

    /// <summary>A state change on a follower rolls no interdiction of its own.</summary>
    [GamePatch(Feature, "Gameplay.Quests.Quest", "NextJumpInterdictionCheck", PatchKind.Prefix)]
    private static bool InterdictionRollPrefix(ref (bool attack, bool ignore) __result)
    {
        // While a follower step runs, the roll reports no attack and no ignore, and the original
        // is skipped.
        if (!InFollowerStep) return true;
        __result = (false, false);
        return false;
    }

    /// <summary>A state change on a follower does not count another interdiction.</summary>
    [GamePatch(Feature, "Gameplay.Quests.Quest", "MarkInterdictionEntered", PatchKind.Prefix)]
    private static bool InterdictionCountPrefix() => !InFollowerStep;

    /// <summary>A state change on a follower does not leave the current sector.</summary>
    [GamePatch(Feature, "GameSessionSectorManager", "ExitCurrentSector", PatchKind.Prefix)]
    private static bool ExitSectorPrefix() => !InFollowerStep;

    /// <summary>Only the leader's system enters the void.</summary>
    [GamePatch(Feature, "Gameplay.Ship.VoidJump.VoidJumpSystem", "EnterVoid", PatchKind.Prefix)]
    private static bool EnterVoidPrefix(VoidJumpSystem __instance) => !IsFollower(__instance);

    /// <summary>
    /// A follower that becomes inactive with no active sector and no destination only hands its
    /// active system hook the inactive state, drops the hook and forgets the sector it came from.
    /// </summary>
    [GamePatch(Feature, "Gameplay.Ship.VoidJump.VoidJumpInactive", "OnEnter", PatchKind.Prefix)]
    private static bool InactiveEnterPrefix(VoidJumpSystem ___voidJumpSystem)
    {
        // A follower with an active sector or a destination runs the original OnEnter.
        if (!IsFollower(___voidJumpSystem) || GameSessionManager.ActiveSector != null
            || ___voidJumpSystem.DestinationSector != null)
            return true;

        if (___voidJumpSystem.ActiveSystemHook != null)
        {
            // The hook receives the inactive state before it is dropped.
            ___voidJumpSystem.ActiveSystemHook.OnEnter(___voidJumpSystem.GetState<VoidJumpInactive>());
            ___voidJumpSystem.ActiveSystemHook = null;
        }
        ___voidJumpSystem.FromSector = null;
        return false;
    }

    /// <summary>
    /// A follower enters a sector only when a sector is active or it has a destination.
    /// </summary>
    [GamePatch(Feature, "Gameplay.Ship.VoidJump.VoidJumpSystem", "EnterSector", PatchKind.Prefix)]
    private static bool EnterSectorPrefix(VoidJumpSystem __instance)
        => !IsFollower(__instance)
        || GameSessionManager.ActiveSector != null
        || __instance.DestinationSector != null;
}
