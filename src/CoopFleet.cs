/*
 * Declares the shared enumerations; all but the test and patch kinds are byte-backed, so each
 * value fits in a single byte.
 */
using System;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace VoidCrewFleet
{
    // ---------------------------------------------------------------- config
    internal enum FleetMode : byte { OneShip, Coop, PvP }
    internal enum AutoTestMode { Off, TwoShips, FleetPilgrimage, PvP }

    // -------------------------------------------------------------- protocol
    internal enum Msg : byte
    {
        /// <summary>
        /// Values are explicit and grouped in blocks of ten by topic, so a new kind can join its
        /// block without renumbering the rest.
        /// </summary>
        Notice = 1,
        HubShipCount = 2,
        HubShipLoadout = 3,
        HubVariant = 4,
        HubShipType = 5,
        HubShipsPerTeam = 6,
        HubMirror = 7,
        CrewRequest = 10, CrewMove = 11,
        FistSwing = 20, TurretHit = 21,
        Sabotage = 30,
        HackPlug = 40, HackTaken = 41, HackPull = 42,
        JumpLead = 50, JumpRefused = 51,
        MatchResult = 60,
    }

    internal enum CrewState : byte { Playing, Waiting, Dead }
    /// <summary>
    /// None is zero, so it is the default for an unset field.
    /// </summary>
    internal enum HubVariant : byte { None, FleetPilgrimage, FleetBattle }

    internal enum PatchKind { Prefix, Postfix, Finalizer, Transpiler }
}
