// The host's part for the plug-in, in one short program: BepInEx's loader (the plug-in folder, creating the plug-in
// and calling Load) and the game's player (the main menu, a solo round, the frame loop, quitting).
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using BepInEx;
using MoonCleaners;
using UnityEngine;
using UnityEngine.SceneManagement;
using ZenraNo.MoonSweepers;

public static class Host
{
    /// <summary>BepInEx's part: its folder, then the plug-in created and loaded; then the game shows its menu.</summary>
    public static void Boot(string bepInExRoot)
    {
        Directory.CreateDirectory(bepInExRoot);
        Paths.BepInExRootPath = bepInExRoot;
        new Plugin().Load();
        SceneManager.LoadScene("MainMenu");
    }

    public static void StartRound() => MoonSession.StartSoloRound();

    public static void Frame() => Engine.Frame();

    public static void Quit() => Application.Quit();

    public static void Main(string[] args)
    {
        Boot(Path.Combine(AppContext.BaseDirectory, "BepInEx"));
        if (!args.Contains("--menu")) StartRound();
        bool stop = false;
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop = true; };
        using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop = true; });
        // About 60 frames a second until Ctrl+C (or a termination signal).
        while (!stop)
        {
            Frame();
            Thread.Sleep(16);
        }
        Quit();
    }
}
