// The host's part, and no more: does what BepInEx and the game do at start, on the stand-ins of
// stubs/. It lays out a BepInEx folder (config, plugins, log) under the folder given on the
// command line (or a new temporary one), loads the plug-in as the chainloader does, moves the
// game from loading to its main menu, and runs the frame loop there for a few seconds of game time
// (or for the seconds given after the folder).
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using CG.GameLoopStateMachine;
using CG.GameLoopStateMachine.GameStates;
using Photon.Pun;
using UnityEngine;

internal static class Program
{
    private static int Main(string[] args)
    {
        string root = args.Length > 0 ? Path.GetFullPath(args[0])
            : Path.Combine(Path.GetTempPath(), "fleet-example-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Paths.SetRoot(root);
        Console.WriteLine("Game folder: " + root);

        // The game boots: its state machine starts out loading, and Photon connects.
        GameStateMachine machine = new GameObject("GameStateMachine").AddComponent<GameStateMachine>();
        UnityEngine.Object.DontDestroyOnLoad(machine.gameObject);
        machine.ChangeState<GSLoading>();
        PhotonHost.Connect("Host");

        // BepInEx loads the plug-in while the game is still loading.
        Chainloader.LoadPlugin(typeof(VoidCrewFleet.Plugin));
        EngineLoop.Run(1f);

        // The game reaches its main menu; the plug-in becomes active. It stays there for the seconds of
        // game time given after the folder (3 by default).
        machine.ChangeState<GSMainMenu>();
        EngineLoop.Run(args.Length > 1 ? float.Parse(args[1], System.Globalization.CultureInfo.InvariantCulture) : 3f);

        Console.WriteLine("Settings file: " + Path.Combine(Paths.ConfigPath, VoidCrewFleet.Plugin.Guid + ".cfg"));
        Console.WriteLine("Log file: " + Paths.LogOutputPath);
        return 0;
    }
}
