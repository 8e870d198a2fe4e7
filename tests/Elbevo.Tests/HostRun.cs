using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Elbevo.Host;
using Elbevo.Services;
using Reflex.Extensions;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Elbevo.Tests
{
    /// <summary>The program as a player runs it: started with its command line, frames, keys, clicks, visible text.</summary>
    public static class HostRun
    {
        private static readonly FieldInfo s_commandLine =
            typeof(Environment).GetField("s_commandLineArgs", BindingFlags.Static | BindingFlags.NonPublic);

        /// <summary>Runs start with the process command line set to the given arguments.</summary>
        public static T WithCommandLine<T>(string[] args, Func<T> start)
        {
            var saved = s_commandLine.GetValue(null);
            s_commandLine.SetValue(null, new[] { "Elbevo" }.Concat(args).ToArray());
            try { return start(); }
            finally { s_commandLine.SetValue(null, saved); }
        }

        /// <summary>Starts the program on a data folder (new temp one if null) as `--offline` or with the given
        /// arguments (the first scene as the host reads it), and runs half a second; returns the data folder.</summary>
        public static string Start(string dataPath = null, params string[] args)
        {
            Driver.DataPath = dataPath ??= Directory.CreateTempSubdirectory("elbevo-run").FullName;
            Localization.Reload();   // a new process reads the language from its own PlayerPrefs
            args = args.Length == 0 ? new[] { "--offline" } : args;
            WithCommandLine(args, () => { Scenes.Start(); return 0; });
            Driver.LoadFirstScene(Program.FirstScene(args));
            Run(0.5f);
            return dataPath;
        }

        /// <summary>First start to the menu: any key, EULA accepted, tutorial offer declined, camera at rest.</summary>
        public static string StartToMenu()
        {
            var dataPath = Start();
            Key();
            Click("ACCEPT", 0.5f);
            Click("NO", 3f);
            return dataPath;
        }

        /// <summary>First online start to the menu: any key, EULA accepted, the services answered, tutorial offer
        /// declined, camera at rest.</summary>
        public static void StartOnlineToMenu(string dataPath, string apiUrl)
        {
            Start(dataPath, "--api-url", apiUrl);
            Key();
            Click("ACCEPT");
            RunUntil("tutorial first");
            Click("NO", 3f);
        }

        /// <summary>Runs frames in real time (HTTP replies and the game server take real time) until the text shows
        /// and done holds, at most the given seconds.</summary>
        public static void RunUntil(string text, Func<bool> done = null, double seconds = 20) =>
            RunUntil(() => Text.Contains(text) && (done == null || done()), () => $"'{text}' not in:\n{Text}", seconds);

        public static void RunUntil(Func<bool> done, Func<string> failure, double seconds = 20)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            var last = 0.0;
            while (!done())
            {
                Assert.True(clock.Elapsed.TotalSeconds < seconds, failure());
                System.Threading.Thread.Sleep(10);
                var now = clock.Elapsed.TotalSeconds;
                Driver.Step((float)Math.Min(now - last, 0.05));
                SteamAPI.RunCallbacks();   // SteamManager's per-frame call, for clients signed in through SteamAPI alone
                last = now;
            }
        }

        /// <summary>Game time in frames of dt (default 1/60 s).</summary>
        public static void Run(float seconds, float dt = 1f / 60f)
        {
            for (var i = 0; i < Math.Round(seconds / dt); i++) Driver.Step(dt);
        }

        public static void Key(string key = "<Keyboard>/space", float hold = 0.1f)
        {
            Driver.Press(key);
            Run(hold);
            Driver.Release(key);
            Run(0.1f);
        }

        public static void Click(string name, float seconds = 0.2f)
        {
            Assert.True(Driver.Click(name), $"no shown, enabled {name} in:\n{Text}");
            Run(seconds);
        }

        public static string Text => Driver.VisibleText();

        public static void Shows(string text) => Assert.True(Text.Contains(text), $"'{text}' not in:\n{Text}");

        public static bool Loaded(string scene) => (scene.EndsWith(".unity") ? SceneManager.GetSceneByPath(scene) : SceneManager.GetSceneByName(scene)).isLoaded;

        public static T Service<T>() => SceneManager.GetSceneByName(Scenes.Boot).GetSceneContainer().Resolve<T>();
    }
}
