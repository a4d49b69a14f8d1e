using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using CG.Client.Audio;
using CG.Game;
using CG.Game.Player;
using CG.Space;
using Photon.Pun;
using UnityEngine;

namespace VoidCrewFleet;

/// <summary>
/// A lost ship takes its crew with it.
///
/// While more than one player ship is flying, the game's single-ship handling
/// of a ship's death is filtered. The death sequence, HUD, markers, occlusion
/// and voice line only react for a client whose game is over with that ship.
/// The host hands the lost ship's crew on through <see cref="CrewRules.LoseShip"/>.
/// </summary>
internal static class ShipDeath
{
    public const string Feature = "Two player ships";

    /// <summary>
    /// The dying ship's own slot is removed, so the result is the other ships still alive; it is
    /// empty when the dying ship was the last one.
    /// </summary>
    static List<int> SurvivingSlots(PlayerControlledShip dying)
    {
        var alive = FleetShips.AliveSlots();
        alive.Remove(FleetShips.Slot(dying));
        return alive;
    }

    /// <summary>
    /// Runs on the host only, from DeathBeganPrefix. A ship with no slot, or the last ship alive,
    /// leaves the crews untouched.
    /// </summary>
    static void HandleCrew(PlayerControlledShip dying)
    {
        int slot = FleetShips.Slot(dying);
        var surviving = SurvivingSlots(dying);
        if (slot < 0 || surviving.Count == 0) return;

        // In PvP the roster settles the crews itself; otherwise the lost
        // ship's crew is published anew.
        if (!PvpRoster.OnShipLost(slot))
        {
            // CrewRules.LoseShip works on the current crews and the lost slot, and the result is
            // published to every client.
            FleetShips.PublishCrew(CrewRules.LoseShip(FleetShips.Crews(), slot));
        }

        // Outside PvP everyone is told which ship was lost and how many remain.
        if (!FleetSession.IsPvP)
        {
            // With three ships and one lost, left is 2 and the notice ends "carries on with 2
            // ships."
            int left = surviving.Count;
            Notice.ShowAll(FleetSlots.Name(slot, false) + " is lost! Its crew can't be" +
                " re-cloned this mission: they play on while they live, then" +
                " watch. The fleet carries on with " + left +
                (left == 1 ? " ship." : " ships."));
        }

        // In PvP this only goes on when the lost ship's team has no other ship.
        if (FleetSession.IsPvP && !TeamFightsOn(FleetShips.TeamOfSlot(slot), dying)) return;

        // Reached outside PvP, or in PvP only when the lost ship's team has no other ship.
        FleetReturn.ShipWasLost();
    }

    /// <summary>
    /// Whether team <paramref name="team"/> still has a ship other than
    /// <paramref name="dying"/> when that one is dying.
    /// </summary>
    public static bool TeamFightsOn(int team, PlayerControlledShip dying)
    {
        // A team with no other ship left, including a team whose only ships are all dying, yields
        // false.
        foreach (int slot in SurvivingSlots(dying))
            if (FleetShips.TeamOfSlot(slot) == team) return true;
        return false;
    }

    // ---------------------------------------------------------------
    //  Deciding who dies with it
    // ---------------------------------------------------------------

    /// <summary>
    /// Whether <paramref name="character"/> dies when <paramref name="ship"/> sinks.
    ///
    /// A character aboard a ship dies only with that ship. One aboard none dies
    /// with the ship its crew entry names, unless it is still waiting.
    /// </summary>
    public static bool DiesWith(Player character, PlayerControlledShip ship)
    {
        // Null input counts as not dying, so filtered reactions for an unknown character are
        // skipped.
        if (character == null || ship == null) return false;

        // Being aboard a ship decides first, even over a crew entry that names another ship.
        PlayerControlledShip boardedShip = FleetShips.AboardShip(character);
        if (boardedShip != null) return boardedShip == ship;

        // A character with no network owner is looked up as actor -1, which is expected to find no
        // entry.
        return FleetShips.TryGetEntry(
                   character.photonView != null && character.photonView.Owner != null
                       ? character.photonView.Owner.ActorNumber
                       : -1, out CrewEntry entry)
               && entry.State != CrewState.Waiting
               && entry.Slot >= 0
               && FleetShips.BySlot(entry.Slot) == ship;
    }

    static bool LocalDies
    {
        // If the check throws, the local player is counted as dying, so the stock reactions play
        // rather than being lost.
        get { try { return DiesWith(LocalPlayer.Instance, Dying); } catch { return true; } }
    }

    static bool AnotherShipSurvives
    {
        get
        {
            // A ship that has begun its own death does not count as surviving, so two ships dying
            // together leave none.
            foreach (var ship in FleetShips.All)
                if (ship != null && ship != Dying && !ship.StartedDeath) return true;
            return false;
        }
    }

    /// <summary>
    /// Whether the local player's side plays on: another ship survives, which
    /// in PvP means another ship of the local player's team.
    /// </summary>
    static bool SideFightsOn
    {
        get
        {
            // Outside PvP any other surviving ship keeps the local side fighting.
            if (!FleetSession.IsPvP) return AnotherShipSurvives;

            // A local player with no team is treated as having no side left, so the local game
            // ends with the ship.
            int side = FleetShips.TeamOfActor(FleetShips.LocalActor);
            return side >= 0 && TeamFightsOn(side, Dying);
        }
    }

    /// <summary>
    /// Whether this client's game ends with the dying ship: the local player
    /// dies with it and either belongs to its crew or has no ship of its side left.
    /// </summary>
    static bool LocalGameOver
    {
        get
        {
            // A player who does not die with the ship never gets the game-over reactions.
            if (!LocalDies) return false;
            // Its own character rides its own ship down.
            if (OwnCrewOfDying) return true;
            // In PvP SideFightsOn is judged by team.
            return !SideFightsOn;
        }
    }

    /// <summary>This client's own character belongs to the ship that is dying.</summary>
    static bool OwnCrewOfDying
    {
        get
        {
            // Compares crew slots only; where the local player happens to be aboard does not
            // matter here.
            return Dying != null &&
                   FleetShips.TryGetEntry(FleetShips.LocalActor, out CrewEntry self) &&
                   self.Slot >= 0 && self.Slot == FleetShips.Slot(Dying);
        }
    }

    // ---------------------------------------------------------------
    //  The demise
    // ---------------------------------------------------------------

    /// <summary>
    /// Whether a ship is dying while the fleet has more than one ship, so that
    /// the game's single-ship reactions are filtered.
    /// </summary>
    static bool Filtering
    {
        // With a single ship nothing is filtered and the game keeps its own handling.
        get { return Dying != null && FleetShips.All.Count > 1; }
    }

    [GamePatch(Feature, "CG.Space.PlayerControlledShip", "NetPublishShipDeathBegan", PatchKind.Prefix)]
    static void DeathBeganPrefix(PlayerControlledShip __instance)
    {
        // Set before the count check so the filtering patches see the dying ship even when the
        // prefix returns early.
        Dying = __instance;
        if (FleetShips.All.Count < 2) return;

        Log.Info(FleetShips.Describe(__instance) + " is destroyed.");
        try { ShipLost?.Invoke(__instance); }
        catch (Exception ex) { Log.Failure("Reacting to a destroyed ship", ex); }

        // Only the host moves crews, so clients do not publish rival crew lists.
        if (!PhotonNetwork.IsMasterClient) return;
        try { HandleCrew(__instance); }
        catch (Exception ex) { Log.Failure("Moving a destroyed ship's crew", ex); }
    }

    /// <summary>
    /// A finalizer rather than a postfix, so Dying is cleared even when the method throws.
    /// </summary>
    [GamePatch(Feature, "CG.Space.PlayerControlledShip", "NetPublishShipDeathBegan", PatchKind.Finalizer)]
    static void DeathBeganFinalizer() { Dying = null; }

    [GamePatch(Feature, "PlayerShipDeathSequence", "OnPlayerShipDeathInitiated", PatchKind.Prefix)]
    static bool DeathSequencePrefix(PlayerShipDeathSequence __instance)
    {
        // Only the dying ship's own sequence gets past this check.
        if (!Filtering) return true;

        // Only the dying ship's own sequence goes on.
        PlayerControlledShip owner = FleetShips.OwnerOf(__instance);
        // A sequence whose owner is unknown is let through and only warned about, once.
        if (owner != null && owner != Dying) return false;
        if (owner == null)
            Log.WarnOnce("death sequence owner",
                "A ship death sequence could not tell which ship it belongs to.");

        // Where the local game is over, the stock sequence plays.
        if (LocalGameOver) return true;

        // Dying is passed by value, because it is cleared once the death call returns, long before
        // the coroutine resumes.
        if (LocalDies && FleetRuntime.Instance != null)
        {
            // The local player dies a beat behind the ship.
            float delay = __instance.startExplodeDelay + __instance.startStageTwoDelay +
                          __instance.startStageThreeDelay + __instance.disableRenderersDelay;
            // The delay is the sum of the sequence's stages up to the renderers being turned off.
            FleetRuntime.Instance.StartCoroutine(DieWithShipLater(Dying, delay));
        }

        if (PhotonNetwork.IsMasterClient && FleetRuntime.Instance != null)
        {
            // The host destroys the hull once the sequence has played out.
            float delay = __instance.startExplodeDelay + __instance.startStageTwoDelay +
                          __instance.startStageThreeDelay + __instance.disableRenderersDelay +
                          __instance.actualDeathDelay;
            // The host waits one further actualDeathDelay beyond the player's delay, so the player
            // dies before the hull is gone.
            FleetRuntime.Instance.StartCoroutine(DestroyLater(Dying, delay));
        }

        // The stock sequence is skipped, so these coroutines stand in for it on this client.
        return false;
    }

    static IEnumerator DieWithShipLater(PlayerControlledShip ship, float delay)
    {
        yield return new WaitForSeconds(delay);
        try
        {
            LocalPlayer me = LocalPlayer.Instance;
            // The player may have died, or the ship been destroyed, during the wait.
            if (me == null || me.IsDead || ship == null) yield break;
            // A player who left the ship during the wait survives.
            if (FleetShips.AboardShip(me) != ship) yield break;

            Log.Info("The local player dies with " + FleetShips.Describe(ship) + ".");
            me.Die(DeathCause.ShipDeath);
        }
        catch (Exception ex) { Log.Failure("Dying with a lost ship", ex); }
    }

    static IEnumerator DestroyLater(PlayerControlledShip ship, float delay)
    {
        yield return new WaitForSeconds(delay);
        // The ship may already be destroyed when the wait ends.
        try { if (ship != null) ship.SequenceDestroyShip(); }
        catch (Exception ex) { Log.Failure("Destroying a lost ship", ex); }
    }

    /// <summary>Only the dying ship's clone tubes react to its destruction.</summary>
    [GamePatch(Feature, "CloneTube", "PlayerShipDestroyed", PatchKind.Prefix)]
    static bool CloneTubePrefix(CloneTube __instance)
    {
        // A tube with no known owner does not react while filtering.
        return !Filtering || FleetShips.OwnerOf(__instance) == Dying;
    }

    /// <summary>Only a character that dies with the ship reacts to its destruction.</summary>
    [GamePatch(Feature, "CustomCharacterLocomotion", "PlayerShipDestroyed", PatchKind.Prefix)]
    static bool CharacterPrefix(CustomCharacterLocomotion __instance)
    {
        if (!Filtering) return true;
        Player player = __instance.GetComponent<Player>();
        // An object without a Player component keeps the stock reaction.
        return player == null || DiesWith(player, Dying);
    }

    /// <summary>The local occlusion only reacts when the local game is over.</summary>
    [GamePatch(Feature, "CG.Graphics.LocalPlayerOcclusionController",
               "OnPlayerShipDeathInitiated", PatchKind.Prefix)]
    static bool OcclusionPrefix()
    {
        return !Filtering || LocalGameOver;
    }

    /// <summary>The object markers only react when the local game is over.</summary>
    [GamePatch(Feature, "UI.ObjectMarker.ObjectMarkerViewer", "OnShipDestroyed", PatchKind.Prefix)]
    static bool MarkersPrefix() { return !Filtering || LocalGameOver; }

    /// <summary>
    /// The pilot's closing line. A client whose player does not die with the
    /// ship does not play it. One that dies with it but whose side fights on
    /// ends the current voice line instead.
    /// </summary>
    [GamePatch(Feature, "CG.Client.Audio.VoiceController", "PlayerShipDeathInitiated", PatchKind.Prefix)]
    static bool VoicePrefix(VoiceController __instance)
    {
        if (!Filtering) return true;

        // A player who does not die with the ship hears nothing.
        if (!LocalDies) return false;

        // If ForceEndMessage could not be found, the stock closing line plays.
        if (!SideFightsOn || ForceEndMessage == null) return true;

        try { ForceEndMessage.Invoke(__instance, null); }
        catch (Exception ex) { Log.Failure("Stopping the ship's voice line", ex); }
        return false;
    }

    /// <summary>
    /// Looked up once; it may be null, which VoicePrefix allows for.
    /// </summary>
    static readonly MethodInfo ForceEndMessage =
        GameMember.Method(typeof(VoiceController), "ForceEndMessage");

    /// <summary>The ship info HUD only lets go of the ship when the local game is over.</summary>
    [GamePatch(Feature, "UI.MainHUD.ShipInfoHUD", "UnsubscribeFromPlayerShip", PatchKind.Prefix)]
    static bool ShipHudPrefix() { return !Filtering || LocalGameOver; }

    /// <summary>
    /// The player status condition only reacts to a ship's death outside PvP
    /// when no other ship survives.
    /// </summary>
    [GamePatch(Feature, "CG.Game.Scenarios.Conditions.PlayerStatus", "PlayerShipDeath", PatchKind.Prefix)]
    static bool StatusConditionPrefix()
    {
        // In PvP a lost ship never triggers these conditions while several ships fly.
        return !Filtering || !FleetSession.IsPvP && !AnotherShipSurvives;
    }

    /// <summary>
    /// The ship destroyed condition only reacts to a ship's death outside PvP
    /// when no other ship survives.
    /// </summary>
    [GamePatch(Feature, "CG.Game.Scenarios.Conditions.PlayerShipDestroyed", "PlayerShipDeath", PatchKind.Prefix)]
    static bool DestroyedConditionPrefix()
    {
        return !Filtering || !FleetSession.IsPvP && !AnotherShipSurvives;
    }

    /// <summary>
    /// <see cref="SpaceObjectDestruction"/> reacts to any destroyed orbit object.
    /// With several ships, a destroyed player ship only counts outside PvP and
    /// once no other ship survives.
    /// </summary>
    [GamePatch(Feature, "CG.Game.Scenarios.Conditions.SpaceObjectDestruction", "OnSpaceObjectDestroyed", PatchKind.Prefix)]
    static bool ObjectDestroyedConditionPrefix(object orbitObject)
    {
        PlayerControlledShip deadShip = orbitObject as PlayerControlledShip;
        // Uses the session's ship count, not Filtering, because this condition can run outside the
        // death call.
        if (deadShip == null || FleetSession.ShipCount < 2) return true;

        // In PvP a lost ship never completes the condition.
        if (FleetSession.IsPvP) return false;

        // A ship that has started dying does not keep the condition from completing.
        foreach (var ship in FleetShips.All)
            if (ship != null && ship != deadShip && !ship.StartedDeath) return false;
        return true;
    }

    // ---------------------------------------------------------------
    //  State
    // ---------------------------------------------------------------

    public static PlayerControlledShip Dying { get; private set; }

    /// <summary>
    /// Raised when a player's ship is lost while the fleet has more than one,
    /// before the host moves its crew.
    /// </summary>
    public static event Action<PlayerControlledShip> ShipLost;
}
