using System;
using CG.Client.Ship.Hull;
using CG.Ship.Tracking;
using CG.Space;
using Gameplay.Power;
using UnityEngine;

namespace VoidCrewFleet;

/// <summary>
/// Keeps ships apart where the game assumes there is only one.
///
/// <para>
/// <b>Power, trackers and the danger state</b> are handled with the owning
/// ship pushed onto <see cref="ShipEvents"/> around each such event.
/// </para>
/// <para>
/// <b>The lights</b> decide for themselves: a light event that belongs to
/// another ship is skipped.
/// </para>
/// </summary>
internal static class ShipIsolation
{
    public const string Feature = "Ships kept apart";

    [GamePatch(Feature, "Gameplay.Power.ProtectedPowerSystem", "BreakNextBreaker", PatchKind.Prefix)]
    [GamePatch(Feature, "Gameplay.Power.ProtectedPowerSystem", "OnPhotonSerializeView", PatchKind.Prefix)]
    static void PowerSystemPrefix(ProtectedPowerSystem __instance) { ShipEvents.BeginFor(__instance); }

    [GamePatch(Feature, "CG.Ship.Tracking.TrackingComponent", "HandleReceivingTrackersList", PatchKind.Prefix)]
    static void TrackingPrefix(TrackingComponent __instance) { ShipEvents.BeginFor(__instance); }

    [GamePatch(Feature, "Gameplay.Power.ProtectedPowerSystem", "BreakNextBreaker",
               PatchKind.Finalizer)]
    [GamePatch(Feature, "Gameplay.Power.ProtectedPowerSystem", "OnPhotonSerializeView",
               PatchKind.Finalizer)]
    [GamePatch(Feature, "CG.Ship.Tracking.TrackingComponent", "HandleReceivingTrackersList",
               PatchKind.Finalizer)]
    static void EventFinalizer() { ShipEvents.End(); }

    // ---------------------------------------------------------------
    //  The radiation dose and the homunculus
    // ---------------------------------------------------------------

    /// <summary>
    /// While a ship updates its danger state, the ship redirect and the event
    /// stack both name that ship, so the state is taken from it.
    /// </summary>
    [GamePatch(Feature, "CG.Space.PlayerControlledShip", "UpdateDangerState", PatchKind.Prefix)]
    static void DangerStatePrefix(PlayerControlledShip __instance)
    {
        // With the fleet inactive, null is pushed, so the stack still balances with the finalizer.
        bool multi = FleetShips.Active;
        ShipRedirect.BeginOverride(multi ? __instance : null);
        ShipEvents.Begin(multi ? __instance : null);
    }

    /// <summary>
    /// Frames are popped in the reverse of the order they were pushed in the prefix.
    /// </summary>
    [GamePatch(Feature, "CG.Space.PlayerControlledShip", "UpdateDangerState",
               PatchKind.Finalizer)]
    static void DangerStateFinalizer()
    {
        ShipEvents.End();
        ShipRedirect.EndOverride();
    }

    // The slot of the ship whose socket is dispensing a homunculus, or -1.
    [GamePatch(Feature, "CG.Ship.Hull.HomunculusAndBiomassSocket", "DispenseHomunculusNow", PatchKind.Prefix)]
    static void DispensePrefix(Component __instance)
    {
        // An owner that is not found gives a slot below 0, which the postfix ignores.
        _dispensingSlot = FleetShips.Active ? FleetShips.Slot(FleetShips.OwnerOf(__instance)) : -1;
    }

    [GamePatch(Feature, "CG.Ship.Hull.HomunculusAndBiomassSocket", "DispenseHomunculusNow",
               PatchKind.Finalizer)]
    static void DispenseFinalizer() { _dispensingSlot = -1; }

    /// <summary>
    /// While a ship other than the first dispenses, the homunculus is that
    /// ship's own from the fleet plan.
    /// </summary>
    [GamePatch(Feature, "GameSession", "get_Homunculus", PatchKind.Postfix)]
    static void HomunculusPostfix(GameSession __instance, ref ResourceAssets.CarryableRef __result)
    {
        // Slot 0, the first ship, and -1, no dispense running, both keep the game's own
        // homunculus.
        if (_dispensingSlot < 1) return;

        FleetPlan plan = FleetSession.Current;
        ShipPlan ship = plan?.Ship(_dispensingSlot);
        if (ship == null) return;

        if (!ship.Homunculus.IsNull)
        {
            __result = new ResourceAssets.CarryableRef(ship.Homunculus);
            return;
        }

        // With nothing set for the ship, the session's override is used unless
        // it is the one the loaded ship carries; otherwise the default.
        if (!__instance.HomunculusOverride.IsNull && !IsShipAHomunculus(__instance))
        {
            __result = new ResourceAssets.CarryableRef(__instance.HomunculusOverride);
            return;
        }

        __result = DataTable<DefaultAssetTable>.Instance.DefaultHomunculus;
    }

    /// <summary>
    /// Whether the session's override is the one carried by the ship data
    /// being loaded.
    /// </summary>
    static bool IsShipAHomunculus(GameSession session)
    {
        try
        {
            // Any failure while reading the loadout counts as not matching, so the override is
            // used.
            ShipLoadout loadout = session.ToLoadShipData;
            return loadout != null &&
                   loadout.HomunculusOverride is { IsNull: false } &&
                   loadout.HomunculusOverride.AssetGuid == session.HomunculusOverride;
        }
        catch { return false; }
    }

    static int _dispensingSlot = -1;

    // A light skips an event that belongs to another ship.
    [GamePatch(Feature, "CG.Client.Ship.Hull.LightSourceController", "OnPowerBreakerFlipped", PatchKind.Prefix)]
    [GamePatch(Feature, "CG.Client.Ship.Hull.LightSourceController", "OnPlayerShipStartedBeingTracked", PatchKind.Prefix)]
    [GamePatch(Feature, "CG.Client.Ship.Hull.LightSourceController", "OnPlayerShipDangerState", PatchKind.Prefix)]
    static bool LightsPrefix(LightSourceController __instance)
    {
        // If the check fails the light reacts as usual, rather than missing its own ship's event.
        try { return !ShipEvents.ForeignTo(__instance); }
        catch (Exception ex)
        {
            Log.Failure("Checking which ship a light event belongs to", ex);
            return true;
        }
    }
}
