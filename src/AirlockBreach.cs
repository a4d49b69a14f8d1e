namespace VoidCrewFleet
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using CG.Client.Ship;
    using CG.Client.Ship.Views;
    using CG.Ship.Hull;
    using FMODUnity;
    using Gameplay;
    using Gameplay.Atmosphere;
    using Photon.Pun;
    using UnityEngine;

    /// <summary>
    /// Blows an enemy airlock open. It forces both doors open past the safety, keeps them open
    /// while the chamber vents, and then hands the airlock back to its normal rules.
    /// </summary>
    internal static class AirlockBreach
    {
        private const float VentRate = 0.35f;

        private const string BeepEvent = "event:/SFX/Metem/Metem_Mine_SlowBeep";
        private const string BlastEvent = "event:/SFX/Defects/Explosions/Defect_ExplosionNormal";

        /// <summary>While true the door event handlers ignore the safety and lock-out, for the holder's own calls.</summary>
        public static bool Bypass { get; private set; }

        private static bool _beepBroken;
        private static Color? _red;
        private static GameObject _blastTemplate;
        private static bool _blastLooked;

        public static AirlockDoor Door(CG.Client.Ship.Airlock airlock, AirlockDoorType type)
        {
            if (airlock == null || airlock.airlockDoors == null)
            {
                return null;
            }

            foreach (AirlockDoor door in airlock.airlockDoors)
            {
                if (door != null && door.airlockDoorType == type)
                {
                    return door;
                }
            }

            return null;
        }

        /// <summary>Takes the safety off and opens both doors. Returns whether the safety was on.</summary>
        public static bool ForceOpen(CG.Client.Ship.Airlock airlock)
        {
            bool hadSafety = airlock.IsSafetyEnabled;
            Bypass = true;
            try
            {
                airlock.SetDoorSafety(false);
                airlock.SetDoorOpen(AirlockDoorType.Outer, true);
                airlock.SetDoorOpen(AirlockDoorType.Inner, true);
            }
            finally
            {
                Bypass = false;
            }

            // The blast takes the chamber's air at once.
            Room chamber = Chamber(airlock);
            if (chamber != null)
            {
                SetAir(chamber, 0f);
            }

            return hadSafety;
        }

        /// <summary>
        /// Re-opens any door that has closed, past the safety, and lets the air of the chamber and
        /// every room open to it fall as it would after venting for the given time.
        /// </summary>
        public static void KeepOpen(CG.Client.Ship.Airlock airlock, float seconds)
        {
            Bypass = true;
            try
            {
                if (airlock.IsSafetyEnabled)
                {
                    airlock.SetDoorSafety(false);
                }

                foreach (AirlockDoor door in airlock.airlockDoors)
                {
                    if (door != null && !door.IsOpen)
                    {
                        airlock.SetDoorOpen(door.airlockDoorType, true);
                    }
                }
            }
            finally
            {
                Bypass = false;
            }

            // The share of air left after venting for 'seconds'.
            float keep = Mathf.Exp(-VentRate * seconds);
            foreach (Room room in OpenRooms(Chamber(airlock)))
            {
                SetAir(room, keep);
            }
        }

        /// <summary>Puts the door safety back as it was.</summary>
        public static void Release(CG.Client.Ship.Airlock airlock, bool safety)
        {
            Bypass = true;
            try
            {
                airlock.SetDoorSafety(safety);
            }
            finally
            {
                Bypass = false;
            }
        }

        /// <summary>The airlock's own room: the one the outer door opens onto that is not space.</summary>
        private static Room Chamber(CG.Client.Ship.Airlock airlock)
        {
            AirlockDoor outer = Door(airlock, AirlockDoorType.Outer);
            RoomPortal portal = outer != null ? outer.Portal : null;
            if (portal == null || portal.RoomConnections == null)
            {
                return null;
            }

            foreach (Room candidate in portal.RoomConnections)
            {
                if (candidate != null && !candidate.InSpace)
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>The chamber and every room reachable through doors that are actually open.</summary>
        private static List<Room> OpenRooms(Room chamber)
        {
            List<Room> rooms = new List<Room>();
            if (chamber == null)
            {
                return rooms;
            }

            HashSet<Room> seen = new HashSet<Room> { chamber };
            Queue<Room> queue = new Queue<Room>();
            queue.Enqueue(chamber);
            while (queue.Count > 0)
            {
                Room room = queue.Dequeue();
                rooms.Add(room);
                if (room.PortalConnections == null)
                {
                    continue;
                }

                foreach (RoomPortal portal in room.PortalConnections)
                {
                    if (portal == null || portal.Opening <= 0.01f || portal.RoomConnections == null)
                    {
                        continue;
                    }

                    foreach (Room other in portal.RoomConnections)
                    {
                        if (other != null && !other.InSpace && seen.Add(other))
                        {
                            queue.Enqueue(other);
                        }
                    }
                }
            }

            return rooms;
        }

        /// <summary>Scales a room's pressure and oxygen by 'keep'.</summary>
        private static void SetAir(Room room, float keep)
        {
            Atmosphere atmosphere = room.RoomCollection != null
                ? room.RoomCollection.FindRoomCollectionMonoBehaviour<Atmosphere>()
                : null;
            if (atmosphere == null || atmosphere.RoomAtmospheres == null)
            {
                return;
            }

            int index = atmosphere.RoomAtmospheres.IndexOfKey(room);
            if (index < 0)
            {
                return;
            }

            AtmosphereValues values = atmosphere.RoomAtmospheres.GetElementAt(index);
            values.Pressure *= keep;
            values.Oxygen *= keep;
            atmosphere.RoomAtmospheres.SetElementAt(index, values);
        }

        /// <summary>The chamber's air and how many rooms it is still linked to, for the log.</summary>
        public static string DescribeAir(CG.Client.Ship.Airlock airlock)
        {
            Room chamber = Chamber(airlock);
            if (chamber == null)
            {
                return "no chamber";
            }

            Atmosphere atmosphere = chamber.RoomCollection != null
                ? chamber.RoomCollection.FindRoomCollectionMonoBehaviour<Atmosphere>()
                : null;
            int index = atmosphere != null ? atmosphere.RoomAtmospheres.IndexOfKey(chamber) : -1;
            if (index < 0)
            {
                return "no air data";
            }

            AtmosphereValues values = atmosphere.RoomAtmospheres.GetElementAt(index);
            List<Room> open = OpenRooms(chamber);
            float meanPressure = 0f;
            foreach (Room room in open)
            {
                int roomIndex = atmosphere.RoomAtmospheres.IndexOfKey(room);
                if (roomIndex >= 0)
                {
                    meanPressure += atmosphere.RoomAtmospheres.GetElementAt(roomIndex).Pressure;
                }
            }

            return "chamber pressure " + values.Pressure.ToString("0.00") + ", oxygen "
                + values.Oxygen.ToString("0.00") + "; " + open.Count + " rooms open to it, mean pressure "
                + (open.Count > 0 ? meanPressure / open.Count : 0f).ToString("0.00");
        }

        /// <summary>
        /// Where the door's face is, and which way is outward, in world space. Outward is the side
        /// on which the space room's connection point for the door's portal lies.
        /// </summary>
        public static bool DoorFace(AirlockDoor door, out Vector3 point, out Vector3 outward)
        {
            RoomPortal portal = door.Portal;
            Vector3 doorPoint = portal != null ? portal.transform.position
                : door.transform.position + door.transform.up * 1.7f;
            outward = door.transform.forward;
            if (portal != null && portal.RoomConnections != null)
            {
                foreach (Room room in portal.RoomConnections)
                {
                    if (room == null || !room.InSpace)
                    {
                        continue;
                    }

                    if (room.PortalConnectionPoints == null
                        || !room.PortalConnectionPoints.TryGetValue(portal, out Vector3 spacePoint))
                    {
                        continue;
                    }

                    if (Vector3.Dot(portal.transform.TransformPoint(spacePoint) - doorPoint, outward) < 0f)
                    {
                        outward = -outward;
                    }

                    break;
                }
            }

            point = doorPoint + outward * 0.15f;

            // Sit on the door's own surface where a ray from outside hits it.
            float best = float.MaxValue;
            foreach (RaycastHit hit in Physics.RaycastAll(doorPoint + outward * 2f - door.transform.up * VentRate,
                -outward, 2.5f, 1 << 27, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider == null || !hit.collider.transform.IsChildOf(door.transform))
                {
                    continue;
                }

                if (hit.distance < best)
                {
                    best = hit.distance;
                    point = hit.point;
                }
            }

            return true;
        }

        /// <summary>The game's red, at full strength. Read off a ship's diode, so it is the game's exact shade.</summary>
        public static Color Red
        {
            get
            {
                if (_red.HasValue)
                {
                    return _red.Value;
                }

                Color red = new Color(1f, 0.05f, 0.02f) * 8f;
                bool settled = false;
                try
                {
                    foreach (CG.Space.PlayerControlledShip ship in FleetShips.All)
                    {
                        foreach (Diode diode in ship.GetComponentsInChildren<Diode>(true))
                        {
                            DiodeSetting diodeSetting = DiodeSettingField != null ? DiodeSettingField.GetValue(diode) as DiodeSetting : null;
                            if (diodeSetting != null)
                            {
                                red = diodeSetting.GetColorCode(DiodeSetting.ColorState.HighPitchRed);
                                break;
                            }
                        }

                        settled = true;
                        break;
                    }
                }
                catch
                {
                }

                if (settled)
                {
                    _red = red;
                }

                return red;
            }
        }

        public static void PlayBeep(GameObject at)
        {
            if (_beepBroken || at == null)
            {
                return;
            }

            try
            {
                RuntimeManager.PlayOneShotAttached(BeepEvent, at);
            }
            catch (Exception e)
            {
                _beepBroken = true;
                Log.Warn("Breaching charge: no fuse beep (" + e.Message + ").");
            }
        }

        /// <summary>
        /// Plays the blast: a copy of a ship's own demolition damage volume where one is found,
        /// otherwise an explosion sound and a knock to the local player if close by.
        /// </summary>
        public static void PlayBlast(Vector3 position, Quaternion rotation, Transform parent)
        {
            try
            {
                GameObject template = BlastTemplate();
                if (template != null)
                {
                    GameObject blast = UnityEngine.Object.Instantiate(template, position, rotation, parent);
                    blast.name = "VCF_BreachBlast";
                    blast.SetActive(true);
                    UnityEngine.Object.Destroy(blast, 6f);
                    return;
                }

                RuntimeManager.PlayOneShot(BlastEvent, position);
                CG.Game.Player.LocalPlayer player = CG.Game.Player.LocalPlayer.Instance;
                if (player != null && !player.IsDead && Vector3.Distance(player.transform.position, position) < 4f)
                {
                    PvpPunch.TakePunch(player, position, 0.25f);
                }
            }
            catch (Exception e)
            {
                Log.Failure("Playing a breaching charge's blast", e);
            }
        }

        private static GameObject BlastTemplate()
        {
            if (_blastTemplate != null || _blastLooked)
            {
                return _blastTemplate;
            }

            foreach (CG.Space.PlayerControlledShip ship in FleetShips.All)
            {
                // The physical demolition damage volume that switches itself off after a while.
                foreach (PlayerDamageVolumeTrigger volume in ship.GetComponentsInChildren<PlayerDamageVolumeTrigger>(true))
                {
                    string name = volume.name;
                    if (name.IndexOf("DemolishDamage", StringComparison.OrdinalIgnoreCase) >= 0
                        && name.IndexOf("Physical", StringComparison.OrdinalIgnoreCase) >= 0
                        && volume.GetComponent<DisableSelfTimer>() != null)
                    {
                        _blastTemplate = volume.gameObject;
                        break;
                    }
                }

                if (_blastTemplate != null)
                {
                    break;
                }
            }

            _blastLooked = FleetShips.All.Count > 0;
            if (_blastLooked)
            {
                Log.Verbose("Breaching charge blast: " + (_blastTemplate != null ? _blastTemplate.name : "none found, using a sound only"));
            }

            return _blastTemplate;
        }

        public static void Forget()
        {
            _blastTemplate = null;
            _blastLooked = false;
            _red = null;
        }

        private static readonly FieldInfo DiodeSettingField = GameMember.Field(typeof(Diode), "setting");
    }
}
