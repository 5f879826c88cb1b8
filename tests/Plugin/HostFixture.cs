using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Companion;
using MoonCleaners;
using UnityEngine.SceneManagement;
using Xunit;
using ZenraNo.MoonSweepers;

namespace Tests.Plugin;

// The plug-in as the program joins it: the example's host boots BepInEx's part and the game, the companion app
// serves the pipe, and the test pumps the frames. The plug-in's statics allow one start per process, so every
// plug-in test shares this one host.
public sealed class HostFixture : IDisposable
{
    public readonly string Root = Path.Combine(Path.GetTempPath(), "zenrano-tests-" + Guid.NewGuid().ToString("N"));
    public string BepInExRoot => Path.Combine(Root, "BepInEx");
    public readonly Link Companion;
    private readonly StringWriter _log = new();
    private readonly TextWriter _console;

    public HostFixture()
    {
        // The discovery file lives under LocalApplicationData: a folder of the test's own.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        _console = TextWriter.Synchronized(_log);
        Console.SetOut(_console);
        Host.Boot(BepInExRoot);
        Host.StartRound();
        Companion = new Link();
        Companion.Start();
        // Ready once the plug-in has shown its connect notice on the round's HUD.
        Pump(() => Companion.IsReady && Log.Contains("HUD: ZenraNo connected"), 30);
        Assert.True(Companion.IsReady, "the plug-in did not connect to the companion");
    }

    /// <summary>The plug-in's log so far (BepInEx writes it to the console).</summary>
    public string Log { get { lock (_console) return _log.ToString(); } }

    /// <summary>Runs frames until the condition holds or the time is up.</summary>
    public void Pump(Func<bool> until, double seconds)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!until() && DateTime.UtcNow < end)
        {
            Host.Frame();
            Thread.Sleep(2);
        }
    }

    public void Frames(double seconds) => Pump(() => false, seconds);

    private static Dictionary<string, object?> Args((string Name, object? Value)[] parameters)
    {
        var args = new Dictionary<string, object?>();
        foreach (var (name, value) in parameters) args[name] = value;
        return args;
    }

    /// <summary>Sends one command through the companion and runs frames until its result or error line is in.</summary>
    public JsonElement Command(string action, params (string Name, object? Value)[] parameters)
        => End(Companion.CommandAsync(action, Args(parameters), TimeSpan.FromSeconds(60)));

    /// <summary>
    /// Sends a command once its cooldown or the global limit lets it through (the host is shared, so another test
    /// may have used the action last); the task ends with the reply line.
    /// </summary>
    public Task<string?> Begin(string action, params (string Name, object? Value)[] parameters)
    {
        while (true)
        {
            int mark;
            lock (_console) mark = _log.GetStringBuilder().Length;
            var send = Companion.SendAsync(action, Args(parameters));
            Pump(() => send.IsCompleted, 30);
            var reply = Companion.WaitForReplyAsync(send.Result, TimeSpan.FromSeconds(60));
            // A refusal answers at once; an accepted command is run by the plug-in, which logs "command <id> ".
            string ran = "command " + send.Result + " ";
            Pump(() => reply.IsCompleted || LogSince(mark).Contains(ran), 30);
            if (!reply.IsCompleted || reply.Result == null || !reply.Result.Contains("\"code\":\"rate_limited\"")) return reply;
            var left = Regex.Match(reply.Result, @"\((\d+) ms left\)");
            Frames(left.Success ? int.Parse(left.Groups[1].Value) / 1000.0 + 0.05 : 0.1);
        }
    }

    private string LogSince(int mark)
    {
        lock (_console)
        {
            var sb = _log.GetStringBuilder();
            return sb.ToString(mark, sb.Length - mark);
        }
    }

    /// <summary>Runs frames until the reply is in.</summary>
    public JsonElement End(Task<string?> reply)
    {
        Pump(() => reply.IsCompleted, 60);
        Assert.True(reply.IsCompleted && reply.Result != null, "no answer");
        return JsonDocument.Parse(reply.Result!).RootElement.Clone();
    }

    public JsonElement Send(string action, params (string Name, object? Value)[] parameters) => End(Begin(action, parameters));

    /// <summary>A round is running (a fresh one after the menu).</summary>
    public void EnsureRound()
    {
        if (MoonSession.InGame) return;
        Host.StartRound();
        Frames(0.2);
    }

    public void EnsureMenu()
    {
        if (SceneManager.GetActiveScene().name != "MainMenu") SceneManager.LoadScene("MainMenu");
        Frames(0.2);
    }

    public void Dispose()
    {
        Companion.Dispose();
        Host.Quit();
    }
}

[CollectionDefinition("host")]
public sealed class HostCollection : ICollectionFixture<HostFixture> { }

public static class Reply
{
    public static string Type(this JsonElement e) => e.GetProperty("t").GetString()!;
    public static bool Ok(this JsonElement e) => e.Type() == "result" && e.GetProperty("ok").GetBoolean();
    public static string Text(this JsonElement e) => e.GetProperty("message").GetString()!;
    public static string Code(this JsonElement e) => e.GetProperty("code").GetString()!;
}

/// <summary>The round's state that the tests read back, and the wallet they put back.</summary>
public static class Round
{
    public static MoonWorld World => UnityEngine.Object.FindFirstObjectByType<MoonWorld>();
    public static string Me => MoonCrew.LocalPlayerId;
    public static decimal Wallet => Experiments.ToDecimal(World.WalletDollars(Me));
    // Through the game's own booking, so a test leaves the wallet as it found it.
    public static void SetWallet(decimal d) => World.ChargeBuild(Me, new Il2CppSystem.Decimal(d - Wallet));
}
