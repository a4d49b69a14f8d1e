/*
 * Keeps this client's chosen value per room key and the time it last wrote it, and reports which
 * keys should be written to the room again. Adopt and Write record choices. PutBack compares each
 * choice with the room's copy through a RoomCopyCheck per key and renews the write time of the
 * keys it returns.
 */
using System;
using System.Collections.Generic;

namespace VoidCrewFleet
{
    /// <summary>
    /// Values this client chose for a room, remembered with the time they were written, so that a value the room
    /// lost can be written again.
    /// </summary>
    internal sealed class RoomChoices
    {
        public string Room { get; private set; }

        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        private readonly Dictionary<string, float> _writtenAt = new Dictionary<string, float>();
        private readonly Dictionary<string, RoomCopyCheck> _checks = new Dictionary<string, RoomCopyCheck>();
        private readonly List<string> _putBack = new List<string>();

        public void Forget()
        {
            // _putBack is not cleared here, because every PutBack clears it first.
            Room = null;
            _values.Clear();
            _writtenAt.Clear();
            _checks.Clear();
        }

        /// <summary>Starts over for a room, taking the room's current values as the chosen ones.</summary>
        public void Adopt(string room, IEnumerable<string> keys, Func<string, object> roomValue, float now)
        {
            Forget();
            Room = room;
            foreach (string key in keys)
            {
                _values[key] = roomValue(key);
                _writtenAt[key] = now;
            }
        }

        public void Write(string key, object value, float now)
        {
            _values[key] = value;
            _writtenAt[key] = now;
        }

        public bool Knows(string key)
        {
            return _values.ContainsKey(key);
        }

        public bool TryGet(string key, out object value)
        {
            // A key stored with a null value reads as absent here, while Knows still reports it.
            return _values.TryGetValue(key, out value) && value != null;
        }

        public object Value(string key)
        {
            return _values.TryGetValue(key, out object value) ? value : null;
        }

        /// <summary>
        /// The keys whose room copy has stayed different from the chosen value long enough to be written again;
        /// their write time is renewed. The returned list is reused by the next call.
        /// </summary>
        public List<string> PutBack(Func<string, object> roomValue, float now, bool held)
        {
            _putBack.Clear();
            foreach (KeyValuePair<string, object> pair in _values)
            {
                if (!_checks.TryGetValue(pair.Key, out RoomCopyCheck check))
                    _checks[pair.Key] = check = new RoomCopyCheck();

                // The static Equals handles null on either side and compares boxed values by
                // value.
                if (check.PutBack(!Equals(roomValue(pair.Key), pair.Value), _writtenAt[pair.Key], now, held))
                    _putBack.Add(pair.Key);
            }

            foreach (string key in _putBack)
                _writtenAt[key] = now;

            return _putBack;
        }
    }
}
