// Plain stand-in for the game's rooms and air (Gameplay.Atmosphere), written from the plug-in's
// calls; not the game's code.
using System.Collections.Generic;
using Gameplay.SpacePlatforms;
using UnityEngine;

namespace Gameplay.Atmosphere
{
    public enum ColliderType
    {
        None,
        BoxCollider,
    }

    // A room of a ship (or the space around it): a box with doorways to other rooms.
    public class Room : MonoBehaviour
    {
        public bool InSpace;
        public ColliderType ColliderType = ColliderType.BoxCollider;
        public Vector3 Center;
        public Vector3 Size = Vector3.one;
        public RoomCollection RoomCollection;
        public List<RoomPortal> PortalConnections = new List<RoomPortal>();

        // Where each doorway meets this room, in the doorway's own space.
        public Dictionary<RoomPortal, Vector3> PortalConnectionPoints = new Dictionary<RoomPortal, Vector3>();

        private void Awake()
        {
            if (RoomCollection == null)
            {
                RoomCollection = GetComponentInParent<RoomCollection>();
            }
        }

        // The nearest point of the room's box to a world point.
        public Vector3 ClosestPoint(Vector3 point)
        {
            Vector3 local = transform.InverseTransformPoint(point) - Center;
            Vector3 half = Size * 0.5f;
            local.x = Mathf.Clamp(local.x, -half.x, half.x);
            local.y = Mathf.Clamp(local.y, -half.y, half.y);
            local.z = Mathf.Clamp(local.z, -half.z, half.z);
            return transform.TransformPoint(local + Center);
        }
    }

    // A doorway between rooms; Opening runs from 0 (shut) to 1 (open).
    public class RoomPortal : MonoBehaviour
    {
        public List<Room> RoomConnections = new List<Room>();
        public float Opening;
        public float RoomConnectRadius = 1f;
    }

    // All rooms of one ship, tied to the platform the ship moves with.
    public class RoomCollection : MonoBehaviour
    {
        // The collections in the scene, for finding the room a point is in.
        private static readonly List<RoomCollection> live = new List<RoomCollection>();

        public List<Room> Rooms = new List<Room>();
        public SpacePlatform ConnectedSpacePlatform;

        // The room whose box holds a point (its nearest point is the point itself, to a millimetre), of any
        // collection; null in open space.
        internal static Room RoomAt(Vector3 point)
        {
            Vector3 nearest = Vector3.zero;
            foreach (RoomCollection collection in live)
            {
                foreach (Room room in collection.Rooms)
                {
                    if (collection.RoomSphereIntersect(room, point, 0.001f, ref nearest))
                    {
                        return room;
                    }
                }
            }
            return null;
        }

        // The rooms' extent, in the collection's local space.
        public Bounds Bounds
        {
            get
            {
                bool any = false;
                Bounds bounds = new Bounds(Vector3.zero, Vector3.zero);
                foreach (Room room in Rooms)
                {
                    if (room == null)
                    {
                        continue;
                    }
                    Vector3 centre = transform.InverseTransformPoint(room.transform.TransformPoint(room.Center));
                    Bounds one = new Bounds(centre, room.Size);
                    if (any)
                    {
                        bounds.Encapsulate(one);
                    }
                    else
                    {
                        bounds = one;
                        any = true;
                    }
                }
                return bounds;
            }
        }

        private void Awake()
        {
            live.Add(this);
            if (ConnectedSpacePlatform == null)
            {
                ConnectedSpacePlatform = GetComponentInParent<SpacePlatform>();
            }
            foreach (Room room in GetComponentsInChildren<Room>(true))
            {
                if (!Rooms.Contains(room))
                {
                    Rooms.Add(room);
                }
                room.RoomCollection = this;
            }
        }

        private void OnDestroy()
        {
            live.Remove(this);
        }

        // Whether a sphere meets the room; hit gets the room's nearest point.
        public bool RoomSphereIntersect(Room room, Vector3 point, float radius, ref Vector3 hit)
        {
            if (room == null)
            {
                return false;
            }
            hit = room.ClosestPoint(point);
            return (hit - point).sqrMagnitude <= radius * radius;
        }

        // A component that serves the whole collection, on it or around it.
        public T FindRoomCollectionMonoBehaviour<T>() where T : MonoBehaviour
        {
            T found = GetComponent<T>();
            if (found == null)
            {
                found = GetComponentInParent<T>();
            }
            if (found == null)
            {
                found = GetComponentInChildren<T>(true);
            }
            return found;
        }
    }

    public struct AtmosphereValues
    {
        public float Pressure;
        public float Oxygen;
        public float Temperature;
    }

    // Values kept per key, reachable by index as well.
    public class KeyedValues<TKey, TValue>
    {
        private readonly List<TKey> keys = new List<TKey>();
        private readonly List<TValue> values = new List<TValue>();

        public int Count => keys.Count;

        public int IndexOfKey(TKey key) => keys.IndexOf(key);

        public TValue GetElementAt(int index) => values[index];

        public void SetElementAt(int index, TValue value)
        {
            values[index] = value;
        }

        public void Add(TKey key, TValue value)
        {
            keys.Add(key);
            values.Add(value);
        }
    }

    // The air of every room of a collection.
    public class Atmosphere : MonoBehaviour
    {
        public KeyedValues<Room, AtmosphereValues> RoomAtmospheres = new KeyedValues<Room, AtmosphereValues>();
    }

    // A point whose room (and so its air) is looked up as it moves.
    public class RoomPoint : MonoBehaviour
    {
        public Room Room { get; set; }
    }
}
