using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace VoidCrewFleet
{
    // One host's plan for its fleet. It rides on its session: carried in the session data under our
    // own key, and on another client read back from it. The session the plan belongs to is
    // remembered in a ConditionalWeakTable.
    internal enum FleetMode : byte
    {
        OneShip = 0,        // a mission for one ship: no fleet
        Fleet = 1,
        PvP = 2,            // two teams of ships
    }

    // What one fleet ship is, as the host set it (and, decoded, on everyone's).
    internal sealed class ShipPlan
    {
        public int Slot;
        public int Team;            // PvP: which crew it is on (0/1)
        public GUIDUnion Loadout;
        public string Name;
        public GUIDUnion Homunculus;
        public GUIDUnion Type;      // the hull
        /// <summary>
        /// Not written by ToJson, so on a client this keeps its default.
        /// </summary>
        public int StartAlloys = -2; // host-only: not carried in the plan's data
        // Host-only, never serialized: a loadout built from scratch, if any.
        public ShipLoadout Built;   // null: none

        // A ship past the first with no loadout built from scratch.
        public bool CopiesShip1 => Slot > 0 && Built == null;

        public JObject ToJson() => new JObject
        {
            ["slot"] = Slot, ["team"] = Team, ["loadout"] = Loadout.AsHex(), ["name"] = Name ?? "",
            ["homunculus"] = Homunculus.AsHex(), ["type"] = Type.AsHex(),
        };

        public static ShipPlan FromJson(JObject json)
        {
            var p = new ShipPlan();
            // A missing key keeps the field's default, so a plan with fewer fields still decodes.
            if (json.TryGetValue("slot", out var v)) p.Slot = v.Value<int>();
            if (json.TryGetValue("team", out v)) p.Team = v.Value<int>();
            p.Loadout = Guid(json, "loadout");
            if (json.TryGetValue("name", out v)) p.Name = v.Value<string>();
            p.Homunculus = Guid(json, "homunculus");
            p.Type = Guid(json, "type");
            return p;
        }

        // A GUID from one fleet message, or empty when it will not parse: a plan from a newer host
        // must not kill the decode, and the default is the GUID that means "unset".
        static GUIDUnion Guid(JObject json, string key)
        {
            if (!json.TryGetValue(key, out var v)) return GUIDUnion.Empty();
            var hex = v.Value<string>();
            if (string.IsNullOrEmpty(hex)) return GUIDUnion.Empty();
            try { return new GUIDUnion(hex); }
            catch { return GUIDUnion.Empty(); }
        }
    }

    // The plan, as the host set it -- and the plan a client decodes.
    internal sealed class FleetPlan
    {
        public const int Protocol = 4;
        public FleetMode Mode;
        public readonly List<ShipPlan> Ships = new List<ShipPlan>();
        public bool ScaleEnemies;       // Fleet Pilgrimage enemy scaling
        public int HackCost = 10;       // what a HACK into another crew's loot costs, in points
        // Where the mission begins: the host's choice, or "auto".
        public string Arena = "auto";
        public float HullMultiplier = 1f;   // every fleet ship toughened by this, one multiplier (1 off)

        /// <summary>
        /// At least 1, even when the plan lists no ships.
        /// </summary>
        public int ShipCount => Mathf.Max(1, Ships.Count);
        /// <summary>
        /// Integer division: 5 ships in PvP give 2 per team.
        /// </summary>
        public int ShipsPerTeam => Mode == FleetMode.PvP ? Ships.Count / 2 : 0;

        public ShipPlan Ship(int slot) => slot < 0 || slot >= Ships.Count ? null : Ships[slot];

        public JObject ToJson()
        {
            var ships = new JArray();
            foreach (var ship in Ships) ships.Add(ship.ToJson());
            return new JObject
            {
                ["protocol"] = Protocol, ["mode"] = (int)Mode, ["scale"] = ScaleEnemies,
                ["ships"] = ships, ["hackCost"] = HackCost, ["arena"] = Arena ?? "auto",
                ["hull"] = HullMultiplier,
            };
        }

        public static FleetPlan FromJson(JObject json)
        {
            var p = new FleetPlan();
            // Truncated to a byte before the cast: 258 becomes 2.
            if (json.TryGetValue("mode", out var v)) p.Mode = (FleetMode)(byte)v.Value<int>();
            if (json.TryGetValue("scale", out v)) p.ScaleEnemies = v.Value<bool>();
            if (json.TryGetValue("ships", out v) && v is JArray arr)
                foreach (var token in arr)
                    if (token is JObject obj && p.Ships.Count < 6)
                        p.Ships.Add(ShipPlan.FromJson(obj));
            // Canonical slots, whatever came off the wire.
            for (int i = 0; i < p.Ships.Count; i++) p.Ships[i].Slot = i;
            if (json.TryGetValue("hackCost", out v)) p.HackCost = v.Value<int>();
            if (json.TryGetValue("arena", out v)) p.Arena = v.Value<string>();
            // Clamped to between 1 and 10: a 0.5 from the wire becomes 1.
            if (json.TryGetValue("hull", out v)) p.HullMultiplier = Mathf.Clamp(v.Value<float>(), 1f, 10f);
            return p;
        }

        public override string ToString()
            => Mode == FleetMode.OneShip ? "one ship"
               : Mode == FleetMode.PvP ? "PvP, " + ShipsPerTeam + " v " + ShipsPerTeam
               : ShipCount + " ships" + (ScaleEnemies ? ", Fleet Pilgrimage enemy scaling" : "");
    }

    internal static class FleetSession
    {
        internal const string Feature = "Fleet session data";
        const string JsonKey = "vcf";   // our key in the session data

        /// <summary>
        /// The table does not keep a session alive, and a plan goes when its session goes.
        /// </summary>
        static readonly ConditionalWeakTable<GameSession, FleetPlan> Plans = new ConditionalWeakTable<GameSession, FleetPlan>();

        // The last session's plan, cached.
        static GameSession _cachedSession;
        static FleetPlan _cachedPlan;

        // Also the client side: the plan travelling back in the session data.
        public static void Attach(GameSession session, FleetPlan plan)
        {
            if (session == null) return;
            // Remove comes first because Add throws when the key is already present. A null plan
            // leaves the session with no plan.
            Plans.Remove(session);
            if (plan != null) Plans.Add(session, plan);
            // Cleared so a cached plan for the same session is not returned after it changed.
            _cachedSession = null;   // the next read rediscovers it
        }

        public static FleetPlan Current
        {
            get
            {
                GameSession session;
                try { session = GameSessionManager.ActiveSession; }
                catch { return null; }
                if (session == null) return null;
                // Compared by reference, so the table is only searched when the active session
                // changes.
                if (!ReferenceEquals(session, _cachedSession))
                {
                    _cachedPlan = Plans.TryGetValue(session, out var plan) ? plan : null;
                    _cachedSession = session;
                }
                return _cachedPlan;
            }
        }

        public static FleetMode Mode => Current?.Mode ?? FleetMode.OneShip;
        public static bool IsPvP => Mode == FleetMode.PvP;

        // The plan's ship count; 1 off a fleet mission.
        public static int ShipCount
        {
            get
            {
                var plan = Current;
                // A OneShip plan counts as one ship whatever its ship list holds.
                if (plan == null || plan.Mode == FleetMode.OneShip) return 1;
                return plan.ShipCount;
            }
        }

        // The room's players per ship, at least one. Returns the room's own count off a fleet
        // mission, or when the fleet is one ship.
        public static int DifficultyPlayerCount(int roomPlayers)
        {
            int ships = ShipCount;
            // 7 players over 3 ships give ceil(2.33) = 3; 1 player over 4 ships gives 1, never 0.
            return ships < 2 ? roomPlayers : Mathf.Max(1, Mathf.CeilToInt((float)roomPlayers / ships));
        }

        // Carrying the plan with the session.
        [GamePatch(Feature, "GameSession", "AsJObject", PatchKind.Postfix)]
        static void AsJObjectPostfix(GameSession __instance, JObject __result)
        {
            try
            {
                // Only sessions with an attached plan gain the key, so other session data is
                // written unchanged.
                if (__result != null && Plans.TryGetValue(__instance, out var plan))
                    __result[JsonKey] = plan.ToJson();
            }
            catch (Exception e) { Log.Failure("Adding the fleet plan to the session data", e); }
        }

        [GamePatch(Feature, "GameSession", "FromJObject", PatchKind.Postfix)]
        static void FromJObjectPostfix(JObject jObj, GameSession __result)
        {
            try
            {
                // A missing key or a non-object value leaves the session with no plan, which is a
                // one-ship mission.
                if (__result == null || jObj == null || !jObj.TryGetValue(JsonKey, out var v)
                    || v.Type != Newtonsoft.Json.Linq.JTokenType.Object) return;
                var plan = FleetPlan.FromJson((JObject)v);
                FleetSession.Attach(__result, plan);
                Log.Info("This mission is a fleet mission: " + plan + ".");
            }
            catch (Exception e) { Log.Failure("Reading the fleet plan from the session data", e); }
        }
    }
}
