// The runner: stands in for BepInEx's IL2CPP loader and the game's executable. It loads the mod's
// assembly, calls Load() on each [BepInPlugin] BasePlugin, boots the game stand-in, runs the frame
// loop at about 60 frames a second and reads the player's commands, one a line, from standard input.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using Core;
using UnityEngine;

internal static class Program
{
    private static readonly BlockingCollection<string> Commands = new();
    private static bool _quit;

    private static int Main(string[] args)
    {
        string modPath = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "PvPMod.dll");
        var mod = Assembly.LoadFrom(modPath);
        // Every type in this one assembly that derives from BasePlugin and carries [BepInPlugin]
        // is created and loaded, in the order GetTypes returns them. BepInEx instead scans its
        // plugins folder, orders plug-ins by [BepInDependency] and skips those whose
        // [BepInProcess] does not match.
        foreach (var type in mod.GetTypes().Where(t => typeof(BasePlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
        {
            Console.WriteLine($"[Host] Loading plug-in {type.GetCustomAttribute<BepInPlugin>().Name}");
            ((BasePlugin)Activator.CreateInstance(type)).Load();
        }

        GameStandIn.Boot();
        new Thread(ReadInput) { IsBackground = true }.Start();

        var clock = Stopwatch.StartNew();
        double waitUntil = 0;
        long frame = 0;
        while (!_quit)
        {
            if (clock.Elapsed.TotalSeconds >= waitUntil && Commands.TryTake(out string line))
            {
                try { waitUntil = Run(line.Trim(), clock.Elapsed.TotalSeconds); }
                catch (Exception ex) { Console.WriteLine($"[Host] {line}: {ex.Message}"); }
                if (_quit) break;
            }
            PlayerLoopStandIn.Tick();
            frame++;
            double ahead = frame / 60.0 - clock.Elapsed.TotalSeconds;
            if (ahead > 0) Thread.Sleep(TimeSpan.FromSeconds(ahead));
        }

        PlayerLoopStandIn.Quit();
        Console.WriteLine("[Host] Bye.");
        Console.Out.Flush();
        return 0;
    }

    private static void ReadInput()
    {
        string line;
        while ((line = Console.ReadLine()) != null)
            if (line.Trim().Length > 0) Commands.Add(line);
        Commands.Add("exit");
    }

    /// <summary>Runs one command; returns the clock time before which no next command runs.</summary>
    private static double Run(string line, double now)
    {
        string[] parts = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        string arg = parts.Length > 1 ? parts[1].Trim() : string.Empty;
        string[] args = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string result;
        switch (parts[0].ToLowerInvariant())
        {
            case "ui": result = "ui\n" + StandInDebug.DescribeActiveTree() + "\n(end of ui)"; break;
            case "click": result = StandInDebug.Click(arg) ? "clicked " + arg : "no active button under " + arg; break;
            case "key":
                if (!Enum.TryParse(arg, true, out UnityEngine.InputSystem.Key key)) { result = "unknown key " + arg; break; }
                UnityEngine.InputSystem.Keyboard.PressForOneFrame(key);
                result = "pressed " + key; break;
            case "clip":
                if (arg.Length > 0) GUIUtility.systemCopyBuffer = arg;
                result = "clipboard: " + GUIUtility.systemCopyBuffer; break;
            case "wait":
                double seconds = double.Parse(arg, System.Globalization.CultureInfo.InvariantCulture);
                Console.WriteLine($"[Host] waiting {seconds}s");
                return now + seconds;
            case "king": result = GameStandIn.PickKing(arg) ? "picked " + arg : "no king " + arg; break;
            case "place": result = GameStandIn.Place(args[0], args.Length > 1 ? int.Parse(args[1]) : 1); break;
            case "battle": result = GameStandIn.StartBattle(); break;
            case "endwave": result = GameStandIn.EndWave(args[0] == "win", float.Parse(args[1], System.Globalization.CultureInfo.InvariantCulture)); break;
            case "shop": result = GameStandIn.OpenShop(); break;
            case "reroll": result = GameStandIn.Reroll(); break;
            case "hideshop": result = GameStandIn.HideShop(); break;
            case "pause": result = GameStandIn.Pause(arg); break;
            case "web": result = GameStandIn.WebRequest(arg); break;
            case "token": result = GameStandIn.RequestToken(); break;
            case "submit": result = GameStandIn.SubmitRun(); break;
            case "mission": result = GameStandIn.SaveMission(); break;
            case "achievement": result = GameStandIn.Achievement(arg); break;
            case "exit": _quit = true; result = "exiting"; break;
            default: result = "unknown command: " + line; break;
        }
        Console.WriteLine("[Host] " + result);
        Console.Out.Flush();
        return now;
    }
}
