/*
 * Scales a count by a fleet-size multiplier and back, where Unscaled adds the change in scaled
 * value to the original count and snaps it when it is nearly whole.
 */
using System;
using System.Linq;
using CG.Game.Player;
using CG.Game.SpaceTime;
using CG.Game.Spaceships;
using CG.Space;
using Client.Utils;
using UnityEngine;

namespace VoidCrewFleet
{
    internal static class SpawnBudget
    {
        // The multiplier for a fleet of this many ships: twoShips for two ships, and as much
        // again for each ship above that.
        public static float Multiplier(float twoShips, int ships) { return (float)(1.0 + (twoShips - 1.0) * (Math.Max(2, ships) - 1)); }

        public static float Scaled(float count, float multiplier)
        {
            // A multiplier of zero or less leaves the count as it is. With 2.5, a count of 10
            // becomes 4.
            return multiplier > 0f ? (float)((double)count / multiplier) : count;
        }

        // Part of a number that is out by less than this is taken to be whole.
        public const double WholeTolerance = 0.01;

        // The count plus what the scaling added, rounded when that is within WholeTolerance
        // of a whole number.
        public static float Unscaled(float count, float scaledBefore, float scaledAfter)
        {
            double added = (double)scaledAfter - scaledBefore;
            double rounded = Math.Round(added);
            // With scaledBefore 4 and scaledAfter 6.996, added is 2.996. That is 0.004 from 3,
            // under the tolerance, so a count of 10 becomes 13.
            if (Math.Abs(added - rounded) < WholeTolerance) added = rounded;
            return (float)(count + added);
        }
    }
}
