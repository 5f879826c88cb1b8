// Stand-in for the companion app (ZenraNo): the command-line front of Link.
//
//   dotnet run --project stubs/Companion -- [--timeout S] [--connect-timeout S] ACTION [name=value ...] [ACTION ...]
//
// Serves the pipe, waits for the plug-in's hello, sends each ACTION as a cmd line and prints every
// line the plug-in sends (on standard output, as received) until each command has its result or
// error. With no ACTION it reads command lines ("ACTION name=value ...") from standard input until
// its end. Status text goes to standard error.
// Exit codes: 0 every command answered (result or error), 1 bad arguments or a bad input line,
// 2 no plug-in connected in time, 3 a command got no answer (timeout or the session ended).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Companion;

internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        TimeSpan replyTimeout = TimeSpan.FromSeconds(120);
        TimeSpan connectTimeout = TimeSpan.FromSeconds(60);
        int first = 0;
        while (first < args.Length && args[first].StartsWith("--", StringComparison.Ordinal))
        {
            string opt = args[first];
            if (opt == "--help" || opt == "-h") { Usage(); return 0; }
            if ((opt == "--timeout" || opt == "--connect-timeout") && first + 1 < args.Length
                && double.TryParse(args[first + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out double sec) && sec > 0)
            {
                if (opt == "--timeout") replyTimeout = TimeSpan.FromSeconds(sec);
                else connectTimeout = TimeSpan.FromSeconds(sec);
                first += 2;
                continue;
            }
            Console.Error.WriteLine("companion: unknown or incomplete option '" + opt + "'");
            Usage();
            return 1;
        }

        var commands = Link.ParseCommands(args[first..], out string? error);
        if (error != null) { Console.Error.WriteLine("companion: " + error); Usage(); return 1; }
        bool fromStdin = commands.Count == 0;

        using var link = new Link();
        link.LineReceived += line => Console.Out.WriteLine(line);
        link.Note += text => Console.Error.WriteLine("companion: " + text);
        using var stop = new CancellationTokenSource();
        // Ctrl+C ends the wait; the link is still disposed, so the discovery file goes away.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };

        link.Start();
        Console.Error.WriteLine("companion: serving pipe " + link.PipeName + "; discovery file " + link.DiscoveryFile);
        try
        {
            await link.WaitForHelloAsync(connectTimeout, stop.Token);
        }
        catch (TimeoutException e) { Console.Error.WriteLine("companion: " + e.Message); return 2; }
        catch (OperationCanceledException) { Console.Error.WriteLine("companion: stopped"); return 2; }

        var ids = new List<string>();
        int bad = 0;
        try
        {
            if (!fromStdin)
            {
                foreach (var c in commands) ids.Add(await Send(link, c.Action, c.Params, connectTimeout));
            }
            else
            {
                string? text;
                while ((text = await Console.In.ReadLineAsync(stop.Token)) != null)
                {
                    string trimmed = text.Trim();
                    if (trimmed.Length == 0 || trimmed.StartsWith('#')) continue;
                    var parsed = Link.ParseCommands(Link.SplitWords(trimmed), out string? lineError);
                    if (lineError != null || parsed.Count != 1)
                    {
                        Console.Error.WriteLine("companion: bad command line '" + trimmed + "': "
                                                + (lineError ?? "one ACTION per line"));
                        bad++;
                        continue;
                    }
                    ids.Add(await Send(link, parsed[0].Action, parsed[0].Params, connectTimeout));
                }
            }
        }
        catch (Exception e) when (e is TimeoutException || e is InvalidOperationException || e is IOException)
        {
            Console.Error.WriteLine("companion: a command could not be sent: " + e.Message);
            return 3;
        }
        catch (OperationCanceledException) { Console.Error.WriteLine("companion: stopped"); return 3; }

        // Every command is waited for in parallel against the same deadline.
        var waits = new List<Task<string?>>();
        foreach (string id in ids) waits.Add(link.WaitForReplyAsync(id, replyTimeout));
        string?[] replies;
        try { replies = await Task.WhenAll(waits).WaitAsync(stop.Token); }
        catch (OperationCanceledException) { Console.Error.WriteLine("companion: stopped"); return 3; }

        int missing = 0;
        for (int i = 0; i < ids.Count; i++)
        {
            if (replies[i] != null) continue;
            missing++;
            Console.Error.WriteLine("companion: no answer to command " + ids[i]);
        }
        if (missing > 0) return 3;
        return bad > 0 ? 1 : 0;
    }

    private static async Task<string> Send(Link link, string action, Dictionary<string, object?> ps, TimeSpan waitReady)
    {
        string id = await link.SendAsync(action, ps, waitReady: waitReady);
        Console.Error.WriteLine("companion: sent " + id + " " + action);
        return id;
    }

    private static void Usage()
    {
        Console.Error.WriteLine("usage: Companion [--timeout S] [--connect-timeout S] ACTION [name=value ...] [ACTION ...]");
        Console.Error.WriteLine("       with no ACTION, command lines \"ACTION name=value ...\" are read from standard input");
        Console.Error.WriteLine("       values: numbers as numbers, true/false as bools, anything else as text");
    }
}
