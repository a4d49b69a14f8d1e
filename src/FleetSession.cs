/*
 * Keeps the fleet plan attached to the game session object and carries it through the session's
 * JSON. A plan is attached with Attach. The AsJObject postfix writes it under its own key whenever
 * the session is serialized, and the FromJObject postfix reads it back and attaches it to the
 * session built from that JSON. Current, Mode, ShipCount and DifficultyPlayerCount all read the
 * plan of the active session.
 */
using CG.Client;
using Newtonsoft.Json.Linq;
using System;
using System.Runtime.CompilerServices;

namespace VoidCrewFleet;

/// <summary>The fleet plan for the mission being played, whatever form it arrives in.</summary>
/// <remarks>
/// Attached to a <see cref="GameSession"/> (not to a static), so a join picks it up in
/// <see cref="GameSession.FromJObject"/>, and a lobby that is left and reopened gets a fresh session
/// (and so, none of the old plan). The ConditionalWeakTable holds nothing that keeps a session alive,
/// and <see cref="Current"/> caches the lookup per session because it runs every frame.
/// </remarks>
internal static class FleetSession
{
    /// <summary>On the session save/send JSON patches.</summary>
    public const string Feature = "Fleet session data";

    private const string JsonKey = "vcf";
    private static readonly ConditionalWeakTable<GameSession, FleetPlan> Plans =
        new ConditionalWeakTable<GameSession, FleetPlan>();
    /// <summary>
    /// The session Current last looked up and that session's plan; Attach clears the session so the
    /// next read looks again.
    /// </summary>
    private static GameSession _cachedSession;
    private static FleetPlan _cachedPlan;

    public static void Attach(GameSession session, FleetPlan plan)
    {
        if (session == null)
        {
            return;
        }

        // Removing first lets Attach replace a plan, because ConditionalWeakTable.Add throws on a
        // key that is already present; a null plan simply detaches.
        Plans.Remove(session);
        if (plan != null)
        {
            Plans.Add(session, plan);
        }
        // A rejoin of the same session must not keep the previous run's plan in the cache.
        _cachedSession = null;
    }

    /// <summary>The plan of the mission being played, or null on a solo run.</summary>
    public static FleetPlan Current
    {
        get
        {
            GameSession session;
            try
            {
                // A failure reading the active session counts as a solo run.
                session = GameSessionManager.ActiveSession;
            }
            catch
            {
                return null;
            }

            if (session == null)
            {
                return null;
            }

            // Only a change of session costs a table lookup, and a session without a plan caches
            // null.
            if (session != _cachedSession)
            {
                _cachedPlan = Plans.TryGetValue(session, out FleetPlan plan) ? plan : null;
                _cachedSession = session;
            }

            return _cachedPlan;
        }
    }

    public static FleetMode Mode => Current?.Mode ?? FleetMode.OneShip;
    public static bool IsPvP => Mode == FleetMode.PvP;

    /// <summary>How many ships the game will load. 1 on a solo run.</summary>
    public static int ShipCount
    {
        get
        {
            FleetPlan plan = Current;
            // A plan in one-ship mode counts as 1 here, even when its list holds more ships.
            return plan == null || plan.Mode == FleetMode.OneShip ? 1 : plan.ShipCount;
        }
    }

    /// <summary>
    /// The player count the game's difficulty formulas use for a room with this many players. With a fleet
    /// of N ships, this is the room's players per ship (rounded up, at least one).
    /// </summary>
    public static int DifficultyPlayerCount(int roomPlayers)
    {
        var ships = ShipCount;
        if (ships < 2)
        {
            return roomPlayers;
        }

        // Example: 5 players on 2 ships give 3 (2.5 rounded up), and 1 player on 3 ships gives 1;
        // with fewer than 2 ships the count passes through unchanged.
        return UnityEngine.Mathf.Max(1, UnityEngine.Mathf.CeilToInt(roomPlayers / (float) ships));
    }

    // --- persistence: the save and the wire ----------------------------------------------------

    // The plan travels inside the session's JSON, under its own key.
    [GamePatch(Feature, nameof(GameSession), nameof(GameSession.AsJObject), PatchKind.Postfix)]
    private static void AsJObjectPostfix(GameSession __instance, JObject __result)
    {
        try
        {
            // A session without a plan keeps its JSON as it was. A failure is logged and not
            // rethrown, so the game's own serialization goes on.
            if (__result != null && Plans.TryGetValue(__instance, out FleetPlan plan))
            {
                __result[JsonKey] = plan.ToJson();
            }
        }
        catch (Exception error)
        {
            Log.Failure("Adding the fleet plan to the session data", error);
        }
    }

    [GamePatch(Feature, nameof(GameSession), nameof(GameSession.FromJObject), PatchKind.Postfix)]
    private static void FromJObjectPostfix(JObject jObj, GameSession __result)
    {
        try
        {
            if (__result == null || jObj == null)
            {
                return;
            }

            // Only an object under the key is read; a missing key or any other token type leaves
            // the session without a plan.
            if (!jObj.TryGetValue(JsonKey, out JToken plan) || plan.Type != JTokenType.Object)
            {
                return;
            }

            FleetPlan fleetPlan = FleetPlan.FromJson((JObject) plan);
            // Attach also clears the cached lookup, so Current sees this plan on its next read.
            Attach(__result, fleetPlan);
            Log.Info("This mission is a fleet mission: " + fleetPlan + ".");
        }
        catch (Exception error)
        {
            Log.Failure("Reading the fleet plan from the session data", error);
        }
    }
}
