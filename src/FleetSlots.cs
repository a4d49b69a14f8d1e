/*
 * Maps slot numbers to teams and display names, and keeps a process-wide catalogue of ship types
 * built from the game's loadout container. Types gives the hangar-ordered list. Known resolves
 * which type a slot flies and caches the answer until the hub revision, session plan or spawned
 * ship changes. Names come from TypeName, which reads the header of the loadout that
 * DefaultLoadout picks. DefaultLoadout prefers a customizer's pick over the game's own. All caches
 * are static and shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ResourceAssets;

namespace VoidCrewFleet
{
    /// <summary>Slot arithmetic (up to 6 slots, ships paired by parity) and the ship-type catalogue.</summary>
    internal static class FleetSlots
    {
        public const int MaxSlots = 6;
        public const int MaxCoopShips = 3;
        public const int MaxShipsPerTeam = 3;

        /// <summary>
        /// In a team match, even slots are team 0 and odd slots team 1 (slot 3 → team 1). Outside
        /// one, every slot is team 0. A negative slot means no ship and gives -1.
        /// </summary>
        public static int TeamOf(int slot, bool teamMatch)
        {
            if (slot < 0) return -1;
            return teamMatch ? slot % 2 : 0;
        }

        /// <summary>
        /// Worked example: slot 3 in a team match gives team 1's name plus " 2" (3 / 2 + 1).
        /// Outside a team match, slot 3 gives "SHIP 4".
        /// </summary>
        public static string Name(int slot, bool teamMatch)
        {
            if (slot < 0) return "NO SHIP";
            if (!teamMatch) return "SHIP " + (slot + 1);
            return PvpTeams.TeamName(slot % 2) + " " + (slot / 2 + 1);
        }

        public static System.Collections.Generic.IEnumerable<int> SlotsOfTeam(int team, int slots)
        {
            // Starts at the team's parity and steps by two, so team 1 with 6 slots yields 1, 3, 5,
            // and team 0 with 5 slots yields 0, 2, 4.
            for (int slot = team; slot < slots; slot += 2) yield return slot;
        }

        // ---- ship types -------------------------------------------------------------------

        private static ShipLoadoutDataContainer Container => ResourceAssetContainer<
            ShipLoadoutDataContainer, ShipLoadoutData, ShipLoadoutDataDef>.Instance;

        /// <summary>
        /// Catalogue cache. It is only assigned when non-empty, so a read that found nothing, or
        /// that failed, is retried on the next access.
        /// </summary>
        private static List<GUIDUnion> _types;

        /// <summary>Every ship type with at least one defined loadout, ordered as the
        /// game's hangar orders them (the ship container's list).</summary>
        public static List<GUIDUnion> Types
        {
            get
            {
                if (_types != null && _types.Count > 0) return _types;
                var types = new List<GUIDUnion>();
                try
                {
                    // only types with a loadout that names its reference ship count
                    var container = Container;
                    // Collects every type that has at least one loadout with a reference ship.
                    // Order is not taken from here but from container.Ships below.
                    var eligible = new HashSet<GUIDUnion>();
                    foreach (var loadout in container.AssetDescriptions)
                    {
                        var type = TypeOf(loadout);
                        if (!type.IsNull) eligible.Add(type);
                    }

                    // The Ships list supplies the order. A ship appears only if it is eligible,
                    // and the Contains check drops repeated GUIDs.
                    if (container.Ships != null)
                        foreach (var shipRef in container.Ships)
                            if (shipRef != null && !shipRef.IsNull
                                && eligible.Contains(shipRef.AssetGuid)
                                && !types.Contains(shipRef.AssetGuid))
                                types.Add(shipRef.AssetGuid);
                }
                catch (Exception exception) { Log.Failure("Listing the ship types", exception); }

                // Caching only a non-empty list stops an empty catalogue, read before the assets
                // are available, from sticking for the whole session.
                if (types.Count > 0) _types = types;
                return types;
            }
        }

        /// <summary>The ship type a ready-to-download loadout stands for; empty GUID if none.</summary>
        public static GUIDUnion TypeOf(ShipLoadoutDataDef def)
        {
            // Any exception while reading the asset counts as "no type", so callers only ever test
            // IsNull.
            try
            {
                return def != null && def.Asset != null && def.Asset.ShipLoadout != null
                       && def.Asset.ShipLoadout.ReferenceShip != null
                    ? def.ShipGuid
                    : GUIDUnion.Empty();
            }
            catch { return GUIDUnion.Empty(); }
        }

        /// <summary>The ship type slot <paramref name="slot"/> flies right now; empty GUID
        /// if that's unknown. In the hub the lead's fleet plan is what decided the ship
        /// that will be spawned.</summary>
        public static GUIDUnion TypeOf(int slot, bool inHub) => Known(slot, inHub).Type;

        /// <summary>The slot's ship type as a name; null while unknown.</summary>
        public static string TypeNameOf(int slot, bool inHub) => Known(slot, inHub).Name;

        /// <summary>
        /// One entry per slot. It holds the inputs that decided the type (InHub, Revision, Plan,
        /// Ship) next to the resolved Type and Name.
        /// </summary>
        private sealed class KnownType
        {
            public bool InHub;
            public int Revision;
            public FleetPlan Plan;
            public int Ship;                    // the spawned ship's instance id (0 = none)
            public GUIDUnion Type;
            public string Name;
        }

        private static readonly Dictionary<int, KnownType> KnownTypes = new Dictionary<int, KnownType>();

        /// <summary>The ship type a slot flies, cached while nothing that decides it has
        /// changed.</summary>
        private static KnownType Known(int slot, bool inHub)
        {
            // In the hub only HubFleet.Revision decides the answer. Elsewhere the revision is
            // fixed at 0, and the session plan and the spawned ship's instance id decide it.
            var ship = inHub ? null : FleetShips.BySlot(slot);
            int revision = inHub ? HubFleet.Revision : 0;
            var plan = inHub ? null : FleetSession.Current;
            int instance = ship != null ? ship.GetInstanceID() : 0;

            // Reused only when all four inputs match. Plan is compared by reference, so a new plan
            // object invalidates the entry even if its contents are equal.
            if (KnownTypes.TryGetValue(slot, out var cached) && cached.InHub == inHub
                && cached.Revision == revision && ReferenceEquals(cached.Plan, plan)
                && cached.Ship == instance)
                return cached;

            // The entry is overwritten in place. Type and Name are reset first so that a failed
            // lookup below leaves empty/null rather than stale values, and that result stays
            // cached until an input changes.
            if (cached == null) KnownTypes[slot] = cached = new KnownType();
            cached.InHub = inHub;
            cached.Revision = revision;
            cached.Plan = plan;
            cached.Ship = instance;
            cached.Type = GUIDUnion.Empty();
            cached.Name = null;
            try
            {
                GUIDUnion type;
                if (inHub)
                {
                    type = HubFleet.TypeOf(HubFleet.ShipDef(slot));
                }
                else
                {
                    // Outside the hub the order is: the planned type, then the spawned ship's
                    // asset GUID, then the type of the planned loadout.
                    var planned = plan != null ? plan.Ship(slot) : null;
                    type = planned != null ? planned.Type : GUIDUnion.Empty();
                    // without a planned type the spawned ship's asset tells it, else the
                    // planned loadout does
                    if (type.IsNull && ship != null) type = ship.assetGuid;
                    if (type.IsNull && planned != null && !planned.Loadout.IsNull)
                        type = HubFleet.TypeOf(HubFleet.LoadoutDef(planned.Loadout));
                }
                cached.Type = type;
                // Passing null as the unknown value keeps Name null when the header can't be read,
                // which is what TypeNameOf reports as unknown.
                if (!type.IsNull) cached.Name = TypeName(type, null);
            }
            catch { }
            return cached;
        }

        // The ship pictures come from the ships' contexts - looked up once per type and
        // remembered
        private static readonly List<KeyValuePair<GUIDUnion, UnityEngine.Sprite>> TypeIcons =
            new List<KeyValuePair<GUIDUnion, UnityEngine.Sprite>>();

        public static UnityEngine.Sprite TypeIcon(GUIDUnion type)
        {
            if (type.IsNull) return null;
            // Linear search by key. Only non-null icons are stored, so a type with no icon is
            // looked up again on every call.
            foreach (var cached in TypeIcons) if (cached.Key == type) return cached.Value;

            UnityEngine.Sprite icon = null;
            try
            {
                // The context is cast with "as", so a context of any other kind yields no icon
                // rather than an exception.
                var clone = ResourceAssetContainer<CloneStarObjectContainer, CG.AbstractCloneStarObject, CloneStarObjectDef>.Instance
                    .GetContext(type) as Client.Player.Interactions.ContextInfo;
                icon = clone != null ? clone.Icon : null;
            }
            catch { }
            if (icon != null) TypeIcons.Add(new KeyValuePair<GUIDUnion, UnityEngine.Sprite>(type, icon));
            return icon;
        }

        /// <summary>A ship type's name (its default loadout's header, without the "METEM " prefix);
        /// <paramref name="unknown"/> when it could not be read.</summary>
        public static string TypeName(GUIDUnion type, string unknown = "SHIP TYPE")
        {
            // The empty GUID is the "any ship" choice that NextType offers, so it gets a name
            // instead of the unknown text.
            if (type.IsNull) return "ANY SHIP";
            try
            {
                var def = DefaultLoadout(type);
                var context = def != null ? def.ShipContextInfo : null;
                string name = context != null ? context.HeaderText : null;
                // Replace is case-sensitive and removes every occurrence. For example, "METEM
                // Example" becomes "EXAMPLE".
                if (!string.IsNullOrEmpty(name))
                    return name.Replace("METEM ", "").ToUpperInvariant();
            }
            catch { }
            return unknown;
        }

        /// <summary>
        /// Final picks, never re-checked once stored.
        /// </summary>
        private static readonly Dictionary<GUIDUnion, ShipLoadoutDataDef> Defaults =
            new Dictionary<GUIDUnion, ShipLoadoutDataDef>();

        /// <summary>
        /// The game's own pick per type, kept apart so it isn't recomputed while a customizer may
        /// still supply a different default.
        /// </summary>
        private static readonly Dictionary<GUIDUnion, ShipLoadoutDataDef> GameDefaults =
            new Dictionary<GUIDUnion, ShipLoadoutDataDef>();

        /// <summary>A ship type's default loadout. If an installed mod names one
        /// (CustomizerLink), that loadout stands; otherwise the game's default or the
        /// first loadout of the type by rank order.</summary>
        public static ShipLoadoutDataDef DefaultLoadout(GUIDUnion type)
        {
            if (type.IsNull) return null;
            if (Defaults.TryGetValue(type, out var found) && found != null) return found;

            // a mod's customizer pick comes first
            var custom = CustomizerLink.GetDefaultLoadout(type);
            // A customizer's pick is accepted only if it really belongs to this type. A loadout
            // without a reference ship has an empty type, so it falls through.
            if (custom != null && TypeOf(custom) == type) { Defaults[type] = custom; return custom; }

            // the game's own pick is remembered rather than recomputed
            if (!GameDefaults.TryGetValue(type, out var gameDefault) || gameDefault == null)
            {
                gameDefault = GameDefault(type);
                if (gameDefault != null) GameDefaults[type] = gameDefault;
            }

            // remember it only once the pick can no longer change: a remembered pick is never
            // re-checked, so a customizer that may still give a default must get its chance
            if (gameDefault != null && !CustomizerLink.MayGiveDefaultLoadout)
                Defaults[type] = gameDefault;

            return gameDefault;
        }

        /// <summary>
        /// Picks in this order: the container's default if it is of this type; otherwise the lowest
        /// rank requirement among the loadouts listed for the highest-rank player; otherwise the
        /// first matching asset description. OrderBy is stable, so ties keep list order, with
        /// unlocked before locked.
        /// </summary>
        private static ShipLoadoutDataDef GameDefault(GUIDUnion type)
        {
            ShipLoadoutDataDef chosen = null;
            try
            {
                var container = Container;
                ShipLoadoutDataDef containerDefault = null;
                // A failing GetDefault is ignored so the list-based search still runs.
                try { containerDefault = container.GetDefault(); } catch { }
                if (containerDefault != null && TypeOf(containerDefault) == type)
                {
                    chosen = containerDefault;
                }
                else
                {
                    var defs = new List<ShipLoadoutDataDef>();
                    try
                    {
                        defs.AddRange(container.GetUnlockedShipDefinitionsFromHighestRankPlayer());
                        defs.AddRange(container.GetLockedShipDefinitionsFromHighestRankPlayer());
                    }
                    catch (Exception exception)
                    {
                        Log.Verbose("Could not read which loadouts the terminal lists: " + exception.Message);
                    }
                    chosen = defs
                        .Where(def => TypeOf(def) == type)
                        .OrderBy(RankRequirement)
                        .FirstOrDefault();
                    // Fallback for when neither terminal list names a loadout of this type.
                    if (chosen == null)
                        foreach (var def in container.AssetDescriptions)
                            if (TypeOf(def) == type) { chosen = def; break; }
                }
            }
            catch (Exception exception) { Log.Failure("Finding a ship type's default loadout", exception); }
            return chosen;
        }

        private static int RankRequirement(ShipLoadoutDataDef def)
        {
            try
            {
                var unlock = ResourceAssetContainer<UnlockContainer, UnityEngine.Object, UnlockItemDef>
                    .Instance.GetAssetDefById(def.AssetGuid, false);
                // Loadouts without an unlock entry, or whose lookup throws, sort last with
                // int.MaxValue.
                return unlock != null ? unlock.UnlockOptions.RankRequirement : int.MaxValue;
            }
            catch { return int.MaxValue; }
        }

        /// <summary>The ship type after <paramref name="type"/> in catalogue order,
        /// wrapping to the first; with <paramref name="allowAny"/> the end of the
        /// catalogue is the "any ship" option (the empty GUID).</summary>
        public static GUIDUnion NextType(GUIDUnion type, bool allowAny)
        {
            // Example with types [A, B, C]: empty → A, A → B, C → empty when allowAny and A
            // otherwise. A type not in the catalogue → A.
            var types = Types;
            if (types.Count == 0) return GUIDUnion.Empty();
            int index = type.IsNull ? -1 : types.IndexOf(type);
            if (index < 0) return types[0];
            if (index + 1 < types.Count) return types[index + 1];
            return allowAny ? GUIDUnion.Empty() : types[0];
        }

        /// <summary>The default ship type for a team-match teammate: the game's current
        /// default type first, then the catalogue rotated so consecutive teammates start
        /// on different ship types.</summary>
        public static GUIDUnion DefaultTeamType(int numberInTeam)
        {
            // Copied so that moving the default type to the front doesn't reorder the cached Types
            // list.
            var types = new List<GUIDUnion>(Types);
            if (types.Count == 0) return GUIDUnion.Empty();
            try
            {
                var leadsType = TypeOf(Container.GetDefault());
                // move the default type to the front
                if (!leadsType.IsNull && types.Remove(leadsType)) types.Insert(0, leadsType);
            }
            catch { }
            // numberInTeam counts from 1 and wraps. With [D, A, B]: 1 → D, 2 → A, 4 → D. Values
            // below 1 are clamped to index 0.
            return types[UnityEngine.Mathf.Max(0, numberInTeam - 1) % types.Count];
        }
    }
}
