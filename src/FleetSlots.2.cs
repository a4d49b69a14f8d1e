using System;
using System.Collections.Generic;
using System.Linq;
using ResourceAssets;
using UnityEngine;

namespace VoidCrewFleet
{
    /// <summary>
    /// Which slot a ship takes when one session flies several ships, which team a slot is on, and
    /// which ship types and default loadouts there are.
    /// </summary>
    internal static class FleetSlots
    {
        /// <summary>
        /// Six slots are three ships per team across two teams.
        /// </summary>
        public const int MaxSlots = 6;
        public const int MaxCoopShips = 3;

        /// <summary>Ships per team in PvP.</summary>
        public const int MaxShipsPerTeam = 3;
        public const int MaxCrewPerShip = 8;

        // ---- Teams ------------------------------------------------------------------------------
        // Slots alternate between the teams: slot 0 -> A1, slot 1 -> B1, slot 2 -> A2, slot 3 -> B2 ...
        //   team = slot % 2, and the number within the team is slot / 2 + 1.

        /// <summary>PvP team of a slot; 0 outside a team match, -1 for no slot.</summary>
        public static int TeamOf(int slot, bool teamMatch) { return slot < 0 ? -1 : (teamMatch ? slot % 2 : 0); }

        /// <summary>
        /// Outside a team match the number is just slot + 1, e.g. slot 2 is ship 3; in a team match
        /// slot 2 is A2.
        /// </summary>
        public static int NumberInTeam(int slot, bool teamMatch) { return teamMatch ? slot / 2 + 1 : slot + 1; }
        /// <summary>
        /// This is the inverse of the team numbering, e.g. team 1, number 2 gives slot 3.
        /// </summary>
        public static int SlotOf(int team, int numberInTeam) { return (numberInTeam - 1) * 2 + team; }

        /// <summary>"A1" or "B2", or "SHIP 3" outside PvP.</summary>
        public static string Name(int slot, bool teamMatch)
        {
            if (slot < 0) return "NO SHIP";
            // e.g. slot 3 in a team match reads "<team B name> 2"; outside one it reads "SHIP 4".
            return teamMatch ? PvpTeams.TeamName(slot % 2) + " " + (slot / 2 + 1) : "SHIP " + (slot + 1);
        }

        /// <summary>The slots of one team: every other slot, starting from the team's own.</summary>
        public static IEnumerable<int> SlotsOfTeam(int team, int slots)
        {
            // e.g. team 1 with 6 slots yields 1, 3 and 5.
            for (int slot = team; slot < slots; slot += 2) yield return slot;
        }

        // ---- Ship types ---------------------------------------------------------------------------

        /// <summary>
        /// The ship types in the container's ship list that have at least one loadout, in that list's order.
        /// </summary>
        private static List<GUIDUnion> _types;
        public static List<GUIDUnion> Types
        {
            get
            {
                // An empty result is never cached, so a call made before assets load retries
                // later.
                if (_types != null && _types.Count > 0) return _types;
                List<GUIDUnion> listed = new List<GUIDUnion>();
                try
                {
                    ShipLoadoutDataContainer c = Container;
                    HashSet<GUIDUnion> withLoadout = new HashSet<GUIDUnion>();
                    foreach (ShipLoadoutDataDef def in c.AssetDescriptions)
                    {
                        GUIDUnion type = TypeOf(def);
                        // Only entries whose reference ship is already resolvable count as having
                        // a loadout.
                        if (!type.IsNull) withLoadout.Add(type);
                    }
                    if (c.Ships != null)
                    {
                        foreach (MonoBehaviourRef ship in c.Ships)
                        {
                            // Duplicate ship entries in the container list keep only their first
                            // position.
                            if (ship != null && !ship.IsNull && withLoadout.Contains(ship.AssetGuid) && !listed.Contains(ship.AssetGuid)) listed.Add(ship.AssetGuid);
                        }
                    }
                }
                catch (Exception e) { VoidCrewFleet.Log.Failure("Listing the ship types", e); }
                // Cached only once there is something in it, so a later asker tries again.
                if (listed.Count > 0) _types = listed;
                return listed;
            }
        }

        private static ShipLoadoutDataContainer Container { get { return ResourceAssetContainer<ShipLoadoutDataContainer, ShipLoadoutData, ShipLoadoutDataDef>.Instance; } }

        /// <summary>The type of a catalogue entry, or "no type" when it cannot be worked out yet.</summary>
        public static GUIDUnion TypeOf(ShipLoadoutDataDef def)
        {
            // A def whose asset chain is not loaded yet reads as no type, so it is left out rather
            // than guessed.
            try { return def != null && def.Asset != null && def.Asset.ShipLoadout != null && def.Asset.ShipLoadout.ReferenceShip != null ? def.ShipGuid : GUIDUnion.Empty(); }
            catch { return GUIDUnion.Empty(); }
        }

        public static string TypeName(GUIDUnion type)
        {
            if (type.IsNull) return "ANY SHIP";
            try
            {
                // The game's own name for the type, from the default loadout's context card.
                ShipLoadoutDataDef def = DefaultLoadout(type);
                Client.Player.Interactions.ContextInfo card = def == null ? null : def.ShipContextInfo;
                string name = card != null ? card.HeaderText : null;
                // The result is upper-cased with the given prefix removed.
                if (!string.IsNullOrEmpty(name)) return name.Replace("METEM ", "").ToUpperInvariant();
            }
            catch { }
            return "SHIP TYPE";
        }

        private static readonly Dictionary<GUIDUnion, ShipLoadoutDataDef> Defaults = new Dictionary<GUIDUnion, ShipLoadoutDataDef>();

        /// <summary>
        /// A type's default loadout: the customizer's when it names one of this type, else the container's
        /// default when it is of this type, else the listed loadout of this type with the lowest rank
        /// requirement, else the first of this type in the catalogue. Remembered once found.
        /// </summary>
        public static ShipLoadoutDataDef DefaultLoadout(GUIDUnion type)
        {
            if (type.IsNull) return null;
            ShipLoadoutDataDef remembered;
            // Only successful lookups are remembered; a miss is retried on the next call.
            if (Defaults.TryGetValue(type, out remembered) && remembered != null) return remembered;

            ShipLoadoutDataDef linked = CustomizerLink.GetDefaultLoadout(type);
            // A customizer loadout of another type is ignored, not trusted.
            if (linked != null && TypeOf(linked) == type) { Defaults[type] = linked; return linked; }

            ShipLoadoutDataDef found = null;
            try
            {
                ShipLoadoutDataContainer c = Container;
                ShipLoadoutDataDef containerDefault = null;
                try { containerDefault = c.GetDefault(); }
                catch { }
                if (containerDefault != null && TypeOf(containerDefault) == type)
                {
                    found = containerDefault;
                }
                else
                {
                    // The loadouts the terminal lists, unlocked and locked alike.
                    List<ShipLoadoutDataDef> terminal = new List<ShipLoadoutDataDef>();
                    try
                    {
                        terminal.AddRange(c.GetUnlockedShipDefinitionsFromHighestRankPlayer());
                        terminal.AddRange(c.GetLockedShipDefinitionsFromHighestRankPlayer());
                    }
                    catch (Exception ex) { VoidCrewFleet.Log.Verbose("Could not read which loadouts the terminal lists: " + ex.Message); }
                    // Locked loadouts compete too; loadouts without an unlock sort last at
                    // int.MaxValue, and ties keep terminal order.
                    found = terminal.Where(def => TypeOf(def) == type).OrderBy(RankRequirement).FirstOrDefault();
                    if (found == null)
                    {
                        foreach (ShipLoadoutDataDef d in c.AssetDescriptions) if (TypeOf(d) == type) { found = d; break; }
                    }
                }
            }
            catch (Exception e) { VoidCrewFleet.Log.Failure("Finding a ship type's default loadout", e); }
            if (found != null) Defaults[type] = found;
            return found;
        }

        /// <summary>Next type in the cycle - or, when <paramref name="allowAny"/> is set, one extra step of "anything goes", which is GUIDUnion.Empty.</summary>
        public static GUIDUnion NextType(GUIDUnion type, bool allowAny)
        {
            List<GUIDUnion> types = Types;
            // With no types loaded, only "anything goes" can be returned, even if allowAny is
            // false.
            if (types.Count == 0) return GUIDUnion.Empty();
            int index = type.IsNull ? -1 : types.IndexOf(type);
            // An unknown type also restarts the cycle at the first type.
            if (index < 0) return types[0];                   // "anything goes" -> the first type
            if (index + 1 < types.Count) return types[index + 1];
            return allowAny ? GUIDUnion.Empty() : types[0];   // last type -> anything goes, if allowed
        }

        /// <summary>The rank a loadout needs before the game will let it be flown, or a large number when it has no unlock.</summary>
        private static int RankRequirement(ShipLoadoutDataDef def)
        {
            try
            {
                UnlockItemDef unlock = ResourceAssetContainer<UnlockContainer, UnityEngine.Object, UnlockItemDef>.Instance.GetAssetDefById(def.AssetGuid, false);
                return unlock != null ? unlock.UnlockOptions.RankRequirement : int.MaxValue;
            }
            catch { return int.MaxValue; }
        }
        /// <summary>
        /// The default type for a team's N-th ship: the container's default type first, then the other
        /// types in order; past the last type the cycle wraps.
        /// </summary>
        public static GUIDUnion DefaultTeamType(int numberInTeam)
        {
            List<GUIDUnion> types = new List<GUIDUnion>(Types);
            if (types.Count == 0) return GUIDUnion.Empty();
            // The container's default type leads when present, then every other type, wrapping past the end.
            try
            {
                GUIDUnion first = TypeOf(Container.GetDefault());
                // The default type is moved to the front only if it is among the listed types.
                if (!first.IsNull && types.Remove(first)) types.Insert(0, first);
            }
            catch { }
            // e.g. with 2 types, team ships 1, 2, 3 get types 0, 1, 0; numbers below 1 act as 1.
            int index = Mathf.Max(0, numberInTeam - 1) % types.Count;
            return types[index];
        }
    }
}
