/*
 * Answers other plugins' questions about ship count, hulls, names, crew seats, teams and ship
 * rules. Every query is wrapped so that a failure returns a neutral default: one ship, an empty
 * hull, no team, or everything allowed. Tick runs three checks that first compare cheap cached
 * readings: the in-hub flag, the hub revision, the plan reference, the room's crew object and the
 * rules JSON. A check builds a string signature only when one of those readings has moved, and it
 * raises its event only when that signature is also new. Raise calls each subscriber on its own,
 * so one failing handler is logged and the rest still run.
 */
using System;
using System.Linq;
using Photon.Pun;
using UnityEngine;

namespace VoidCrewFleet
{
    /// <summary>
    /// What another plugin can ask about the ships, the teams and the ship rules, and
    /// be told when one of those changes.
    /// </summary>
    public static class FleetApi
    {
        /// <summary>
        /// A C# const, so a plugin compiled against it keeps the value it was built with rather
        /// than reading this one at run time.
        /// </summary>
        public const int ApiVersion = 1;

        // Raised when the number of ships or a ship's hull changes; checked on every tick.
        public static event Action ShipsChanged;

        /// <summary>How many ships there are: the hub's planned count while in the hub, the mission's after.</summary>
        public static int ShipCount
        {
            get
            {
                try
                {
                    // Any failure reading either source yields 1, which is treated as a single
                    // ship.
                    return GameSessionManager.InHub ? HubFleet.PlannedShips : FleetSession.ShipCount;
                }
                catch { return 1; }
            }
        }

        /// <summary>
        /// Ship 1..ShipCount's hull: the hub's forced type while in the hub, the mission
        /// plan's after; empty for a ship that isn't there.
        /// </summary>
        public static GUIDUnion HullOfShip(int ship)
        {
            try
            {
                // Ships are numbered from 1 here but stored by 0-based slot, so ship n reads slot
                // n - 1; out-of-range numbers never reach the lookups.
                if (ship < 1 || ship > ShipCount) return GUIDUnion.Empty();
                if (GameSessionManager.InHub) return HubFleet.ForcedType(ship - 1);
                FleetPlan plan = FleetSession.Current;
                // Either the mission plan or that ship's entry in it may be missing; both give an
                // empty hull rather than a null.
                ShipPlan planned = plan != null ? plan.Ship(ship - 1) : null;
                return planned != null ? planned.Type : GUIDUnion.Empty();
            }
            catch { return GUIDUnion.Empty(); }
        }

        /// <summary>
        /// Ship 1..ShipCount's name, or "SHIP n" when it can't be read.
        /// </summary>
        public static string ShipName(int ship)
        {
            // On failure the number the caller passed is used as it is: ship 3 becomes "SHIP 3".
            try { return FleetSlots.Name(ship - 1, IsTeamMatch); }
            catch { return "SHIP " + ship; }
        }

        /// <summary>
        /// Which ship 1..ShipCount a player is aboard, or 0 if none.
        /// </summary>
        public static int ShipOfPlayer(int actorNumber)
        {
            try
            {
                int slot = FleetShips.CrewSlot(actorNumber);
                // CrewSlot gives a 0-based slot or a negative value, so slot 0 maps to ship 1 and
                // -1 maps to 0, meaning aboard no ship.
                return slot >= 0 ? slot + 1 : 0;
            }
            catch { return 0; }
        }

        // Raised when the teams, or whether they are locked, change.
        public static event Action TeamsChanged;

        // Raised when the ship rules come on, go off or change.
        public static event Action ShipRulesChanged;

        /// <summary>True when ship rules restrict the ships in this team match.</summary>
        public static bool ShipRulesActive
        {
            // The rules only count in a team match; outside one, ShipRules.Current is never
            // consulted.
            get { try { return IsTeamMatch && ShipRules.Current.Restricts; } catch { return false; } }
        }

        /// <summary>
        /// Whether an item of the given tier may go on a ship: always, while the rules are off.
        /// </summary>
        public static bool IsTierAllowed(int tier)
        {
            // A failure here allows the tier, so an error in the rules never blocks items.
            try { return !ShipRulesActive || ShipRules.Current.TierAllowed(tier); }
            catch { return true; }
        }

        /// <summary>The fabricator's highest level: one below the highest allowed tier, 2 while no rules apply.</summary>
        public static int FabricatorMaxLevel
        {
            // For example, a highest allowed tier of 3 gives level 2, the same as when no rules
            // apply.
            get { try { return ShipRulesActive ? ShipRules.Current.HighestTier - 1 : 2; } catch { return 2; } }
        }

        /// <summary>Whether an item's category is allowed.</summary>
        public static bool IsCategoryAllowed(string category)
        {
            try { return !ShipRulesActive || ShipRules.Current.CategoryAllowed(category); }
            catch { return true; }
        }

        /// <summary>Whether an item's code is allowed.</summary>
        public static bool IsItemAllowed(string code)
        {
            try { return !ShipRulesActive || ShipRules.Current.ItemAllowed(code); }
            catch { return true; }
        }

        /// <summary>How many alloys a ship may start with. No limit while the rules are off.</summary>
        public static int MaxStartAlloys
        {
            // int.MaxValue stands for no limit, so any starting count compared against it passes.
            get { try { return ShipRulesActive ? ShipRules.Current.MaxAlloys : int.MaxValue; } catch { return int.MaxValue; } }
        }

        /// <summary>
        /// Always true in this version.
        /// </summary>
        public static bool ReadsShip2Alloys { get { return true; } }

        /// <summary>
        /// Whether the ships share teams right now — a PvP match, or a hub that means
        /// one.
        /// </summary>
        public static bool IsTeamMatch
        {
            get
            {
                try
                {
                    // In a mission, PvP alone decides; in the hub, the host's fleet variant
                    // decides.
                    if (FleetSession.IsPvP) return true;
                    return GameSessionManager.InHub && HubFleet.HostHasFleet && HubFleet.Variant == HubVariant.FleetBattle;
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Which team a player is on (0 or 1), or -1: no teams, or no such player in the match.
        /// </summary>
        public static int TeamOf(int actorNumber)
        {
            try { return IsTeamMatch ? FleetShips.TeamOfActor(actorNumber) : -1; }
            catch { return -1; }
        }

        /// <summary>Which team builds ship 1..ShipCount, or -1 when there are no teams.</summary>
        public static int TeamOfShip(int ship)
        {
            // The upper bound is at least 2, so ships 1 and 2 get teams even while ShipCount reads
            // lower. Odd ships go to team 0 and even ships to team 1: ship 3 gives (3 - 1) % 2 =
            // 0.
            if (!IsTeamMatch || ship < 1 || ship > Math.Max(2, ShipCount)) return -1;
            return (ship - 1) % 2;
        }

        /// <summary>Whether the player, where there are teams, builds that ship.</summary>
        public static bool CanEditShip(int actorNumber, int ship)
        {
            if (!IsTeamMatch) return true;
            int team = TeamOf(actorNumber);
            // The team >= 0 test stops a player without a team (-1) from matching a ship that is
            // also out of range (-1).
            return team >= 0 && team == TeamOfShip(ship);
        }

        /// <summary>
        /// Team 0 is blue and team 1 red; ShipColor and TeamColor share these two values.
        /// </summary>
        private static readonly Color Blue = new Color(0.24f, 0.55f, 1f, 1f);
        private static readonly Color Red = new Color(1f, 0.33f, 0.27f, 1f);

        /// <summary>A ship's colour where there are teams, clear where there aren't.</summary>
        public static Color ShipColor(int ship)
        {
            switch (TeamOfShip(ship))
            {
                case 1: return Red;
                case 0: return Blue;
                default: return Color.clear;
            }
        }

        internal static Color TeamColor(int team)
        {
            switch (team)
            {
                case 1: return Red;
                case 0: return Blue;
                default: return Color.clear;
            }
        }

        // The last reading of all of it, so going round the loop costs a few
        // comparisons when nothing changed.
        private static bool _teamsRead;
        private static bool _teamMatch;
        private static bool _teamsLocked;
        /// <summary>
        /// Held as a plain object and compared with ==, which is reference equality, so a newly
        /// stored property value counts as a change even when its content is the same.
        /// </summary>
        private static object _crew;
        private static string _signature;
        private static bool _shipsRead;
        private static bool _shipsInHub;
        /// <summary>
        /// Only the hub reading uses _shipsRevision and only the mission reading uses _shipsPlan,
        /// as CheckShips chooses.
        /// </summary>
        private static int _shipsRevision;
        private static FleetPlan _shipsPlan;
        private static string _shipsSignature;
        private static bool _rulesRead;
        private static bool _rulesActive;
        private static string _rulesJson;

        /// <summary>
        /// The three checks are independent, and each raises at most one event per call.
        /// </summary>
        internal static void Tick()
        {
            CheckTeams();
            CheckShips();
            CheckRules();
        }

        private static void CheckTeams()
        {
            try
            {
                bool teamMatch = IsTeamMatch;
                bool locked = PvpTeams.Locked;
                object crew = teamMatch ? RoomCrew() : null;
                // Fast path: when none of the cheap readings moved, no signature is built.
                if (_teamsRead && teamMatch == _teamMatch && locked == _teamsLocked && crew == _crew) return;
                string signature = TeamsSignature(teamMatch, locked);
                _teamsRead = true;
                _teamMatch = teamMatch;
                _teamsLocked = locked;
                _crew = crew;
                // The cached readings are stored before the signature is compared, so a change
                // that leaves the signature the same still refreshes the fast path. A failed
                // reading returns through the catch without raising.
                if (signature == _signature) return;
                _signature = signature;
            }
            catch { return; }
            Raise(TeamsChanged, "the teams changed");
        }

        private static string TeamsSignature(bool teamMatch, bool locked)
        {
            var s = new System.Text.StringBuilder();
            // For example, a locked team match with actor 3 on team 0 and actor 5 on team 1 gives
            // "1L3:0,5:1,". Sorting by actor keeps the text independent of the dictionary's order.
            s.Append(teamMatch ? '1' : '0').Append(locked ? 'L' : '-');
            if (teamMatch && PhotonNetwork.InRoom)
                foreach (CrewEntry entry in FleetShips.Crews().Values.OrderBy(e => e.Actor))
                    s.Append(entry.Actor).Append(':').Append(entry.Team).Append(',');
            return s.ToString();
        }

        /// <summary>
        /// The crew entry in the room's properties, or null.
        /// </summary>
        private static object RoomCrew()
        {
            // Null when not in a room, when the room has no properties, or when the key is absent.
            Photon.Realtime.Room room = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom : null;
            object crew;
            return room != null && room.CustomProperties != null
                && room.CustomProperties.TryGetValue(CrewKey, out crew) ? crew : null;
        }
        private const string CrewKey = "VCF_Crew";

        private static void CheckShips()
        {
            try
            {
                bool inHub = GameSessionManager.InHub;
                int hubRevision = HubFleet.Revision;
                FleetPlan plan = inHub ? null : FleetSession.Current;
                // Switching between hub and mission always rebuilds. In the hub a revision number
                // is compared; in a mission the plan object is compared by reference.
                if (_shipsRead && inHub == _shipsInHub
                    && (inHub ? hubRevision == _shipsRevision : ReferenceEquals(plan, _shipsPlan))) return;
                int ships = ShipCount;
                var s = new System.Text.StringBuilder().Append(ships);
                // The count comes first, for example "2|hex1|hex2", so dropping a ship changes the
                // text even when the remaining hulls are the same.
                for (int ship = 1; ship <= ships; ship++) s.Append('|').Append(HullOfShip(ship).AsHex());
                string signature = s.ToString();
                _shipsRead = true;
                _shipsInHub = inHub;
                _shipsRevision = hubRevision;
                _shipsPlan = plan;
                if (signature == _shipsSignature) return;
                _shipsSignature = signature;
            }
            catch { return; }
            Raise(ShipsChanged, "the ships changed");
        }

        private static void CheckRules()
        {
            bool active;
            string json;
            try
            {
                active = ShipRulesActive;
                json = ShipRules.CurrentJson;
                // The rules are compared by active flag and JSON text; a failure while reading
                // skips this call without raising the event.
                if (_rulesRead && active == _rulesActive && json == _rulesJson) return;
                _rulesRead = true;
                _rulesActive = active;
                _rulesJson = json;
            }
            catch { return; }
            Raise(ShipRulesChanged, "the ship rules changed");
        }

        private static void Raise(Action handlers, string what)
        {
            if (handlers == null) return;
            // Each handler is invoked separately through the invocation list, so an exception from
            // one is logged and the later ones still run.
            foreach (Delegate handler in handlers.GetInvocationList())
            {
                try { ((Action)handler)(); }
                catch (Exception exception)
                { Log.Failure("Telling another plugin that " + what, exception); }
            }
        }
    }
}
