/*
 * Holds the host's fleet plan: the mode, enemy and hull scaling, hack cost, arena and up to six
 * ship entries, together with their conversion to and from JSON. FleetPlan.ToJson nests each
 * ShipPlan's own JSON in a ships array. FromJson reads the same keys back, keeps defaults for any
 * that are missing, and renumbers the ship slots.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace VoidCrewFleet;

/// <summary>One side of a fleet mission.</summary>
internal sealed class ShipPlan
{
    /// <summary>
    /// The ship's position in the plan; it is overwritten with the list index whenever a plan is
    /// read from JSON.
    /// </summary>
    public int Slot;

    /// <summary>0 or 1 (PvP only).</summary>
    public int Team;

    public GUIDUnion Loadout;
    public string Name;
    public GUIDUnion Homunculus;
    public GUIDUnion Type;

    /// <summary>
    /// Neither this nor StartAlloys is part of the JSON, so a ship read from JSON starts with both
    /// at their defaults.
    /// </summary>
    public ShipLoadout Built;

    /// <summary>The alloys this ship started with, or <see cref="Unknown"/> when not known.</summary>
    public int StartAlloys = Unknown;

    private const int Unknown = -2;

    /// <summary>
    /// Every JSON field is written: a null name becomes an empty string, and each GUIDUnion goes
    /// out as its hex text.
    /// </summary>
    public JObject ToJson()
    {
        return new JObject
        {
            ["slot"] = Slot,
            ["team"] = Team,
            ["loadout"] = Loadout.AsHex(),
            ["name"] = Name ?? "",
            ["homunculus"] = Homunculus.AsHex(),
            ["type"] = Type.AsHex()
        };
    }

    /// <summary>
    /// Missing keys keep the defaults of a new ShipPlan. The three GUIDs go through Guid, so a bad
    /// GUID value never throws.
    /// </summary>
    public static ShipPlan FromJson(JObject json)
    {
        var plan = new ShipPlan();
        if (json.TryGetValue("slot", out var value))
        {
            plan.Slot = value.Value<int>();
        }

        if (json.TryGetValue("team", out value))
        {
            plan.Team = value.Value<int>();
        }

        plan.Loadout = Guid(json, "loadout");
        if (json.TryGetValue("name", out value))
        {
            plan.Name = value.Value<string>();
        }

        plan.Homunculus = Guid(json, "homunculus");
        plan.Type = Guid(json, "type");
        return plan;
    }

    /// <summary>
    /// Returns Empty for a missing key, a null or empty string, or text that the GUIDUnion
    /// constructor rejects.
    /// </summary>
    private static GUIDUnion Guid(JObject json, string key)
    {
        if (!json.TryGetValue(key, out var value))
        {
            return GUIDUnion.Empty();
        }

        var text = value.Value<string>();
        if (string.IsNullOrEmpty(text))
        {
            return GUIDUnion.Empty();
        }

        try
        {
            return new GUIDUnion(text);
        }
        catch
        {
            return GUIDUnion.Empty();
        }
    }
}

/// <summary>What the host decided about the loaded mission.</summary>
internal sealed class FleetPlan
{
    /// <summary>Bumped when the plan format changes.</summary>
    public const int Protocol = 6;

    public FleetMode Mode;

    /// <summary>Fleet Pilgrimage: more than one ship per team means harder enemies (bigger hulls, more attackers).</summary>
    public bool ScaleEnemies;

    public readonly System.Collections.Generic.List<ShipPlan> Ships = new System.Collections.Generic.List<ShipPlan>();

    /// <summary>Per-hack humanium cost; overrides the host's config for the run.</summary>
    public int HackCost = 10;

    /// <summary>Breaching-charge cost; read by BreachCharge, which nothing registers yet.</summary>
    public int BreachCost = BreachCharge.DefaultCost;

    /// <summary>Derelict arena for this run ("auto", or an <see cref="ArenaType"/> id).</summary>
    public string Arena = "auto";

    public float HullMultiplier = 1f;

    /// <summary>
    /// FromJson keeps at most this many ships and ignores the rest.
    /// </summary>
    private const int MaxShips = 6;

    public int ShipCount {
        // Never below one, so an empty list still counts as a single ship.
        get { return Mathf.Max(1, Ships.Count); }
    }

    /// <summary>
    /// In PvP this is half the ships, rounded down (5 ships give 2); every other mode gives 0.
    /// </summary>
    public int ShipsPerTeam { get { return Mode == FleetMode.PvP ? Ships.Count / 2 : 0; } }

    public ShipPlan Ship(int slot)
    {
        // Out-of-range slots, negative ones included, give null instead of throwing.
        return slot >= 0 && slot < Ships.Count ? Ships[slot] : null;
    }

    public JObject ToJson()
    {
        var ships = new JArray();
        foreach (ShipPlan ship in Ships)
        {
            ships.Add(ship.ToJson());
        }
        return new JObject
        {
            ["protocol"] = Protocol,
            ["mode"] = (int) Mode,
            ["scale"] = ScaleEnemies,
            ["ships"] = ships,
            ["hackCost"] = HackCost,
            ["arena"] = Arena ?? "auto",
            ["hull"] = HullMultiplier
        };
    }

    public static FleetPlan FromJson(JObject json)
    {
        var plan = new FleetPlan();
        if (json.TryGetValue("mode", out var value))
        {
            // The byte cast keeps only the low eight bits, so 257 reads as 1.
            plan.Mode = (FleetMode) (byte) value.Value<int>();
        }

        if (json.TryGetValue("scale", out value))
        {
            plan.ScaleEnemies = value.Value<bool>();
        }

        if (json.TryGetValue("ships", out value) && value is JArray ships)
        {
            foreach (var entry in ships)
            {
                // Entries that are not objects are skipped and do not count toward the limit.
                if (entry is JObject obj && plan.Ships.Count < MaxShips)
                {
                    plan.Ships.Add(ShipPlan.FromJson(obj));
                }
            }

            // Slots follow the order of the list.
            for (var index = 0; index < plan.Ships.Count; index++)
            {
                plan.Ships[index].Slot = index;
            }
        }

        if (json.TryGetValue("hackCost", out value))
        {
            plan.HackCost = value.Value<int>();
        }

        if (json.TryGetValue("arena", out value))
        {
            plan.Arena = value.Value<string>();
        }

        if (json.TryGetValue("hull", out value))
        {
            // Clamped to the range 1 to 10, so 0.5 reads as 1 and 25 as 10; without the key the
            // default 1 stays.
            plan.HullMultiplier = Mathf.Clamp(value.Value<float>(), 1f, 10f);
        }

        return plan;
    }

    public override string ToString()
    {
        // With four ships in PvP this gives "PvP, 2 v 2"; a three-ship plan with scaling gives "3
        // ships, Fleet Pilgrimage enemy scaling".
        switch (Mode)
        {
            case FleetMode.OneShip:
                return "one ship";
            case FleetMode.PvP:
                return "PvP, " + ShipsPerTeam + " v " + ShipsPerTeam;
            default:
                return ShipCount + " ships" + (ScaleEnemies ? ", Fleet Pilgrimage enemy scaling" : "");
        }
    }
}
