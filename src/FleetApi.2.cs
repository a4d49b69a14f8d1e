using System;
using CG.Ship.Hull;
using UnityEngine;

namespace VoidCrewFleet
{
    /// <summary>
    /// What another plugin may read about the fleet: how many ships there are, each one's hull and
    /// name, the crews' ships and teams, and the ship rules in force - with events for when the
    /// teams, the ships or the rules change.
    /// </summary>
    public static class FleetApi
    {
        /// <summary>
        /// The version of this API that other plugins can check against.
        /// </summary>
        public const int ApiVersion = 1;

        /// <summary>Raised when the teams or the crews' ships change.</summary>
        public static event Action TeamsChanged;

        /// <summary>Raised when the ship rules, or whether they are in force, change.</summary>
        public static event Action ShipRulesChanged;

        // The last state seen by Tick, to raise the events on a change only.
        private static string _signature;
        private static string _rulesSignature;

        /// <summary>The last ship count and hulls seen by Tick.</summary>
        private static string _shipsSignature;

        /// <summary>Ships in the session - the hub's planned fleet there, the session's otherwise; 1 on failure.</summary>
        public static int ShipCount
        {
            get
            {
                // In the hub the planned fleet is counted, since no session has been built yet.
                try { return GameSessionManager.InHub ? HubFleet.PlannedShips : FleetSession.ShipCount; }
                catch { return 1; }
            }
        }

        /// <summary>The hull type of a ship (1-based), or an empty id.</summary>
        public static GUIDUnion HullOfShip(int ship)
        {
            try
            {
                // Ship numbers are 1-based; the stores behind them index from 0.
                if (ship < 1 || ship > ShipCount) return GUIDUnion.Empty();
                if (GameSessionManager.InHub) return HubFleet.ForcedType(ship - 1);

                var plan = FleetSession.Current;
                var entry = plan?.Ship(ship - 1);
                return entry?.Type ?? GUIDUnion.Empty();
            }
            catch { return GUIDUnion.Empty(); }
        }

        /// <summary>The name a ship (1-based) is shown with.</summary>
        public static string ShipName(int ship)
        {
            try { return FleetSlots.Name(ship - 1, IsTeamMatch); }
            catch { return "SHIP " + ship; }
        }

        /// <summary>
        /// The ship a player is crewing, 1-based, or 0 when not known.
        /// </summary>
        public static int ShipOfPlayer(int actorNumber)
        {
            try
            {
                int index = FleetShips.CrewSlot(actorNumber);
                // A negative slot means the player has no crew slot, reported as 0.
                return index >= 0 ? index + 1 : 0;
            }
            catch { return 0; }
        }

        /// <summary>Whether a battle's RULES are switched on.</summary>
        public static bool ShipRulesActive
        {
            get { try { return IsTeamMatch && ShipRules.Current.Restricts; } catch { return false; } }
        }

        /// <summary>Whether a resource TIER is open in a battle - always, with its rules off.</summary>
        public static bool IsTierAllowed(int tier)
        {
            try { return !ShipRulesActive || ShipRules.Current.TierAllowed(tier); }
            catch { return true; }
        }

        /// <summary>
        /// The highest level a Fabricator may reach: one below the rules' highest tier while they are
        /// in force, 2 otherwise.
        /// </summary>
        public static int FabricatorMaxLevel
        {
            get
            {
                // With a highest tier of 3 under the rules, the fabricator may reach level 2.
                try { return ShipRulesActive ? ShipRules.Current.HighestTier - 1 : 2; }
                catch { return 2; }
            }
        }

        /// <summary>Whether an item CATEGORY is buildable in a battle - always, with its rules off.</summary>
        public static bool IsCategoryAllowed(string category)
        {
            try { return !ShipRulesActive || ShipRules.Current.CategoryAllowed(category); }
            catch { return true; }
        }

        /// <summary>Whether one ITEM is allowed, by its code - always, with the rules off.</summary>
        public static bool IsItemAllowed(string code)
        {
            try { return !ShipRulesActive || ShipRules.Current.ItemAllowed(code); }
            catch { return true; }
        }

        /// <summary>The alloys ONE start may spend - the whole number when the rules are off.</summary>
        public static int MaxStartAlloys
        {
            // int.MaxValue stands for no limit, so callers can compare without a special case.
            get { try { return ShipRulesActive ? ShipRules.Current.MaxAlloys : int.MaxValue; } catch { return int.MaxValue; } }
        }

        /// <summary>Whether a start pays the catalogue's prices - always.</summary>
        public static bool ReadsShip2Alloys
        {
            get { return true; }
        }
        /// <summary>
        /// A team match is either a PvP session or a hub whose host has planned a fleet battle.
        /// </summary>
        public static bool IsTeamMatch
        {
            get { try { return FleetSession.IsPvP || (GameSessionManager.InHub && HubFleet.HostHasFleet && HubFleet.Variant == HubVariant.FleetBattle); } catch { return false; } }
        }

        /// <summary>A player's team - 0 or 1 - or -1 outside a team match.</summary>
        public static int TeamOf(int actorNumber)
        {
            try { return IsTeamMatch ? FleetShips.TeamOfActor(actorNumber) : -1; } catch { return -1; }
        }

        /// <summary>Which team a ship (1-based) belongs to: odd ships 0, even ships 1; -1 outside a team match.</summary>
        public static int TeamOfShip(int ship)
        {
            // At least two ships always have a team, so ship 2 is on team 1 even while the count
            // reads 1.
            if (!IsTeamMatch || ship < 1 || ship > Math.Max(2, ShipCount)) return -1;
            return (ship - 1) % 2;
        }

        /// <summary>
        /// Outside a team match anyone may edit any ship; inside one, only players on that ship's
        /// team, and players with no team edit nothing.
        /// </summary>
        public static bool CanEditShip(int actorNumber, int ship)
        {
            if (!IsTeamMatch) return true;
            int team = TeamOf(actorNumber);
            return team >= 0 && team == TeamOfShip(ship);
        }

        /// <summary>
        /// The colour of the team a ship belongs to - clear outside a team match.
        /// </summary>
        public static Color ShipColor(int ship)
        {
            switch (TeamOfShip(ship))
            {
                case 1: return Red;
                case 0: return Blue;
                default: return Color.clear;      // no team, no colour
            }
        }

        /// <summary>
        /// A team's colour: blue for 0, red for 1, clear otherwise.
        /// </summary>
        internal static Color TeamColor(int team)
        {
            switch (team)
            {
                case 1: return Red;
                case 0: return Blue;
                default: return Color.clear;
            }
        }

        // The two team colours, blue and red.
        private static readonly Color Blue = new Color(0.24f, 0.55f, 1f, 1f);
        private static readonly Color Red = new Color(1f, 0.33f, 0.27f, 1f);

        /// <summary>
        /// Compares the teams, the ships and the rules with what was seen last and raises the
        /// matching event for each that changed.
        /// </summary>
        internal static void Tick()
        {
            string teams, ships, rules;
            try
            {
                var build = new System.Text.StringBuilder();
                // The signature joins the match state, the lock and every crew, so a change to any
                // of them raises TeamsChanged.
                build.Append(IsTeamMatch ? '1' : '0').Append(PvpTeams.Locked ? 'L' : '-');

                // Every crew in the room, ordered by actor number.
                if (Photon.Pun.PhotonNetwork.InRoom)
                    foreach (var crew in System.Linq.Enumerable.OrderBy(FleetShips.Crews().Values, e => e.Actor))
                        build.Append(crew).Append(',');

                teams = build.ToString();
            }
            catch { return; }

            // The first Tick always raises, as the starting signature is null.
            if (teams != _signature)
            {
                _signature = teams;
                Raise(TeamsChanged, "the teams changed");
            }

            // The ship count and each ship's hull.
            try
            {
                int count = ShipCount;
                var build = new System.Text.StringBuilder().Append(count);
                for (int ship = 1; ship <= count; ship++)
                    build.Append('|').Append(HullOfShip(ship).AsHex());
                ships = build.ToString();
            }
            catch { return; }

            if (ships != _shipsSignature)
            {
                _shipsSignature = ships;
                Raise(ShipsChanged, "the ships changed");
            }

            // The rules, as their serialized form.
            try { rules = (ShipRulesActive ? "1" : "0") + ShipRules.CurrentJson; }
            catch { return; }

            if (rules != _rulesSignature)
            {
                _rulesSignature = rules;
                Raise(ShipRulesChanged, "the ship rules changed");
            }
        }
        /// <summary>Raised when the ship count or a ship's hull changes.</summary>
        public static event Action ShipsChanged;

        /// <summary>
        /// Calls each handler on its own, so one handler's failure is logged and does not stop the next.
        /// </summary>
        private static void Raise(Action handlers, string what)
        {
            if (handlers == null) return;
            // Each handler is called separately so that one failure does not stop the others.
            foreach (Delegate handler in handlers.GetInvocationList())
                try { ((Action)handler)(); }
                catch (Exception e) { Log.Failure("Telling another plugin that " + what, e); }
        }
    }
}
