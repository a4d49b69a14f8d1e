using System.Collections.Generic;
using CG.Space;
using UnityEngine;

namespace VoidCrewFleet;

/// <summary>
/// Which ship's events are being processed right now.
///
/// A stack rather than a flag, because handling one ship's event can reach
/// another's, and the frames have to unwind in order.
/// </summary>
internal static class ShipEvents
{
    /// <summary>The ship an event being handled belongs to, or null.</summary>
    public static PlayerControlledShip Current => _stack.Count > 0 ? _stack[_stack.Count - 1] : null;

    public static void Begin(PlayerControlledShip ship) { _stack.Add(ship); }

    public static void BeginFor(Component component)
    {
        // Null is pushed when the fleet is inactive or there is no component, so each Begin still
        // pairs with one End.
        _stack.Add(FleetShips.Active && component != null ? FleetShips.OwnerOf(component) : null);
    }

    public static void End()
    {
        // An End with nothing on the stack does nothing, rather than throwing.
        if (_stack.Count > 0) _stack.RemoveAt(_stack.Count - 1);
    }

    /// <summary>Whether the current event concerns a ship other than the one that owns <paramref name="listener"/>.</summary>
    public static bool ForeignTo(Component listener)
    {
        PlayerControlledShip current = Current;
        // No current ship, no listener or an inactive fleet means nothing is treated as foreign.
        if (current == null || listener == null || !FleetShips.Active) return false;

        PlayerControlledShip owner = FleetShips.OwnerOf(listener);
        // A listener with no known owner is never treated as foreign, so it still receives every
        // event.
        return owner != null && owner != current;
    }

    /// <summary>See <see cref="ForeignToLocal(PlayerControlledShip)"/>.</summary>
    public static bool ForeignToLocal() { return ForeignToLocal(Current); }

    /// <summary>
    /// Whether <paramref name="ship"/> is not the one the local player is viewing.
    /// </summary>
    public static bool ForeignToLocal(PlayerControlledShip ship)
    {
        if (ship == null || !FleetShips.Active) return false;

        PlayerControlledShip viewed = FleetShips.ViewShip;
        // When no ship is being viewed, nothing is treated as foreign.
        return viewed != null && viewed != ship;
    }

    static readonly List<PlayerControlledShip> _stack = new();
}
