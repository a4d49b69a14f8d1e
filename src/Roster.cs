using System;
using System.Collections.Generic;
using System.Linq;

namespace VoidCrewFleet;

// The whole seating decision as data in, decision out: anyone can be moved around and checked
// without the game, a Photon connection or a room.
internal sealed class RosterSeat
{
    public string Id;
    public string Name;
    public int Actor;

    // -1 until a team is chosen.
    public int Team;

    // -1 while waiting.
    public int Slot;

    public CrewState State;

    // True while the player is away and the seat is held for them.
    public bool Away;

    // When, if Away.
    public long AwaySince;

    // The grace is over: nothing of this player is held any more.
    public bool Expired;
    public long WaitingSince; // when they started waiting - the order the next seat opening uses

    public RosterSeat Clone() { return (RosterSeat)MemberwiseClone(); }

    public override string ToString()
    {
        return Id + "(" + Actor.ToString() + "):" + Team.ToString() + "/" + Slot.ToString() + "/"
            + State.ToString() + (Away ? "/away" : "") + (Expired ? "/expired" : "");
    }
}

internal static class RosterRules
{
    /// <summary>
    /// Counts seats that take a body on the team: playing or dead, and not expired. Waiting and
    /// expired seats leave room.
    /// </summary>
    public static int Occupied(IEnumerable<RosterSeat> seats, int team)
    {
        return seats.Count(s =>
            s.Team == team && !s.Expired && (s.State == CrewState.Dead || s.State == CrewState.Playing));
    }

    public static int FreeSeats(IEnumerable<RosterSeat> seats, int team, int seatsPerTeam)
    {
        // Never below 0, even if more seats are occupied than the team has.
        return Math.Max(0, seatsPerTeam - Occupied(seats, team));
    }

    // Flip the expired flag on held seats whose clock has run out. True if anything changed.
    public static bool ExpireHolds(List<RosterSeat> seats, long now, long holdMs)
    {
        bool changed = false;
        foreach (var seat in seats)
        {
            // Only playing seats expire; a dead seat held for an away player stays.
            if (seat.Away && !seat.Expired && seat.State == CrewState.Playing
                && now - seat.AwaySince >= holdMs)
            {
                seat.Expired = true;
                changed = true;
            }
        }
        return changed;
    }

    // Seats still held for a team's away players who were playing.
    public static int Held(IEnumerable<RosterSeat> seats, int team)
    {
        return seats.Count(s => s.Team == team && s.Away && !s.Expired && s.State == CrewState.Playing);
    }

    // The alive slot with the fewest playing seats; in a team match only the team's own slots count.
    public static int SmallestCrew(
        IEnumerable<RosterSeat> seats, IList<int> aliveSlots, bool teamMatch, int team)
    {
        int best = -1, bestCount = int.MaxValue;
        foreach (var slot in aliveSlots)
        {
            // Slots alternate between teams: even slots are team 0, odd slots team 1.
            if (teamMatch && slot % 2 != team)
            {
                continue;
            }
            int count = seats.Count(s => s.Slot == slot && s.State == CrewState.Playing && !s.Expired);
            // Strictly fewer, so on a tie the first slot in aliveSlots wins. Returns -1 if no slot
            // fits.
            if (count < bestCount)
            {
                best = slot;
                bestCount = count;
            }
        }
        return best;
    }

    private static bool Seat(
        List<RosterSeat> seats, RosterSeat seat, IList<int> aliveSlots, bool teamMatch)
    {
        // The seat's own slot is kept while it is alive and on its team; otherwise the smallest
        // crew, not counting this seat.
        int slot = seat.Slot >= 0 && aliveSlots.Contains(seat.Slot)
            && (!teamMatch || seat.Slot % 2 == seat.Team)
            ? seat.Slot : SmallestCrew(seats.Where(s => s != seat), aliveSlots, teamMatch, seat.Team);
        if (slot < 0)
        {
            return false;
        }
        seat.Slot = slot;
        seat.State = CrewState.Playing;
        seat.Expired = false;
        return true;
    }

    public static RosterSeat Arrive(
        List<RosterSeat> seats,
        string id, int actor, string name,
        IList<int> aliveSlots, bool teamMatch, int seatsPerTeam, long now)
    {
        var seat = seats.FirstOrDefault(s => s.Id == id);
        // Same id arriving while present: only actor and name change, state and order stay.
        if (seat != null && !seat.Away)
        {
            // A refresh of a seat that is still there: it must not reorder them in the roster.
            seat.Actor = actor;
            seat.Name = name;
            return seat;
        }

        if (seat == null)
        {
            seat = new RosterSeat
            {
                Id = id, Actor = actor, Name = name, Team = -1, Slot = -1,
                State = CrewState.Waiting, WaitingSince = now,
            };
            seats.Add(seat);
            if (!teamMatch)
            {
                // Without teams everyone is on team 0.
                seat.Team = 0;
                if (!Seat(seats, seat, aliveSlots, false))
                {
                    seat.State = CrewState.Waiting;
                }
                return seat;
            }

            // A team with free seats; the one with the smaller crew when both have room.
            int free0 = RosterRules.FreeSeats(seats, 0, seatsPerTeam);
            int free1 = RosterRules.FreeSeats(seats, 1, seatsPerTeam);
            int team = -1;
            if (free0 > 0 && free1 > 0)
            {
                // Ties go to team 0; team 1 is taken only with strictly fewer bodies.
                team = RosterRules.Occupied(seats, 1) < RosterRules.Occupied(seats, 0) ? 1 : 0;
            }
            else if (free0 > 0)
            {
                team = 0;
            }
            else if (free1 > 0)
            {
                team = 1;
            }
            if (team >= 0)
            {
                seat.Team = team;
                if (Seat(seats, seat, aliveSlots, true))
                {
                    return seat;
                }
            }
            // No open slot this time: they wait, keeping the team they are waiting for.
            seat.Team = team;
            seat.State = CrewState.Waiting;
            return seat;
        }

        // A seat held for them during the grace.
        seat.Actor = actor;
        seat.Name = name;
        seat.Away = false;
        if (seat.State == CrewState.Dead)
        {
            // A dead returner keeps the dead seat and watches.
            return seat; // nothing to play
        }

        if (!teamMatch)
        {
            if (!Seat(seats, seat, aliveSlots, false))
            {
                seat.State = CrewState.Waiting;
            }
            return seat;
        }

        // Their seat while it is still held, or their own team while it has a free body; otherwise
        // they wait.
        if ((seat.State == CrewState.Playing && !seat.Expired)
            || (seat.Team >= 0 && RosterRules.FreeSeats(
                seats.Where(s => s != seat), seat.Team, seatsPerTeam) > 0))
        {
            if (Seat(seats, seat, aliveSlots, true))
            {
                return seat;
            }
            // Room was theirs but no ship slot is alive, so they count as dead rather than
            // waiting.
            seat.State = CrewState.Dead;
            seat.Expired = false;
            return seat;
        }
        seat.State = CrewState.Waiting;
        seat.Slot = -1;
        seat.Expired = false;
        // A returner who has to wait goes to the back of the queue.
        seat.WaitingSince = now;
        return seat;
    }

    public static void Leave(List<RosterSeat> seats, string id, long now)
    {
        var seat = seats.FirstOrDefault(s => s.Id == id);
        // A second leave does not restart the grace clock.
        if (seat == null || seat.Away)
        {
            return;
        }
        seat.Away = true;
        seat.AwaySince = now;
    }

    public static void ShipLost(List<RosterSeat> seats, int slot)
    {
        foreach (var seat in seats)
        {
            if (seat.Slot == slot && seat.State == CrewState.Playing)
            {
                // Waiting and dead seats on that slot are left as they are.
                seat.State = CrewState.Dead;
            }
        }
    }

    // Seats waiting players team by team, longest waiting first: those waiting for the team, then
    // those with no team.
    public static bool FillSeats(
        List<RosterSeat> seats, IList<int> aliveSlots, int seatsPerTeam)
    {
        bool changed = false;
        for (int team = 0; team < 2; team++)
        {
            while (RosterRules.FreeSeats(seats, team, seatsPerTeam) > 0)
            {
                // Away players are never seated; those waiting for this team come before those
                // with no team.
                var seat = seats
                                   .Where(s => !s.Away && s.State == CrewState.Waiting && s.Team == team)
                                   .OrderBy(s => s.WaitingSince)
                                   .FirstOrDefault()
                               ?? seats
                                   .Where(s => !s.Away && s.State == CrewState.Waiting && s.Team < 0)
                                   .OrderBy(s => s.WaitingSince)
                                   .FirstOrDefault();
                if (seat == null)
                {
                    break;
                }
                int prev = seat.Team;
                seat.Team = team;
                if (Seat(seats, seat, aliveSlots, true))
                {
                    changed = true;
                    continue;
                }
                // No slot for this team: the seat keeps its old team and filling of this team
                // stops.
                seat.Team = prev;
                break;
            }
        }
        return changed;
    }

    public static Dictionary<int, CrewEntry> Crews(IEnumerable<RosterSeat> seats)
    {
        var d = new Dictionary<int, CrewEntry>();
        foreach (var seat in seats)
        {
            // Away players have no entry; a later seat with the same actor replaces an earlier
            // one.
            if (!seat.Away)
            {
                d[seat.Actor] = new CrewEntry
                {
                    Actor = seat.Actor, Team = seat.Team,
                    Slot = seat.State == CrewState.Waiting ? -1 : seat.Slot,
                    State = seat.State,
                };
            }
        }
        return d;
    }
}
