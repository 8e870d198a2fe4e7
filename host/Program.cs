// Entry point: starts the stand-in engine, loads the first scene (Boot), runs a frame per 1/60 s and reads player commands from stdin.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using UnityEngine;

namespace Elbevo.Host
{
    public static class Program
    {
        const float FrameTime = 1f / 60f;

        public static int Main(string[] args)
        {
            var first = FirstScene(args);
            if (first == null) return 2;

            Scenes.Start();
            try { Driver.LoadFirstScene(first); }
            catch (KeyNotFoundException)
            {
                Console.Error.WriteLine($"Unknown scene '{first}'. Scenes: {Scenes.Boot}, {Scenes.MainMenu}, {Scenes.Game}");
                return 2;
            }

            var commands = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null) commands.Add(line);
                commands.CompleteAdding();
            }) { IsBackground = true }.Start();

            var clock = Stopwatch.StartNew();
            long frames = 0, waitUntilFrame = 0;
            while (!Driver.QuitRequested)
            {
                while (frames >= waitUntilFrame && !Driver.QuitRequested && commands.TryTake(out var line))
                    waitUntilFrame = frames + Run(line);
                if (frames >= waitUntilFrame && commands.IsCompleted) break;   // stdin ended: no quit can come any more

                Driver.Step(FrameTime);
                frames++;
                var ahead = frames * FrameTime - clock.Elapsed.TotalSeconds;
                if (ahead > 0) Thread.Sleep(TimeSpan.FromSeconds(ahead));
            }
            PlayerPrefs.Save();
            return 0;
        }

        /// <summary>Reads the start's settings and returns the first scene (Boot unless --scene names another); null,
        /// with a message, for an unknown argument. --api-url URL, --offline and Steam's invite +connect_lobby ID stay
        /// on the command line, where the game code itself reads them (Environment.GetCommandLineArgs).</summary>
        public static string FirstScene(string[] args)
        {
            var scene = Scenes.Boot;
            for (int i = 0; i < args.Length; i++)
            {
                if ((args[i] == "--api-url" || args[i] == "+connect_lobby") && i + 1 < args.Length) i++;
                else if (args[i] == "--scene" && i + 1 < args.Length) scene = args[++i];
                else if (args[i] != "--offline")
                {
                    Console.Error.WriteLine($"Unknown argument '{args[i]}'. Usage: [--api-url URL] [--offline] [--scene NAME] [+connect_lobby LOBBY_ID]");
                    return null;
                }
            }
            return scene;
        }

        /// <summary>Runs one command; returns the number of frames to run before the next one.</summary>
        static long Run(string line)
        {
            // click takes the rest of the line (a text with spaces: "click Start tutorial"), set the rest as the value.
            var text = line.Trim();
            var parts = text.Split(' ', text.StartsWith("click ") ? 2 : 3, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return 0;
            try
            {
                switch (parts[0])
                {
                    case "click" when parts.Length >= 2: if (!Driver.Click(parts[1])) Console.Error.WriteLine($"click: no shown, enabled '{parts[1]}'"); break;
                    case "set" when parts.Length >= 3: if (!Driver.Set(parts[1], parts[2])) Console.Error.WriteLine($"set: no shown field, slider or toggle '{parts[1]}'"); break;
                    case "press" when parts.Length >= 2: Driver.Press(parts[1]); break;
                    case "release" when parts.Length >= 2: Driver.Release(parts[1]); break;
                    case "move" when parts.Length >= 3:   // move <Mouse>/position 960 300
                        var xy = parts[2].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        Driver.SetValue(parts[1], float.Parse(xy[0], CultureInfo.InvariantCulture), xy.Length > 1 ? float.Parse(xy[1], CultureInfo.InvariantCulture) : 0f);
                        break;
                    case "wait" when parts.Length >= 2:
                        return (long)Math.Round(double.Parse(parts[1], CultureInfo.InvariantCulture) / FrameTime);
                    case "show": Console.WriteLine(Driver.VisibleText()); break;
                    case "quit": Application.Quit(); break;
                    default: Console.Error.WriteLine($"Unknown command '{line}'. Commands: click NAME, set NAME VALUE, press KEY, release KEY, move CONTROL X [Y], wait SECONDS, show, quit"); break;
                }
            }
            catch (Exception e) { Console.Error.WriteLine($"{parts[0]}: {e.Message}"); }
            return 0;
        }
    }
}
