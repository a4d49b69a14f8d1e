/*
 * Works out the fleet roster as plain list operations on RosterSeat objects. Callers pass the seat
 * list, the slots of ships still alive and a tick-count time; the methods change seats in place
 * and report whether anything changed. Arrive and Leave handle joins and departures, ShipLost
 * takes a crew out, ExpireHolds and DropGone age the seats of absent players, and FillSeats moves
 * waiting players into free seats. Crews turns the list into the per-actor CrewEntry map. In team
 * matches slot parity is tied to the team: even slots belong to team 0 and odd slots to team 1.
 */
using System.Collections.Generic;
using System.Linq;

namespace VoidCrewFleet
{
    /// <summary>
    /// The fleet's seat assignment as decisions over in-memory values: teams, ship slots, held seats of absent
    /// players and the queue of waiting ones.
    /// </summary>
    /// <remarks>
    /// A seat is one crewmate on one ship. An absent player keeps his seat, marked away, until its hold expires
    /// (<see cref="ExpireHolds"/>); a waiting seat of an absent player is erased once its hold is up
    /// (<see cref="DropGone"/>). Within a team the ship with the fewest seated players fills first, lowest slot
    /// winning a tie, and no ship seats more than <see cref="MaxCrew"/>.
    /// </remarks>
    internal static class RosterRules
    {
        /// <summary>
        /// The most seated players a ship may carry, passed as the limit to SmallestCrew.
        /// </summary>
        private const int MaxCrew = 8;

        /// <summary>
        /// Milliseconds between two Environment.TickCount readings; the subtraction wraps along with the clock.
        /// </summary>
        public static int Elapsed(int now, int then)
            => now - then;

        /// <summary>
        /// Away players whose hold has not expired still count towards the balance; expired,
        /// waiting and dead seats do not.
        /// </summary>
        public static int Active(IEnumerable<RosterSeat> seats, int team)
            => seats.Count(s => s.Team == team && s.State == CrewState.Playing && !s.Expired);

        /// <summary>
        /// Counts by ship slot with the same rule, so waiting and dead seats never take up space.
        /// </summary>
        private static int CrewOf(IEnumerable<RosterSeat> seats, int slot)
            => seats.Count(s => s.Slot == slot && s.State == CrewState.Playing && !s.Expired);

        /// <summary>Whether the team may take one more player: it is not ahead of the other team, and one of its ships has a free seat.</summary>
        public static bool HasPlace(IEnumerable<RosterSeat> seats, int team, IList<int> aliveSlots, RosterSeat except = null)
        {
            // Any team but 0 or 1 is refused, so -1 never has a place.
            if (team != 0 && team != 1) return false;

            // Leaving out the seat being placed keeps his own seat from counting against him.
            List<RosterSeat> others = seats.Where(s => s != except).ToList();
            // A team may draw level with the other team but not pass it: at 3 against 3 team 0 may
            // take a fourth player, and at 4 against 3 it may not.
            if (Active(others, team) > Active(others, 1 - team)) return false;

            return SmallestCrew(others, aliveSlots, true, team, MaxCrew) >= 0;
        }

        /// <summary>Held seats of absent players are marked expired once the hold is up.</summary>
        public static bool ExpireHolds(List<RosterSeat> seats, int now, int holdMs)
        {
            bool changed = false;
            foreach (RosterSeat seat in seats)
            {
                // Only playing seats that are away and still held are aged; dead and waiting seats
                // never expire here.
                if (!seat.Away || seat.Expired || seat.State != CrewState.Playing) continue;
                // For example, with holdMs 60000, a seat away for 61000 ms is marked expired.
                if (Elapsed(now, seat.AwaySince) < holdMs) continue;

                seat.Expired = true;
                changed = true;
            }
            return changed;
        }

        /// <summary>Seats of departed waiting players whose grace period is up are erased for good.</summary>
        public static bool DropGone(List<RosterSeat> seats, int now, int holdMs)
        {
            bool dropped = false;
            // The loop runs backwards so that RemoveAt does not skip the seat after a removed one.
            for (int i = seats.Count - 1; i >= 0; i--)
            {
                RosterSeat seat = seats[i];
                // Only waiting seats are erased; the seats of absent playing and dead players stay
                // in the list.
                if (seat.Away && seat.State == CrewState.Waiting && Elapsed(now, seat.AwaySince) >= holdMs)
                {
                    seats.RemoveAt(i);
                    dropped = true;
                }
            }
            return dropped;
        }

        /// <summary>Seats currently held for crew that are still away and whose hold has not expired.</summary>
        public static int Held(IList<RosterSeat> seats, int team)
        {
            int held = 0;
            for (int i = 0; i < seats.Count; i++)
            {
                RosterSeat seat = seats[i];
                if (seat.Team == team && seat.Away && !seat.Expired && seat.State == CrewState.Playing) held++;
            }
            return held;
        }

        /// <summary>
        /// The alive slot whose ship carries the fewest seated players, fewer than <paramref name="limit"/>.
        /// Team matches keep to the slots of <paramref name="team"/> when <paramref name="teamMatch"/> is set.
        /// </summary>
        public static int SmallestCrew(IEnumerable<RosterSeat> seats, IList<int> aliveSlots, bool teamMatch, int team, int limit = int.MaxValue)
        {
            // Returns -1 when every candidate ship is at the limit or no slot matches the team.
            int best = -1;
            int bestCount = int.MaxValue;
            foreach (int slot in aliveSlots)
            {
                // Team 0 takes even slots and team 1 takes odd slots.
                if (teamMatch && slot % 2 != team) continue;

                int count = CrewOf(seats, slot);
                // The strict less-than keeps the earliest slot in aliveSlots on a tie; for
                // example, counts 2, 1, 1 pick the second slot.
                if (count < limit && count < bestCount)
                {
                    best = slot;
                    bestCount = count;
                }
            }
            return best;
        }

        // ---- seat assignment ----

        private static bool Seat(List<RosterSeat> seats, RosterSeat seat, IList<int> aliveSlots, bool teamMatch)
        {
            // The seat itself is left out of the count, so it does not take room from its own
            // slot.
            List<RosterSeat> others = seats.Where(s => s != seat).ToList();
            // A seat keeps its slot when that ship is alive and the slot fits its team; an
            // unexpired hold keeps it even on a full ship, while an expired one needs room there.
            // Otherwise its team's smallest crew is taken.
            bool keeps = seat.Slot >= 0 && aliveSlots.Contains(seat.Slot)
                      && (!teamMatch || seat.Slot % 2 == seat.Team)
                      && (!seat.Expired || CrewOf(others, seat.Slot) < MaxCrew);
            int slot = keeps ? seat.Slot : SmallestCrew(others, aliveSlots, teamMatch, seat.Team, MaxCrew);
            if (slot < 0) return false;

            // Reached only on success; on failure the seat is left unchanged.
            seat.Slot = slot;
            seat.State = CrewState.Playing;
            seat.Expired = false;
            return true;
        }

        /// <summary>
        /// The team a seatless player joins: the one that has room; when both have, the one with fewer active
        /// players, team 0 on a tie; -1 when neither has.
        /// </summary>
        private static int BestTeam(List<RosterSeat> seats, IList<int> aliveSlots, RosterSeat except)
        {
            bool red = HasPlace(seats, 0, aliveSlots, except);
            bool blue = HasPlace(seats, 1, aliveSlots, except);
            if (red && blue)
            {
                var others = seats.Where(s => s != except);
                // For example, 3 active on team 0 and 2 on team 1 gives 1, and 2 against 2 gives
                // 0.
                return Active(others, 1) < Active(others, 0) ? 1 : 0;
            }
            return red ? 0 : blue ? 1 : -1;
        }

        private static bool AnyWaiting(List<RosterSeat> seats, RosterSeat except)
            => seats.Any(s => s != except && !s.Away && s.State == CrewState.Waiting);

        /// <summary>A present waiting player who could be seated now.</summary>
        private static bool CouldPlay(List<RosterSeat> seats, RosterSeat seat, IList<int> aliveSlots)
        {
            if (seat.Away || seat.State != CrewState.Waiting) return false;
            // A teamless seat qualifies if either team could take him; a seat with a team
            // qualifies only if that team has a place.
            return seat.Team < 0 ? BestTeam(seats, aliveSlots, seat) >= 0 : HasPlace(seats, seat.Team, aliveSlots, seat);
        }

        /// <summary>
        /// The present player of that team who has been waiting the longest; <paramref name="team"/> of -1 asks
        /// for players without a team. Only present players compete.
        /// </summary>
        private static RosterSeat LongestWaiting(List<RosterSeat> seats, int team, int now)
        {
            RosterSeat chosen = null;
            int chosenAge = 0;
            foreach (RosterSeat seat in seats)
            {
                if (seat.Away || seat.State != CrewState.Waiting) continue;
                // With team -1 only teamless seats match; otherwise only seats of that team.
                if (team < 0 ? seat.Team >= 0 : seat.Team != team) continue;

                int age = Elapsed(now, seat.WaitingSince);
                // The strict greater-than keeps the earlier seat in the list when two ages are
                // equal.
                if (chosen == null || age > chosenAge)
                {
                    chosen = seat;
                    chosenAge = age;
                }
            }
            return chosen;
        }

        /// <summary>
        /// A player joining or coming back. A present player only has his actor and name refreshed. A new player
        /// is seated when nobody waits before him, otherwise he waits; without teams he plays on team 0. A returning
        /// player retakes his held seat; an expired one only while nobody waits for it, else he waits again.
        /// </summary>
        public static RosterSeat Arrive(List<RosterSeat> seats, string id, int actor, string name, IList<int> aliveSlots, bool teamMatch, int now)
        {
            RosterSeat seat = seats.FirstOrDefault(s => s.Id == id);
            // A present player announcing himself again keeps his team, slot and state.
            if (seat != null && !seat.Away)
            {
                seat.Actor = actor;
                seat.Name = name;
                return seat;
            }

            if (seat == null)
            {
                // A new seat starts waiting, with no team or slot and its wait clock at now, so a
                // seat left waiting below is queued by arrival time.
                seat = new RosterSeat { Id = id, Actor = actor, Name = name, Team = -1, Slot = -1, State = CrewState.Waiting, WaitingSince = now };
                seats.Add(seat);

                if (!teamMatch)
                {
                    seat.Team = 0;
                    // Without teams the newcomer is seated only while no present player waits; if
                    // Seat finds no ship, he stays waiting on team 0.
                    if (!AnyWaiting(seats, seat)) Seat(seats, seat, aliveSlots, false);

                    return seat;
                }

                // A joiner waits his turn while an earlier waiter could still be seated.
                if (seats.Any(s => s != seat && CouldPlay(seats, s, aliveSlots))) return seat;

                int joinTeam = BestTeam(seats, aliveSlots, seat);
                // When neither team can take him, he stays waiting without a team until FillSeats
                // places him.
                if (joinTeam < 0) return seat;

                seat.Team = joinTeam;
                // If no ship of the chosen team has a seat, the team is dropped again so that he
                // waits without a team.
                if (!Seat(seats, seat, aliveSlots, true)) { seat.Team = -1; }
                return seat;
            }

            // Away with a held seat: he is back.
            seat.Actor = actor;
            seat.Name = name;
            seat.Away = false;

            // Dead and waiting seats come back as they were.
            if (seat.State == CrewState.Dead || seat.State == CrewState.Waiting) return seat;

            if (!teamMatch)
            {
                // An expired seat is retaken only while nobody is waiting.
                if (!seat.Expired || !AnyWaiting(seats, seat))
                    if (Seat(seats, seat, aliveSlots, false)) return seat;

                // Otherwise he rejoins the queue with a fresh wait time, behind everyone already
                // waiting.
                seat.State = CrewState.Waiting;
                seat.Slot = -1;
                seat.Expired = false;
                seat.WaitingSince = now;
                return seat;
            }

            // A held seat is retaken; an expired one only when no teammate waits and the team has room.
            bool settled = !seat.Expired;
            // Any present waiting teammate counts, however long he has waited.
            bool olderWaiter = seats.Any(s => s != seat && !s.Away && s.State == CrewState.Waiting && s.Team == seat.Team);

            // An unexpired hold is retaken without the balance check in HasPlace.
            if (settled || (seat.Team >= 0 && !olderWaiter && HasPlace(seats, seat.Team, aliveSlots, seat)))
            {
                if (Seat(seats, seat, aliveSlots, true)) return seat;

                // No ship of his team has room left.
                seat.State = CrewState.Dead;
                seat.Expired = false;
                return seat;
            }

            seat.State = CrewState.Waiting;
            seat.Slot = -1;
            seat.Expired = false;
            seat.WaitingSince = now;
            return seat;
        }

        /// <summary>
        /// A player left: his seat is kept for him, marked away from <paramref name="now"/>.
        /// </summary>
        public static void Leave(List<RosterSeat> seats, string id, int now)
        {
            RosterSeat seat = seats.FirstOrDefault(s => s.Id == id);
            // Unknown ids and players already away are ignored, so a second leave does not reset
            // AwaySince.
            if (seat == null || seat.Away) return;

            seat.Away = true;
            seat.AwaySince = now;
        }

        /// <summary>
        /// A ship was lost: every player seated on it is out.
        /// </summary>
        public static void ShipLost(List<RosterSeat> seats, int slot)
        {
            foreach (RosterSeat seat in seats)
                if (seat.Slot == slot && seat.State == CrewState.Playing) seat.State = CrewState.Dead;
        }

        /// <summary>
        /// Seats waiting players in order of how long they have waited: first those of each team while the team
        /// has room, then those without a team on whichever team takes them. Returns whether anything changed.
        /// </summary>
        public static bool FillSeats(List<RosterSeat> seats, IList<int> aliveSlots, int now, bool teamMatch = true)
        {
            bool filled = false;

            if (!teamMatch)
            {
                // Without teams only team 0 waiters are tried, oldest first, and the loop ends at
                // the first one Seat cannot place, because he would be picked again.
                for (RosterSeat seat = LongestWaiting(seats, 0, now); seat != null && Seat(seats, seat, aliveSlots, false); seat = LongestWaiting(seats, 0, now))
                    filled = true;

                return filled;
            }

            // Each team's queue stops at its first waiter who cannot be taken; team 0 fills before
            // team 1, and HasPlace's balance rule limits how far it goes.
            for (int team = 0; team < 2; team++)
                for (RosterSeat seat = LongestWaiting(seats, team, now); seat != null && HasPlace(seats, team, aliveSlots, seat) && Seat(seats, seat, aliveSlots, true);
                     seat = LongestWaiting(seats, team, now))
                    filled = true;

            // Teamless waiters are placed last, each on BestTeam's choice, and the first who fits
            // nowhere ends the pass.
            for (RosterSeat seat = LongestWaiting(seats, -1, now); seat != null; seat = LongestWaiting(seats, -1, now))
            {
                int team = BestTeam(seats, aliveSlots, seat);
                if (team < 0) break;

                seat.Team = team;
                if (!Seat(seats, seat, aliveSlots, true)) { seat.Team = -1; break; }
                filled = true;
            }

            return filled;
        }

        /// <summary>The present players' seats as crew entries by actor; a waiting player has no slot.</summary>
        public static Dictionary<int, CrewEntry> Crews(IEnumerable<RosterSeat> seats)
        {
            var crews = new Dictionary<int, CrewEntry>();
            // The map is keyed by actor, so of two present seats with the same actor only the
            // later one is kept.
            foreach (RosterSeat seat in seats)
            {
                // Away seats are left out, held ones included.
                if (seat.Away) continue;

                crews[seat.Actor] = new CrewEntry
                {
                    Actor = seat.Actor,
                    Team = seat.Team,
                    Slot = seat.State == CrewState.Waiting ? -1 : seat.Slot,
                    State = seat.State
                };
            }
            return crews;
        }
    }
}
