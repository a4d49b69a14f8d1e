/*
 * Enumerations for the add-on. The void jump code uses PatchKind to choose prefix, postfix or
 * finalizer patches, and Msg.Notice to send refusal text to one actor.
 */
namespace VoidCrewFleet;

enum PatchKind
{
    Prefix,
    Postfix,
    Finalizer,
    Transpiler,
}

enum AutoTestMode
{
    Off = 0,
    TwoShips = 1,
    FleetPilgrimage = 2,
    PvP = 3,
}

/// <summary>
/// FleetSession.Mode being Coop is half of the condition that links void jumps.
/// </summary>
enum FleetMode : byte
{
    OneShip = 0,
    Coop = 1,
    PvP = 2,
}

enum HubVariant : byte
{
    None = 0,
    FleetPilgrimage = 1,
    FleetBattle = 2,
}

enum CrewState : byte
{
    Playing = 0,
    Waiting = 1,
    Dead = 2,
}

enum Msg : byte
{
    Notice = 1,
    HubShipCount = 2,
    HubShipLoadout = 3,
    HubVariant = 4,
    HubShipType = 5,
    HubShipsPerTeam = 6,
    HubMirror = 7,

    CrewRequest = 10,
    CrewMove = 11,

    FistSwing = 20,

    TurretHit = 21,

    Sabotage = 30,
    HackPlug = 40,
    HackTaken = 41,
    HackPull = 42,
}
