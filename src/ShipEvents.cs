/*
 * Keeps a stack of ships for game events that may nest, so a listener on a static event can tell
 * whether the event is about its own ship. Patches push a ship with Begin or BeginFor before the
 * game's method runs and pop it with End afterwards. Current is the top entry, and ForeignTo and
 * ForeignToLocal compare it against a listener's ship or the ship being viewed.
 */
using System;
using System.Collections.Generic;

using BepInEx;
using CG.Space;

namespace VoidCrewFleet
{
    /// <summary>
    /// Which ship an event the game raises is about, while one is running.
    ///
    /// Several of the game's events are static, so with several ships an event from one reaches the
    /// listeners of all of them. The fleet patches around such an event begin and end it here, and
    /// listeners read Current to tell whether the event belongs to their ship.
    /// </summary>
    static class ShipEvents
    {
        /// <summary>
        /// A stack rather than a single field, so an event raised inside another hands back the
        /// outer ship when it ends. Null entries are pushed too, keeping Begin and End paired.
        /// </summary>
        private static readonly List<PlayerControlledShip> Stack = new List<PlayerControlledShip>();

        /// <summary>The ship of the event currently running, or null between events and outside a mission.</summary>
        public static PlayerControlledShip Current
        {
            get { return Stack.Count > 0 ? Stack[Stack.Count - 1] : null; }
        }

        public static void Begin(PlayerControlledShip ship)
        {
            Stack.Add(ship);
        }

        /// <summary>Runs this event as being for whichever ship the component is part of.</summary>
        public static void BeginFor(UnityEngine.Component component)
        {
            PlayerControlledShip ship = null;
            try
            {
                if (FleetShips.Active && component != null)
                    ship = FleetShips.OwnerOf(component);
            }
            catch (Exception e)
            {
                Log.Failure("Reading which ship an event comes from", e);
            }

            // Pushed even when null or after a failure, so the matching End pops this entry and
            // not an outer one.
            Stack.Add(ship);
        }

        public static void End()
        {
            if (Stack.Count == 0)
            {
                Log.WarnOnce("ship event underflow", "A patch ended a ship's event it never began; ignored (a Fleet patch is out of step).");
                return;
            }

            Stack.RemoveAt(Stack.Count - 1);
        }

        /// <summary>
        /// True while this listener belongs to a ship that isn't the one the event is about. A listener
        /// on no ship at all is left to the game.
        /// </summary>
        public static bool ForeignTo(UnityEngine.Component listener)
        {
            PlayerControlledShip current = Current;
            // With no current ship, a null listener or no active fleet, every listener is handled
            // as the game would handle it.
            if (current == null || listener == null || !FleetShips.Active)
                return false;

            PlayerControlledShip owner = FleetShips.OwnerOf(listener);
            // For an event about ship A, a listener on ship B gives true, and one on A or on no
            // ship gives false.
            return owner != null && owner != current;
        }

        /// <summary>Does the current event concern a ship other than the one the local player is viewing?</summary>
        public static bool ForeignToLocal()
        {
            return ForeignToLocal(Current);
        }

        /// <summary>
        /// Is this ship not the one the local player is viewing? A PvP spectator on no team counts
        /// every ship as foreign.
        /// </summary>
        public static bool ForeignToLocal(PlayerControlledShip ship)
        {
            if (ship == null || !FleetShips.Active)
                return false;

            // A PvP spectator without a team: every ship is someone else's.
            if (FleetSession.IsPvP && Spectator.Active && FleetShips.TeamOfActor(FleetShips.LocalActor) < 0)
                return true;

            PlayerControlledShip view = FleetShips.ViewShip;
            // With no ship being viewed, nothing counts as foreign.
            return view != null && view != ship;
        }
    }
}
