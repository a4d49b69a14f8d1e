/*
 * A mutable record of one player, changed in place by RosterRules; Clone makes a shallow copy and
 * ToString gives a compact one-line description.
 */
namespace VoidCrewFleet
{
    /// <summary>
    /// One player's seat in the fleet roster: his team, his ship slot and whether he is playing, waiting or out.
    /// </summary>
    internal sealed class RosterSeat
    {
        public string Id;
        public string Name;
        public int Actor;
        public int Team;
        public int Slot;
        public CrewState State;
        public bool Away;
        /// <summary>
        /// AwaySince and WaitingSince are tick-count times that are compared only through
        /// RosterRules.Elapsed.
        /// </summary>
        public int AwaySince;
        public bool Expired;
        public int WaitingSince;

        public RosterSeat Clone()
        {
            return (RosterSeat)MemberwiseClone();
        }

        public override string ToString()
        {
            return Id + "(" + Actor + "):" + Team + "/" + Slot + "/" + State
                   + (Away ? "/away" : "") + (Expired ? "/expired" : "");
        }
    }
}
