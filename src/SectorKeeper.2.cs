/*
 * Takes the player ships out of a sector before the game unloads it, and adds them to the active
 * sector after one is entered, but only when there are at least two ships. UnloadPrefix removes
 * each ship listed among the unloading sector's orbit objects. EnterSectorPostfix adds each ship
 * that is not dying, not already in the active sector and not travelling through a void jump. Both
 * patches log errors instead of throwing them.
 */
using CG.Game;
using CG.Space;

namespace VoidCrewFleet;

// Keeps both player ships with the active sector: out of one that unloads, into the one entered.
internal static class SectorKeeper
{
    public const string Feature = "Two player ships";

    // Before the game takes anything out.
    [GamePatch(
        Feature,
        type: nameof(GameSessionSector),
        method: nameof(GameSessionSector.Unload),
        kind: PatchKind.Prefix)]
    private static void UnloadPrefix(GameSessionSector __instance)
    {
        try
        {
            // With fewer than two ships, the game's own handling is left alone.
            if (FleetShips.All.Count < 2)
            {
                return;
            }
            foreach (var ship in FleetShips.All)
            {
                if (ship != null && __instance.OrbitObjects.Contains(ship))
                {
                    __instance.RemoveOrbitObject(ship, true);
                }
            }
        }
        catch (System.Exception error)
        {
            Log.Failure("Keeping the player ships out of an unloading sector", error);
        }
    }

    [GamePatch(
        Feature,
        type: "GameSessionSectorManager",
        method: "EnterSectorInternal",
        kind: PatchKind.Postfix)]
    private static void EnterSectorPostfix()
    {
        try
        {
            var sector = GameSessionManager.ActiveSector;
            if (sector == null || FleetShips.All.Count < 2)
            {
                return;
            }
            foreach (var ship in FleetShips.All)
            {
                // Ships that started dying, already belong to this sector or are mid-jump are
                // skipped.
                if (ship != null && !ship.StartedDeath && ship.Sector != sector
                    && !VoidJumpLink.IsTravelling(ship))
                {
                    sector.AddOrbitObject(ship, true);
                }
            }
        }
        catch (System.Exception error)
        {
            Log.Failure("Adding the player ships to the new sector", error);
        }
    }
}
