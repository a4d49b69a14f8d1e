/*
 * Two static helpers: pure crew rules that decide which ship each actor crews and whether a
 * mission may launch, and a reflection link to the optional customizer plugin. CrewRules works on
 * dictionaries of CrewEntry rows keyed by actor, and usually counts only playing entries whose
 * actor is in the given player list. PlaceEveryone and Balance build a placement, while the check
 * methods and CanJoin return a message, or null when all is well. CustomizerLink looks for the
 * plugin once the game is ready, caches the API methods it finds, and sends each call through one
 * guarded invoker that answers null when the link or the member is absent. Crew slots count from
 * zero, while CustomizerLink takes ship numbers from one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ResourceAssets;

namespace VoidCrewFleet
{
    // ============================================================================================
    //                    THE PURE RULE OF THE CREW: place everyone, keep teams odd by one at most
    // ============================================================================================
    // Nothing but CrewEntry rows in and CrewEntry rows out. It decides:
    //  - WHICH SHIP a player may crew (MaxPerShip and MaxPerTeam over the crews already placed);
    //  - WHERE EVERYONE BEGINS in a mission (PlaceEveryone): players keep the ship they picked,
    //    the rest go to the smallest crew of their team, or of the smaller team;
    //  - THE MISSION'S RULE (CheckTeams, CheckCrews, EmptyShips, Balance).
    // Team match keeps the two teams' crews odd by one at most. Free for all keeps every crew even.
    internal static class CrewRules
    {
        /// <summary>
        /// The limit of one crew: placement never puts more than this on a ship, and the launch
        /// checks reject a ship above it.
        /// </summary>
        public const int MaxCrew = 8;
        public const int MaxCoopShips = 3;
        /// <summary>
        /// Three ships of 8 seat 24 players in co-op; CoopOverflow compares the player count
        /// against this.
        /// </summary>
        public const int CoopSeats = MaxCoopShips * MaxCrew;

        /// <summary>
        /// In team match the team is the slot's parity, so slot 3 gives team 1. Free for all puts
        /// every slot on team 0, and an unplaced slot (-1) gives -1.
        /// </summary>
        public static int TeamOf(int slot, bool teamMatch) => slot < 0 ? -1 : (teamMatch ? slot % 2 : 0);

        /// <summary>
        /// Returns ascending slots: with 5 ships in team match, team 0 gets 0, 2, 4 and team 1 gets
        /// 1, 3. Outside team match every slot is returned, whatever team is passed.
        /// </summary>
        public static List<int> SlotsOfTeam(int team, int ships, bool teamMatch)
        {
            var list = new List<int>();
            for (int s = 0; s < ships; s++) if (!teamMatch || s % 2 == team) list.Add(s);
            return list;
        }

        // The rows to list beside the local player: when the local player has a ship, only its crewmates.
        public static List<int> Listed(IList<int> rows, IDictionary<int, CrewEntry> crews, int local, int maxRows)
        {
            var list = new List<int>();
            CrewEntry mine = default;
            // mine is read below only when preferTeam is true, so its default value never matters.
            // A local player with no entry, or with slot -1, sees everyone.
            bool preferTeam = crews != null && crews.TryGetValue(local, out mine) && mine.Slot >= 0;
            foreach (int a in rows)
            {
                // The local actor is skipped and never counts toward maxRows.
                if (list.Count >= maxRows) break;
                if (a == local) continue;
                // When crews is null, preferTeam is false, so the short circuit keeps crews from
                // being read. Once the local player has a ship, rows with no entry are dropped.
                bool teammate = !preferTeam || (crews.TryGetValue(a, out CrewEntry c) && c.Slot == mine.Slot);
                if (teammate) list.Add(a);
            }
            return list;
        }

        // The other ships of the same side as this slot.
        public static List<int> OtherShipsOfSide(int slot, int ships, bool teamMatch)
        {
            // An unplaced slot has no side, so no ships are returned.
            if (slot < 0) return new List<int>();
            var list = SlotsOfTeam(TeamOf(slot, teamMatch), ships, teamMatch);
            // Only the slot itself is removed; a team with a single ship gets an empty list.
            list.Remove(slot);
            return list;
        }

        // The ships of the other team (none outside team match).
        public static List<int> EnemyShips(int slot, int ships, bool teamMatch)
        {
            var list = new List<int>();
            if (!teamMatch || slot < 0) return list;
            // Parities are compared, so with 4 ships and slot 1 the enemy ships are 0 and 2.
            for (int s = 0; s < ships; s++) if (TeamOf(s, true) != TeamOf(slot, true)) list.Add(s);
            return list;
        }

        // The actors of a team among the rows.
        public static List<int> OfTeam(IList<int> rows, IDictionary<int, CrewEntry> crews, int team)
        {
            var list = new List<int>();
            // Without crew data nobody has a team, so the list is empty.
            if (crews == null) return list;
            foreach (int a in rows)
                if (crews.TryGetValue(a, out CrewEntry c) && c.Team == team) list.Add(a);
            return list;
        }

        // How many players the list shows: one row less when they don't all fit.
        public static int RowsShown(int players, int rows)
            => (players > rows) ? Math.Max(0, rows - 1) : players;

        // With a prompt, one row is always kept for it.
        public static int RowsShown(int players, int rows, bool prompt)
            => prompt ? Math.Min(players, Math.Max(0, rows - 1)) : RowsShown(players, rows);

        // The players without a team.
        public static List<int> WithoutTeam(IList<int> rows, IDictionary<int, CrewEntry> crews)
        {
            var list = new List<int>();
            // A null crews map, a missing entry and a team of -1 all count as having no team.
            foreach (int a in rows)
                if (crews == null || !crews.TryGetValue(a, out CrewEntry c) || c.Team < 0) list.Add(a);
            return list;
        }

        // How many playing players crew a ship, leaving out one actor if asked.
        public static int CrewOf(IDictionary<int, CrewEntry> crews, ICollection<int> players, int slot, int except = int.MinValue)
        {
            int n = 0;
            // Counts only Playing entries whose actor is in players, so spectators, dead crew and
            // actors who left never count; crews must not be null. except is matched by actor, so
            // the default int.MinValue leaves out nobody.
            foreach (CrewEntry e in crews.Values)
                if (e.Actor != except && e.State == CrewState.Playing && e.Slot == slot && players.Contains(e.Actor)) n++;
            return n;
        }

        // How many players a team holds, spectators included if asked.
        public static int TeamSize(IDictionary<int, CrewEntry> crews, ICollection<int> players, int team, bool withSpectators, int except = int.MinValue)
        {
            int n = 0;
            // Uses the same filter as CrewOf, but by team. With withSpectators set, any state
            // counts, so a spectator on team 0 fills a place on team 0.
            foreach (CrewEntry e in crews.Values)
                if (e.Actor != except && e.Team == team && players.Contains(e.Actor)
                    && (e.State == CrewState.Playing || withSpectators)) n++;
            return n;
        }

        // The most players a team may have: half the players, rounded up.
        public static int MaxPerTeam(int players) => Math.Max(1, (players + 1) / 2);

        // The most players a ship may have, so that crews stay even.
        public static int MaxPerShip(int players, int ships, bool teamMatch)
        {
            // With no ships there is nothing to divide by, so a full crew is allowed.
            if (ships < 1) return MaxCrew;
            // Free for all spreads the players over the ships, rounding up: 10 players on 3 ships
            // give (10 + 2) / 3 = 4. The result is at least 1 and at most MaxCrew.
            if (!teamMatch) return Math.Min(MaxCrew, Math.Max(1, (players + ships - 1) / ships));
            // Team match spreads one team's limit over half the ships: 10 players on 4 ships give
            // MaxPerTeam 5 over 2 ships, so (5 + 1) / 2 = 3.
            int shipsPerTeam = Math.Max(1, ships / 2);
            return Math.Min(MaxCrew, Math.Max(1, (MaxPerTeam(players) + shipsPerTeam - 1) / shipsPerTeam));
        }

        // Why a player may not join a ship, or null when they may.
        public static string CanJoin(IDictionary<int, CrewEntry> crews, ICollection<int> players, int actor, int slot,
            int ships, bool teamMatch, Func<int, string> shipName, Func<int, string> teamName)
        {
            // The checks run in order (slot range, then ship limit, then team limit), and the
            // first failure is the answer.
            if (slot < 0 || slot >= ships) return "That ship isn't in this mission.";
            int max = MaxPerShip(players.Count, ships, teamMatch);
            // The joining actor is left out of the count, so their own current seat never blocks
            // them: with max 3 and two others aboard, the join passes.
            if (CrewOf(crews, players, slot, actor) >= max)
                return shipName(slot) + " is full: crews stay even (" + max + (max == 1 ? " player" : " players")
                    + " each). Pick another ship.";
            if (teamMatch)
            {
                int team = TeamOf(slot, true);
                // Spectators count here too. 7 players give MaxPerTeam 4, so a team that already
                // holds 4 others refuses the player.
                if (TeamSize(crews, players, team, true, actor) >= MaxPerTeam(players.Count))
                    return teamName(team) + " is full: teams stay even. Pick a " + teamName(1 - team)
                        + " ship, or ask the host to move someone.";
            }
            return null;
        }

        // The slot with the smallest crew under the limit, or -1.
        public static int SmallestCrew(IDictionary<int, CrewEntry> crews, ICollection<int> players,
            IEnumerable<int> slots, int limit = int.MaxValue)
        {
            // Strict less-than keeps the first slot on ties, so crews fill in the order the slots
            // are given. A crew at or above limit is never chosen, and no candidate gives -1.
            int best = -1, bestCount = int.MaxValue;
            foreach (int slot in slots)
            {
                int n = CrewOf(crews, players, slot);
                if (n < bestCount && n < limit) { best = slot; bestCount = n; }
            }
            return best;
        }

        /// <summary>
        /// Spectators count on both sides, and a tie gives team 0.
        /// </summary>
        public static int SmallerTeam(IDictionary<int, CrewEntry> crews, ICollection<int> players)
            => TeamSize(crews, players, 1, true) < TeamSize(crews, players, 0, true) ? 1 : 0;

        // A place for one more player: the smallest crew of the given team, or of the smaller team.
        public static int PlaceFor(IDictionary<int, CrewEntry> crews, ICollection<int> players,
            ICollection<int> aliveSlots, bool teamMatch, int team = -1)
        {
            // Free for all takes the smallest crew on any living slot that holds fewer than
            // MaxCrew.
            if (!teamMatch) return SmallestCrew(crews, players, aliveSlots, MaxCrew);
            // A requested team is kept strictly: if all its ships are full the answer is -1, and
            // the caller decides what to do next.
            if (team >= 0) return SmallestCrew(crews, players, aliveSlots.Where(s => s % 2 == team), MaxCrew);
            // Without a wish, the smaller team gets the player, so the team sizes keep differing
            // by one at most.
            team = SmallerTeam(crews, players);
            var own = SmallestCrew(crews, players, aliveSlots.Where(s => s % 2 == team), MaxCrew);
            // With even teams, the other team may take the player.
            if (own < 0 && TeamSize(crews, players, 0, true) == TeamSize(crews, players, 1, true))
                own = SmallestCrew(crews, players, aliveSlots.Where(s => s % 2 != team), MaxCrew);
            return own;
        }

        // Where everyone begins: picks on living ships stay, overfull crews give their latest players
        // to the smallest crew of their side, and the rest are placed in actor order.
        public static Dictionary<int, CrewEntry> PlaceEveryone(
            IDictionary<int, CrewEntry> picks, IList<int> players, ICollection<int> aliveSlots, bool teamMatch)
        {
            // Builds a new map and leaves picks unchanged; actors not in players never appear in
            // the result.
            var placed = new Dictionary<int, CrewEntry>();
            foreach (int a in players)
            {
                // A spectator keeps their entry, whatever its slot. A player's pick survives only
                // on a living ship, so picks on lost ships are placed again below.
                if (picks.TryGetValue(a, out CrewEntry c) && (c.IsSpectator || (c.Slot >= 0 && aliveSlots.Contains(c.Slot))))
                    placed[a] = c;
            }
            // An overfull crew gives up its highest-numbered players one at a time to the smallest
            // other crew on the same side.
            foreach (int slot in aliveSlots)
                while (CrewOf(placed, players, slot, int.MinValue) > MaxCrew)
                {
                    int dest = SmallestCrew(placed, players, aliveSlots.Where(s =>
                        s != slot && (!teamMatch || s % 2 == slot % 2)), int.MaxValue);
                    // The loop ends when there is no other ship, when the smallest crew is already
                    // full (a move would only shift the overflow), or when nobody can be moved.
                    if (dest < 0 || CrewOf(placed, players, dest) >= MaxCrew
                        || !MoveLatest(placed, players, slot, dest, teamMatch)) break;
                }
            // The remaining actors are placed in ascending actor number, so the result does not
            // depend on the order of players; each placement changes the counts the next one sees.
            foreach (int actor in players.OrderBy(a => a))
            {
                if (placed.ContainsKey(actor)) continue;
                // In team match a pick's team is honoured even when the pick's slot was lost.
                int want = teamMatch && picks.TryGetValue(actor, out CrewEntry c2) && c2.Team >= 0 ? c2.Team : -1;
                int slot = PlaceFor(placed, players, aliveSlots, teamMatch, want);
                // If the wished-for team is full, the actor goes to any ship with room, so nobody is
                // left out while any ship on either team has room.
                if (slot < 0 && want >= 0) slot = PlaceFor(placed, players, aliveSlots, false);
                // An actor for whom no ship has room is left out of the result, and the launch
                // checks then count them as unplaced.
                if (slot >= 0) placed[actor] = CrewEntry.Play(actor, TeamOf(slot, teamMatch), slot);
            }
            return placed;
        }

        // Why a team-match mission may not launch, or null when it may.
        public static string CheckTeams(IDictionary<int, CrewEntry> crews, ICollection<int> players,
            int ships, Func<int, string> shipName)
        {
            // An actor is unplaced with no entry, when not Playing, or with a slot outside 0 to
            // ships - 1; spectators are therefore counted here too.
            int unplaced = players.Count(a => !crews.ContainsKey(a) || crews[a].State != CrewState.Playing
                || crews[a].Slot < 0 || crews[a].Slot >= ships);
            if (unplaced > 0)
            {
                // When there are more players than all the crews seat, picking can never finish,
                // so the shortfall is reported instead: 20 players on 2 ships exceed 16 seats.
                if (players.Count > ships * MaxCrew)
                    return players.Count + " players are more than the ships' crews take (" + MaxCrew
                        + " a ship): more ships per team give everyone a place.";
                return unplaced + (unplaced == 1 ? " player hasn't" : " players haven't") + " picked a ship yet.";
            }
            int t0 = TeamSize(crews, players, 0, false);
            int t1 = TeamSize(crews, players, 1, false);
            // Counts playing members only: 5 against 3 fails, 4 against 3 passes.
            if (Math.Abs(t0 - t1) > 1)
                return "The teams are " + t0 + " against " + t1 + "; they may differ by one at most.";
            for (int s = 0; s < ships; s++)
            {
                int n = CrewOf(crews, players, s);
                // In team match every ship needs a crew, with no exception for few players.
                if (n == 0) return shipName(s) + " has no crew yet: every ship needs at least one player.";
                if (n > MaxCrew) return shipName(s) + " has " + n + " players; a ship takes " + MaxCrew + " at most.";
            }
            return null;
        }

        // Why a co-op mission may not launch, or null when it may.
        public static string CheckCrews(IDictionary<int, CrewEntry> crews, ICollection<int> players,
            int ships, Func<int, string> shipName)
        {
            // The seat shortfall is checked first, so too many players are reported as such rather
            // than as an unplaced count.
            string overflow = CoopOverflow(players.Count, ships);
            if (overflow != null) return overflow;
            int unplaced = players.Count(a => !crews.ContainsKey(a) || crews[a].State != CrewState.Playing
                || crews[a].Slot < 0 || crews[a].Slot >= ships);
            if (unplaced > 0)
                return unplaced + (unplaced == 1 ? " player hasn't" : " players haven't") + " picked a ship yet.";
            for (int s = 0; s < ships; s++)
            {
                int n = CrewOf(crews, players, s);
                // An empty ship is allowed only when there are fewer players than ships: 2 players
                // with 3 ships may launch with one ship empty.
                if (n == 0 && players.Count >= ships)
                    return shipName(s) + " has no crew yet: every ship needs at least one player.";
                if (n > MaxCrew) return shipName(s) + " has " + n + " players; a ship takes " + MaxCrew + " at most.";
            }
            return null;
        }

        // Why there are more players than the co-op ships seat, or null.
        public static string CoopOverflow(int players, int ships)
        {
            // Up to ships * 8 everyone fits. Above that, the advice depends on whether even 3
            // ships would seat them.
            if (players <= ships * MaxCrew) return null;
            // 30 players exceed the 24 co-op seats, so no ship count helps. 20 players on 2 ships
            // fit within 24, so the advice is to raise SHIPS.
            if (players > CoopSeats)
                return players + " players are more than co-op takes (" + MaxCoopShips + " ships of " + MaxCrew
                    + ", " + CoopSeats + " players at most): choose FLEET BATTLE on the galaxy map, or play co-op with "
                    + CoopSeats + " at most.";
            return players + " players are more than " + ships + (ships == 1 ? " ship takes" : " ships take")
                + " (" + MaxCrew + " a ship): with SHIPS at " + MaxCoopShips + ", everyone has a place.";
        }

        // How many players wait for a free place, as a notice, or null.
        public static string CoopWaiting(int players, int ships)
        {
            // 19 players on 2 ships leave 19 - 16 = 3 waiting; zero or fewer means everyone has a
            // seat.
            int waiting = players - ships * MaxCrew;
            if (waiting <= 0) return null;
            return players + " players are more than " + ships + (ships == 1 ? " ship takes" : " ships take")
                + " (" + MaxCrew + " a ship): " + waiting + (waiting == 1 ? " player waits"
                    : " players wait") + " for a free place, watching until one opens.";
        }

        // The ships nobody crews.
        public static List<int> EmptyShips(IDictionary<int, CrewEntry> crews, ICollection<int> players, int ships)
        {
            var empty = new List<int>();
            // A ship crewed only by dead players or spectators counts as empty, since CrewOf
            // counts Playing entries only.
            for (int s = 0; s < ships; s++)
                if (CrewOf(crews, players, s, int.MinValue) == 0) empty.Add(s);
            return empty;
        }

        // Places everyone, then evens the teams and, within each side, the crews.
        public static Dictionary<int, CrewEntry> Balance(IDictionary<int, CrewEntry> picks, IList<int> players,
            int ships, bool teamMatch)
        {
            // Balance treats every slot below ships as living.
            var all = new List<int>();
            for (int s = 0; s < ships; s++) all.Add(s);
            var before = PlaceEveryone(picks, players, all, teamMatch);
            // One budget of 64 moves is shared by the team loop and every crew loop, so balancing
            // always ends even if the moves never settle.
            int budget = 64;
            if (teamMatch)
            {
                while (budget-- > 0)
                {
                    int t0 = TeamSize(before, players, 0, false), t1 = TeamSize(before, players, 1, false);
                    if (Math.Abs(t0 - t1) <= 1) break;
                    // Equal teams never get this far. With t0 = 5 and t1 = 2, team 0 is larger;
                    // one move makes it 4 against 3, and the loop stops.
                    int larger = t0 <= t1 ? 1 : 0;
                    // The player is taken from the larger team's biggest crew and placed in the
                    // smaller team's smallest crew; MoveLatest sets the new team from the
                    // destination slot.
                    int from = LargestCrew(before, players, SlotsOfTeam(larger, ships, true));
                    int to = SmallestCrew(before, players, SlotsOfTeam(1 - larger, ships, true));
                    if (!MoveLatest(before, players, from, to, true)) break;
                }
            }
            // Free for all has one side holding every slot, while team match evens each team's
            // ships on their own.
            for (int team = 0; team < (teamMatch ? 2 : 1); team++)
            {
                var slots = SlotsOfTeam(team, ships, teamMatch);
                while (budget-- > 0)
                {
                    int from = LargestCrew(before, players, slots), to = SmallestCrew(before, players, slots);
                    // Crews of 5 and 1 become 4 and 2, then 3 and 3; the loop stops once the gap
                    // is one or less.
                    if (from < 0 || to < 0 || CrewOf(before, players, from) - CrewOf(before, players, to) <= 1
                        || !MoveLatest(before, players, from, to, teamMatch)) break;
                }
            }
            return before;
        }

        // The slot with the largest crew, or -1.
        private static int LargestCrew(IDictionary<int, CrewEntry> crews, ICollection<int> players, IEnumerable<int> slots)
        {
            // bestCount starts at -1, so an empty crew still qualifies. Strict greater-than keeps
            // the first slot on ties.
            int best = -1, bestCount = -1;
            foreach (int slot in slots)
            {
                int n = CrewOf(crews, players, slot);
                if (n > bestCount) { best = slot; bestCount = n; }
            }
            return best;
        }

        // Moves the playing actor with the highest number from one ship to another.
        private static bool MoveLatest(IDictionary<int, CrewEntry> crews, ICollection<int> players, int from, int to, bool teamMatch)
        {
            // A missing or identical slot is refused, so callers may pass the -1 from SmallestCrew
            // or LargestCrew without checking it.
            if (from < 0 || to < 0 || from == to) return false;
            int actor = int.MinValue;
            // The highest actor number on the ship is taken as the latest to join; only playing
            // members listed in players are candidates.
            foreach (CrewEntry e in crews.Values)
                if (e.State == CrewState.Playing && e.Slot == from && players.Contains(e.Actor) && e.Actor > actor)
                    actor = e.Actor;
            if (actor == int.MinValue) return false;
            // The entry is rewritten in place as Playing with the destination's team, so the
            // caller's map changes.
            crews[actor] = CrewEntry.Play(actor, TeamOf(to, teamMatch), to);
            return true;
        }

        // A lost ship: its playing crew is marked dead, keeping team and slot.
        public static Dictionary<int, CrewEntry> LoseShip(IDictionary<int, CrewEntry> crews, int lostSlot)
        {
            // The map is copied, so the input stays as it was.
            var after = new Dictionary<int, CrewEntry>(crews);
            // Only Playing members of the lost slot change. They keep their team and slot, but
            // CrewOf no longer counts them, so the ship reads as empty.
            foreach (CrewEntry e in crews.Values)
                if (e.Slot == lostSlot && e.State == CrewState.Playing)
                    after[e.Actor] = new CrewEntry { Actor = e.Actor, Team = e.Team, Slot = lostSlot, State = CrewState.Dead };
            return after;
        }
    }

    // ============================================================================================
    //            SHIP CUSTOMIZER: WHAT A SHIP WILL SHOW, EVERY SHIP BESIDE THE FIRST
    // ============================================================================================
    // The Ship Customizer plugin may give ships a CUSTOM loadout. Its API is found by reflection,
    // so this plugin works with or without it.
    internal static class CustomizerLink
    {
        /// <summary>
        /// The key looked up in BepInEx's loaded plugin table; the link is found only under exactly
        /// this GUID.
        /// </summary>
        public const string PluginGuid = "com.dalvevel.voidcrew.shipcustomizer";
        /// <summary>
        /// The full type name, searched first in the plugin's own assembly and then in every loaded
        /// one.
        /// </summary>
        private const string ApiTypeName = "VoidCrewShipCustomizer.ShipCustomizerApi";
        /// <summary>
        /// The lowest ApiVersion accepted; a lower or missing field leaves the link off.
        /// </summary>
        private const int ApiVersion = 1;

        /// <summary>
        /// _looked makes the lookup run at most once after the game is ready. _installed becomes
        /// true once the plugin is present and on, even when its API is missing.
        /// </summary>
        private static bool _looked, _installed;
        private static System.Reflection.MethodInfo _getDef, _getStandIn, _setTerminalShip;
        /// <summary>
        /// The ship-2 calls, used whenever the per-ship set is absent.
        /// </summary>
        private static System.Reflection.MethodInfo _checkShip2, _setShip2, _buildShip2, _getShip2Alloys, _getRuleOptions;
        /// <summary>
        /// The per-ship calls take the ship number first; CheckShip, SetShip and BuildShip are kept
        /// together or not at all.
        /// </summary>
        private static System.Reflection.MethodInfo _checkShip, _setShip, _buildShip, _getShipAlloys, _getDefaultLoadout;

        public static bool Installed { get { Look(); return _installed; } }
        /// <summary>
        /// _getDef is set only after every required member was found, so Linked means the whole
        /// ship-2 set is present.
        /// </summary>
        public static bool Linked { get { Look(); return _getDef != null; } }

        private static void Look()
        {
            // Before the game is ready nothing is recorded, so a later call looks again; after the
            // first real look the answer is fixed.
            if (_looked || !FleetRuntime.GameReady) return;
            _looked = true;
            try
            {
                if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(PluginGuid, out var info) || info == null)
                {
                    Log.Verbose("Ship Customizer is not installed.");
                    return;
                }
                if (!TurnedOn(info))
                {
                    Log.Info("Ship Customizer is installed but turned off in its config: CUSTOM loadouts and ship rules are off.");
                    return;
                }
                _installed = true;
                var api = FindApi(info);
                var version = api?.GetField("ApiVersion", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                // A missing field, or one below ApiVersion, leaves the link off while _installed
                // stays true. A field of another type fails the cast and ends in the catch below.
                if (version == null || (int)version.GetValue(null) < ApiVersion)
                {
                    Log.Info("Ship Customizer is installed without its API for a second ship: ship 2 can be a copy of ship 1 (CUSTOM included), but can't have a CUSTOM loadout of its own until the Customizer is updated.");
                    return;
                }
                // getDef stays local until every check passes, so Linked can't turn true partway
                // through the lookup.
                var getDef = api.GetMethod("GetDef", new[] { typeof(GUIDUnion) });
                _getStandIn = api.GetMethod("GetStandIn", new[] { typeof(GUIDUnion) });
                _setTerminalShip = api.GetMethod("SetTerminalShip", new[] { typeof(int) });
                _checkShip2 = api.GetMethod("CheckShip2", new[] { typeof(GUIDUnion), typeof(int) });
                _setShip2 = api.GetMethod("SetShip2", new[] { typeof(GUIDUnion) });
                _buildShip2 = api.GetMethod("BuildShip2", new[] { typeof(GUIDUnion) });
                _getShip2Alloys = api.GetMethod("GetShip2Alloys", new[] { typeof(GUIDUnion) });
                _getRuleOptions = api.GetMethod("GetRuleOptions", System.Type.EmptyTypes);
                // An older Customizer may lack this call, or answer with something else.
                if (_getRuleOptions != null && _getRuleOptions.ReturnType != typeof(string[])) _getRuleOptions = null;
                // A Customizer without the alloys count (or one that answers with something else)
                // leaves the launch check no cost to name.
                if (_getShip2Alloys != null && _getShip2Alloys.ReturnType != typeof(int)) _getShip2Alloys = null;
                // The ship-2 set must be complete, while the alloys count and rule options are
                // optional and were checked above.
                if (getDef == null || _getStandIn == null || _setTerminalShip == null || _checkShip2 == null
                    || _setShip2 == null || _buildShip2 == null)
                {
                    Log.Warn("Ship Customizer's API is missing members, so ship 2 can't use CUSTOM of its own.");
                    return;
                }
                // The per-ship calls (Customizer 0.9.0): missing means ship 2 can still wear its
                // own. A member that answers with something else is no call at all.
                _checkShip = api.GetMethod("CheckShip", new[] { typeof(int), typeof(GUIDUnion), typeof(int) });
                _setShip = api.GetMethod("SetShip", new[] { typeof(int), typeof(GUIDUnion) });
                _buildShip = api.GetMethod("BuildShip", new[] { typeof(int), typeof(GUIDUnion) });
                _getShipAlloys = api.GetMethod("GetShipAlloys", new[] { typeof(int), typeof(GUIDUnion) });
                _getDefaultLoadout = api.GetMethod("GetDefaultLoadout", new[] { typeof(GUIDUnion) });
                // Return types are checked so the later as casts and is int tests never meet a
                // value of the wrong kind.
                if (_checkShip != null && _checkShip.ReturnType != typeof(string)) _checkShip = null;
                if (_buildShip != null && _buildShip.ReturnType != typeof(ShipLoadout)) _buildShip = null;
                if (_getShipAlloys != null && _getShipAlloys.ReturnType != typeof(int)) _getShipAlloys = null;
                if (_getDefaultLoadout != null && _getDefaultLoadout.ReturnType != typeof(ShipLoadoutDataDef))
                    _getDefaultLoadout = null;
                // With any one of CheckShip, SetShip or BuildShip missing, all three are cleared,
                // so PerShip is false and the ship-2 calls are used.
                if (_checkShip == null || _setShip == null || _buildShip == null)
                { _checkShip = null; _setShip = null; _buildShip = null; }
                // Assigned last among the members: this is what makes Linked true.
                _getDef = getDef;
                ListenForCancels(api);
                Log.Info(PerShip
                    ? "Ship Customizer found: every ship can use a CUSTOM loadout of its own."
                    : "Ship Customizer found: ship 2 can use its own CUSTOM loadout. Ships 3-6 need Ship Customizer 0.9.0 for CUSTOM of their own.");
            }
            catch (Exception e)
            {
                // Any failure leaves the link off for good, since _looked is already true.
                _getDef = null;
                Log.Failure("Linking to Ship Customizer", e);
            }
        }

        private static bool TurnedOn(BepInEx.PluginInfo info)
        {
            if (info.Instance == null) return true; // loaded but not seen among its instances: trust the install
            // A missing General/Enabled entry counts as on; only an entry set to false turns the
            // link off.
            return !info.Instance.Config.TryGetEntry("General", "Enabled", out BepInEx.Configuration.ConfigEntry<bool> entry) || entry.Value;
        }

        // The API type: first from the plugin's own assembly, then from any loaded assembly.
        private static System.Type FindApi(BepInEx.PluginInfo info)
        {
            if (info.Instance != null)
            {
                // With throwOnError false, GetType answers null when the type is absent instead of
                // throwing.
                var type = info.Instance.GetType().Assembly.GetType(ApiTypeName, false);
                if (type != null) return type;
            }
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                System.Type type;
                // An assembly that throws when searched is skipped rather than ending the search.
                try { type = assembly.GetType(ApiTypeName, false); }
                catch { continue; }
                if (type != null) return type;
            }
            return null;
        }

        // The CUSTOM loadout behind a loadout id, or null when it is none.
        public static ShipLoadoutDataDef GetDef(GUIDUnion loadout)
            => loadout.IsNull ? null : Call(() => _getDef, loadout) as ShipLoadoutDataDef;

        /// <summary>
        /// A loadout is CUSTOM only when the link is up and the customizer returns a definition for
        /// it.
        /// </summary>
        public static bool IsCustom(GUIDUnion loadout) => GetDef(loadout) != null;

        /// <summary>
        /// Returns null when unlinked, when the member is missing or when the call fails.
        /// </summary>
        public static ShipLoadoutDataDef GetStandIn(GUIDUnion loadout)
            => Call(() => _getStandIn, loadout) as ShipLoadoutDataDef;

        // Every ship may wear its own CUSTOM.
        public static bool PerShip => Linked && _setShip != null;

        /// <summary>
        /// Ship 1 is always allowed, even without the link. Ship 2 needs the link, and ships 3 and
        /// up need the per-ship calls.
        /// </summary>
        public static bool CanCustomize(int ship) => ship == 1 || (Linked && (ship == 2 || PerShip));

        public static void SetTerminalShip(int ship)
            => Call(() => _setTerminalShip, ship);

        public static string CheckShip(int ship, GUIDUnion loadout, int actor)
        {
            if (!Linked) return "Ship Customizer is not available.";
            // ShipLabel is given ship - 1, since labels count from zero while ship numbers here
            // count from one.
            if (!CanCustomize(ship)) return "CUSTOM on " + HubFleet.ShipLabel(ship - 1)
                + " needs Ship Customizer 0.9.0 or later on the host's PC.";
            // Invoked directly rather than through Call, so a thrown error becomes a message
            // instead of null; a non-string answer becomes null.
            try { return PerShip ? _checkShip.Invoke(null, new object[] { ship, loadout, actor }) as string
                               : _checkShip2.Invoke(null, new object[] { loadout, actor }) as string; }
            catch (Exception e) { Log.Failure("Calling Ship Customizer (CheckShip)", e); return "CUSTOM could not be checked (see the BepInEx log)."; }
        }

        public static void SetShip(int ship, GUIDUnion loadout)
        {
            // Without the per-ship calls only ship 2 is forwarded, and other ships are ignored.
            if (PerShip) Call(() => _setShip, ship, loadout);
            else if (ship == 2) Call(() => _setShip2, loadout);
        }

        public static ShipLoadout BuildShip(int ship, GUIDUnion loadout)
        {
            if (PerShip) return Call(() => _buildShip, ship, loadout) as ShipLoadout;
            // Without the per-ship calls, every ship other than 2 gets null.
            return ship == 2 ? Call(() => _buildShip2, loadout) as ShipLoadout : null;
        }

        // The alloys a ship's CUSTOM loadout costs, or -1 when unknown.
        public static int GetShipAlloys(int ship, GUIDUnion loadout)
        {
            // When linked per ship but lacking the per-ship alloys call, this falls back to the
            // ship-2 call for ship 2 only; ship 3 then gets -1.
            var count = PerShip && _getShipAlloys != null ? Call(() => _getShipAlloys, ship, loadout)
                      : ship == 2 ? Call(() => _getShip2Alloys, loadout) : null;
            // A null from Call (unlinked, missing member or thrown error) becomes -1.
            return count is int n ? n : -1;
        }

        public static ShipLoadoutDataDef GetDefaultLoadout(GUIDUnion type)
            => Call(() => _getDefaultLoadout, type) as ShipLoadoutDataDef;

        // Whether asking for a default loadout is worth it: true while the Customizer has not been looked for yet.
        public static bool MayGiveDefaultLoadout
        {
            // If the game isn't ready, Look records nothing and _looked stays false, so the answer
            // is true until the lookup has run.
            get { Look(); return !_looked || (Linked && _getDefaultLoadout != null); }
        }

        private static void ListenForCancels(System.Type api)
        {
            try
            {
                var ship = api.GetEvent("ShipCustomCancelled", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                // The handler type is checked first, because AddEventHandler throws for a delegate
                // of another type.
                if (ship != null && ship.EventHandlerType == typeof(Action<int>))
                {
                    // The event itself names the ship to clear: no CUSTOM state to ask after.
                    ship.AddEventHandler(null, new Action<int>(HubFleet.ShipCustomCancelled));
                    return;
                }
                var ship2 = api.GetEvent("Ship2CustomCancelled", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                // The older event names no ship, so it is mapped to ship 2.
                if (ship2 != null && ship2.EventHandlerType == typeof(Action))
                    ship2.AddEventHandler(null, new Action(() => HubFleet.ShipCustomCancelled(2)));
            }
            catch (Exception e) { Log.Failure("Listening to Ship Customizer's CUSTOM notices", e); }
        }

        public static bool HasRules => Linked && _getRuleOptions != null;

        /// <summary>
        /// A null or failed answer gives an empty array, so callers can loop without a null check.
        /// </summary>
        public static string[] GetRuleOptions()
            => Call(() => _getRuleOptions) as string[] ?? new string[0];

        private static object Call(Func<System.Reflection.MethodInfo> member, params object[] args)
        {
            // Reading Linked runs Look first, so the member lambda below reads its field only
            // after the lookup has filled it; a MethodInfo passed directly would be taken before
            // that.
            if (!Linked) return null;
            var method = member();
            if (method == null) return null;
            // The API members are static, so the target is null; errors are logged and turned into
            // null.
            try { return method.Invoke(null, args); }
            catch (Exception e) { Log.Failure("Calling Ship Customizer (" + method.Name + ")", e); return null; }
        }
    }
}
