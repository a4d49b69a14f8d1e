// Plain stand-in for Photon's client library types (ExitGames.Client.Photon), written from the plug-in's calls;
// not Photon's code.
using System.Collections.Generic;

namespace ExitGames.Client.Photon
{
    // Dictionary semantics, except that the indexer answers null for a missing key.
    public class Hashtable : Dictionary<object, object>
    {
        public Hashtable()
        {
        }

        public Hashtable(int x) : base(x)
        {
        }

        public new object this[object key]
        {
            // A null key gives null in this stub, unlike Photon's Hashtable, which throws
            // ArgumentNullException.
            get => key != null && TryGetValue(key, out var value) ? value : null;
            set => base[key] = value;
        }

        public object Clone()
        {
            var copy = new Hashtable(Count);
            foreach (var pair in this) copy.Add(pair.Key, pair.Value);
            return copy;
        }

        public override string ToString()
        {
            var parts = new List<string>();
            foreach (var pair in this) parts.Add(pair.Key + "=" + pair.Value);
            return "{" + string.Join(", ", parts) + "}";
        }
    }

    public class EventData
    {
        public const byte SenderKey = 254;
        public const byte CustomDataKey = 245;

        public byte Code;
        public readonly Dictionary<byte, object> Parameters = new Dictionary<byte, object>();

        public object this[byte key]
        {
            get => Parameters.TryGetValue(key, out var value) ? value : null;
            set => Parameters[key] = value;
        }

        public int Sender
        {
            get => this[SenderKey] is int actor ? actor : -1;
            set => this[SenderKey] = value;
        }

        public object CustomData
        {
            get => this[CustomDataKey];
            set => this[CustomDataKey] = value;
        }

        public override string ToString() => "Event " + Code + " from " + Sender;
    }

    public enum DeliveryMode : byte
    {
        Unreliable = 0,
        Reliable = 1,
        UnreliableUnsequenced = 2,
        ReliableUnsequenced = 3,
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions { DeliveryMode = DeliveryMode.Reliable };
        public static readonly SendOptions SendUnreliable = new SendOptions { DeliveryMode = DeliveryMode.Unreliable };

        public DeliveryMode DeliveryMode;
        public bool Encrypt;
        public byte Channel;

        public bool Reliability => DeliveryMode == DeliveryMode.Reliable || DeliveryMode == DeliveryMode.ReliableUnsequenced;
    }
}
