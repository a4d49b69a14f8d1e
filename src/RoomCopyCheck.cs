/*
 * Holds the timing state of one key for RoomChoices.PutBack, which calls PutBack each pass with
 * whether the room copy differs, when the value was last written and whether the key is held now.
 */
namespace VoidCrewFleet
{
    /// <summary>
    /// Decides when one value should be written to the room again: its room copy has to differ for
    /// <see cref="LastingSeconds"/>, and not within <see cref="EchoSeconds"/> of the last write
    /// (<see cref="NoEchoSeconds"/> while that write has not been seen in the room) or of the last time it was held.
    /// </summary>
    internal sealed class RoomCopyCheck
    {
        public const float EchoSeconds = 3f;
        public const float LastingSeconds = 1f;
        public const float NoEchoSeconds = 20f;

        private bool _differs;
        private float _differsSince;
        private bool _echoed;
        private float _heldAt = float.NegativeInfinity;
        private float _write = float.NaN;

        public bool PutBack(bool differs, float writtenAt, float now, bool held)
        {
            // A changed write time means a new write that has not yet been seen in the room.
            if (writtenAt != _write)
            {
                _write = writtenAt;
                _echoed = false;
            }

            if (!differs) _echoed = true;
            if (held) _heldAt = now;

            // For example, after a write at 10 s that the room never showed, put-back is blocked
            // until 30 s; once the room has matched it, only until 13 s.
            if (!differs || now - writtenAt < (_echoed ? EchoSeconds : NoEchoSeconds) || now - _heldAt < EchoSeconds)
            {
                _differs = false;
                return false;
            }

            // The first differing call after the blocks only starts the clock; a put-back needs a
            // later call at least LastingSeconds on.
            if (!_differs)
            {
                _differs = true;
                _differsSince = now;
                return false;
            }

            if (now - _differsSince < LastingSeconds) return false;

            _differs = false;
            return true;
        }
    }
}
