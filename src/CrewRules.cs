using System;
using System.Collections.Generic;
using System.Linq;

namespace VoidCrewFleet
{
    /// <summary>
    /// One player's place in the crews: Actor ties it to a player, Slot is their ship.
    /// </summary>
    internal struct CrewEntry
    {
        public int Actor;
        /// <summary>
        /// The side they are playing for, where the match is decided by teams.
        /// </summary>
        public int Team;
        public int Slot;
        /// <summary>
        /// What has happened to them since; playing unless something has. A dead player's
        /// slot still names their ship, so this tells them apart from one still playing.
        /// </summary>
        public CrewState State;

        /// <summary>
        /// Dead and every other state besides Playing count as spectators.
        /// </summary>
        public bool IsSpectator { get { return State != CrewState.Playing; } }

        /// <summary>
        /// An entry for a player who is playing on the given ship and side.
        /// </summary>
        public static CrewEntry Play(int actor, int team, int slot)
        {
            return new CrewEntry { Actor = actor, Team = team, Slot = slot, State = CrewState.Playing };
        }

        public override string ToString()
        {
            return Actor + ":" + Team + "/" + Slot + (State == CrewState.Playing ? "" : "/" + State);
        }
    }

    /// <summary>
    /// The rules for who crews which ship, kept free of Unity and Photon.
    /// </summary>
    internal static class CrewRules
    {
        /// <summary>
        /// Most players any one ship takes.
        /// </summary>
        public const int MaxCrew = 8;

        /// <summary>
        /// In a team match, slot parity gives the side (0 or 1); otherwise every ship is on
        /// side 0. -1 for no slot.
        /// </summary>
        public static int TeamOf(int slot, bool teamMatch)
        {
            // For example, slot 3 is side 1 in a team match and side 0 otherwise.
            return slot < 0 ? -1 : (teamMatch ? slot % 2 : 0);
        }

        /// <summary>
        /// The ships of one side; every ship when the match is not decided by teams.
        /// </summary>
        public static List<int> SlotsOfTeam(int team, int ships, bool teamMatch)
        {
            var slots = new List<int>();
            for (int slot = 0; slot < ships; slot++)
                if (!teamMatch || slot % 2 == team) slots.Add(slot);
            return slots;
        }

        /// <summary>
        /// How many of the given players are playing on the ship, not counting
        /// <paramref name="except"/>: the asker's own entry may be one that is being replaced,
        /// and must not stand in their way.
        /// </summary>
        public static int CrewOf(IDictionary<int, CrewEntry> crews, ICollection<int> players,
            int slot, int except = int.MinValue)
        {
            int n = 0;
            foreach (var entry in crews.Values)
                if (entry.Actor != except && !entry.IsSpectator && entry.Slot == slot
                    && players.Contains(entry.Actor))
                    n++;
            return n;
        }

        /// <summary>
        /// How many of a team's listed players there are, the same way CrewOf counts a
        /// ship's; players who are not playing count only with <paramref name="withSpectators"/>.
        /// </summary>
        public static int TeamSize(IDictionary<int, CrewEntry> crews, ICollection<int> players,
            int team, bool withSpectators, int except = int.MinValue)
        {
            int n = 0;
            foreach (var entry in crews.Values)
                if (entry.Actor != except && entry.Team == team && players.Contains(entry.Actor)
                    && (entry.State == CrewState.Playing || withSpectators))
                    n++;
            return n;
        }

        /// <summary>
        /// Most players one team may have: ceil(players/2), at least one.
        /// </summary>
        public static int MaxPerTeam(int players)
        {
            // For example, 5 players give 3, and 0 players still give 1.
            return Math.Max(1, (players + 1) / 2);
        }

        /// <summary>
        /// Most players one ship may take: an equal share of everyone, ceil(players/ships),
        /// never more than MaxCrew. In a team match each ship's share is taken of its team's
        /// even share rather than of all players.
        /// </summary>
        public static int MaxPerShip(int players, int ships, bool teamMatch)
        {
            if (ships < 1) return MaxCrew;
            if (!teamMatch)
                return Math.Min(MaxCrew, Math.Max(1, (players + ships - 1) / ships));
            // A team match with odd ships gives team 0 one more ship than this. For example, 3
            // ships give 1, so the cap per ship is taken as if each side had one ship.
            int perTeam = Math.Max(1, ships / 2);
            // For example, 7 players on 4 ships: the team max is 4, split over 2 ships, gives 2
            // per ship.
            return Math.Min(MaxCrew, Math.Max(1, (MaxPerTeam(players) + perTeam - 1) / perTeam));
        }

        /// <summary>
        /// Why a player may not join a ship, or null if they may: the ship must exist, its
        /// crew must stay even, and in a team match so must the teams.
        /// </summary>
        public static string CanJoin(IDictionary<int, CrewEntry> crews, ICollection<int> players,
            int actor, int slot, int ships, bool teamMatch, Func<int, string> shipName, Func<int, string> teamName)
        {
            if (slot < 0 || slot >= ships)
                return "That ship isn't in this mission.";

            int crew = MaxPerShip(players.Count, ships, teamMatch);
            // The player's own entry is left out, so moving or picking again never counts against
            // themselves.
            if (CrewOf(crews, players, slot, except: actor) >= crew)
                return shipName(slot) + " is full: crews stay even (" + crew + (crew == 1 ? " player" : " players") + " each). Pick another ship.";

            if (teamMatch)
            {
                int team = TeamOf(slot, true);
                // Spectators count here, so a dead player's side stays full.
                if (TeamSize(crews, players, team, true, except: actor) >= MaxPerTeam(players.Count))
                    return teamName(team) + " is full: teams stay even. Pick a " + teamName(1 - team) + " ship, or ask the host to move someone.";
            }
            return null;
        }

        public static int SmallestCrew(IDictionary<int, CrewEntry> crews, ICollection<int> players, IEnumerable<int> slots)
        {
            int best = -1, bestCount = int.MaxValue;
            foreach (int slot in slots)
            {
                int count = CrewOf(crews, players, slot, int.MinValue);
                // The first slot wins ties, and -1 means no slots were given.
                if (count < bestCount) { best = slot; bestCount = count; }
            }
            return best;
        }

        /// <summary>
        /// Which side needs a player more right now: whichever team is smaller, with ties
        /// going to team 0.
        /// </summary>
        public static int SmallerTeam(IDictionary<int, CrewEntry> crews, ICollection<int> players)
        {
            int zero = TeamSize(crews, players, 0, true, int.MinValue);
            int one = TeamSize(crews, players, 1, true, int.MinValue);
            return one < zero ? 1 : 0;
        }

        /// <summary>
        /// Where one player should go right now: in a team match, the given team's side, or
        /// the smaller side when none is given. Within a side, the smallest crew wins.
        /// </summary>
        public static int PlaceFor(IDictionary<int, CrewEntry> crews, ICollection<int> players,
            ICollection<int> aliveSlots, bool teamMatch, int team = -1)
        {
            if (teamMatch)
            {
                if (team < 0) team = SmallerTeam(crews, players);
                // -1 results when the side has no live ship; callers must check for it.
                return SmallestCrew(crews, players, aliveSlots.Where(s => s % 2 == team));
            }
            return SmallestCrew(crews, players, aliveSlots);
        }

        /// <summary>
        /// Gives every listed player a place in the crews, keeping picks that still stand:
        /// those of spectators and those naming a ship that is still alive. Everyone else is
        /// placed on their own side if they have one, otherwise wherever there is room.
        /// </summary>
        public static Dictionary<int, CrewEntry> PlaceEveryone(
            IDictionary<int, CrewEntry> picks, IList<int> players, ICollection<int> aliveSlots, bool teamMatch)
        {
            var result = new Dictionary<int, CrewEntry>();

            foreach (int actor in players)
            {
                // A spectator's entry is kept as it is, even when their slot's ship is gone, so
                // dead players are not placed again.
                if (picks.TryGetValue(actor, out var pick) && (pick.IsSpectator || (pick.Slot >= 0 && aliveSlots.Contains(pick.Slot))))
                    result[actor] = pick;
            }

            // The rest, each taking the smallest crew. Lowest actor first, so every client
            // computes the same answer.
            foreach (int actor in players.OrderBy(a => a))
            {
                if (result.ContainsKey(actor)) continue;
                int team = teamMatch && picks.TryGetValue(actor, out var pick) && pick.Team >= 0 ? pick.Team : -1;
                int slot = PlaceFor(result, players, aliveSlots, teamMatch, team);
                // Their own side has nowhere, but the game still has a ship: someone must go there.
                if (slot < 0 && team >= 0) slot = PlaceFor(result, players, aliveSlots, false);
                if (slot >= 0) result[actor] = CrewEntry.Play(actor, TeamOf(slot, teamMatch), slot);
            }
            return result;
        }

        /// <summary>
        /// Why a team match's crews are not ready, or null if they are: everyone has picked a
        /// ship, the teams differ by one at most, and every ship has between one player and
        /// MaxCrew.
        /// </summary>
        public static string CheckTeams(IDictionary<int, CrewEntry> crews, ICollection<int> players,
            int ships, Func<int, string> shipName)
        {
            // A spectator, or an entry naming a ship out of range, counts as not having picked
            // yet.
            int asking = players.Count(a => !crews.ContainsKey(a) || crews[a].IsSpectator || crews[a].Slot < 0 || crews[a].Slot >= ships);
            if (asking > 0)
                return asking + (asking == 1 ? " player hasn't" : " players haven't") + " picked a ship yet.";

            // Here only playing members are counted, unlike in CanJoin, which counts spectators
            // too.
            int zero = TeamSize(crews, players, 0, false);
            int one = TeamSize(crews, players, 1, false);
            if (Math.Abs(zero - one) > 1)
                return "The teams are " + zero + " against " + one + "; they may differ by one at most.";

            for (int slot = 0; slot < ships; slot++)
            {
                int size = CrewOf(crews, players, slot);
                if (size == 0)
                    return shipName(slot) + " has no crew yet: every ship needs at least one player.";
                if (size > MaxCrew)
                    return shipName(slot) + " has " + size + " players; a ship takes " + MaxCrew + " at most.";
            }
            return null;
        }

        /// <summary>
        /// Why the crews are not ready, or null if they are: everyone has picked a ship, no
        /// ship has more than MaxCrew, and, when there are at least as many players as ships,
        /// every ship has someone.
        /// </summary>
        public static string CheckCrews(IDictionary<int, CrewEntry> crews, ICollection<int> players,
            int ships, Func<int, string> shipName)
        {
            int asking = players.Count(a => !crews.ContainsKey(a) || crews[a].IsSpectator || crews[a].Slot < 0 || crews[a].Slot >= ships);
            if (asking > 0)
                return asking + (asking == 1 ? " player hasn't" : " players haven't") + " picked a ship yet.";

            for (int slot = 0; slot < ships; slot++)
            {
                int size = CrewOf(crews, players, slot);
                // Fewer players than ships may leave ships empty, but never with players sitting
                // out.
                if (size == 0 && players.Count >= ships)
                    return shipName(slot) + " has no crew yet: every ship needs at least one player.";
                if (size > MaxCrew)
                    return shipName(slot) + " has " + size + " players; a ship takes " + MaxCrew + " at most.";
            }
            return null;
        }

        /// <summary>
        /// Every ship with nobody playing on it, in order.
        /// </summary>
        public static List<int> EmptyShips(IDictionary<int, CrewEntry> crews, ICollection<int> players, int ships)
        {
            var empty = new List<int>();
            for (int slot = 0; slot < ships; slot++)
                if (CrewOf(crews, players, slot, int.MinValue) == 0) empty.Add(slot);
            return empty;
        }

        /// <summary>
        /// Places everyone, then evens the teams out (in a team match) and the crews within
        /// each side, moving the latest-joined player of the largest crew each time.
        /// </summary>
        public static Dictionary<int, CrewEntry> Balance(IDictionary<int, CrewEntry> picks,
            IList<int> players, int ships, bool teamMatch)
        {
            var slots = new List<int>();
            for (int i = 0; i < ships; i++) slots.Add(i);
            var result = PlaceEveryone(picks, players, slots, teamMatch);

            // One shared guard caps all moves across both loops at 64, so uneven input cannot loop
            // forever.
            int guard = 64;
            if (teamMatch)
            {
                while (guard-- > 0)
                {
                    int zero = TeamSize(result, players, 0, false), one = TeamSize(result, players, 1, false);
                    if (Math.Abs(zero - one) <= 1) break;
                    // The larger side gives a player up from its largest crew.
                    int from = zero <= one ? 1 : 0;
                    int donor = LargestCrew(result, players, SlotsOfTeam(from, ships, true));
                    int taker = SmallestCrew(result, players, SlotsOfTeam(1 - from, ships, true));
                    if (!MoveLatest(result, players, donor, taker, true)) break;
                }
            }

            for (int team = 0; team < (teamMatch ? 2 : 1); team++)
            {
                var side = SlotsOfTeam(team, ships, teamMatch);
                while (guard-- > 0)
                {
                    int donor = LargestCrew(result, players, side);
                    int taker = SmallestCrew(result, players, side);
                    if (donor < 0 || taker < 0) break;
                    // A difference of one or less counts as balanced. Moving one player at a time
                    // then never swaps a crew back and forth.
                    if (CrewOf(result, players, donor, int.MinValue) - CrewOf(result, players, taker, int.MinValue) <= 1
                        || !MoveLatest(result, players, donor, taker, teamMatch))
                        break;
                }
            }
            return result;
        }

        private static int LargestCrew(IDictionary<int, CrewEntry> crews, ICollection<int> players, IEnumerable<int> slots)
        {
            int best = -1, bestCount = -1;
            foreach (int slot in slots)
            {
                int count = CrewOf(crews, players, slot, int.MinValue);
                if (count > bestCount) { best = slot; bestCount = count; }
            }
            return best;
        }

        private static bool MoveLatest(IDictionary<int, CrewEntry> crews, ICollection<int> players, int from, int to, bool teamMatch)
        {
            if (from < 0 || to < 0 || from == to) return false;
            int latest = int.MinValue;
            foreach (var entry in crews.Values)
                if (!entry.IsSpectator && entry.Slot == from && players.Contains(entry.Actor) && entry.Actor > latest) latest = entry.Actor;
            if (latest == int.MinValue) return false;
            crews[latest] = CrewEntry.Play(latest, TeamOf(to, teamMatch), to);
            return true;
        }

        /// <summary>
        /// When a ship is lost, everyone still playing on it is marked dead, keeping their
        /// side and the lost ship's slot.
        /// </summary>
        public static Dictionary<int, CrewEntry> LoseShip(IDictionary<int, CrewEntry> crews, int lostSlot)
        {
            // A copy is returned; the given dictionary is never changed.
            var result = new Dictionary<int, CrewEntry>(crews);
            foreach (var pick in crews.Values)
                if (pick.Slot == lostSlot && !pick.IsSpectator)
                    result[pick.Actor] = new CrewEntry { Actor = pick.Actor, Team = pick.Team, Slot = lostSlot, State = CrewState.Dead };
            return result;
        }
    }
}
