/*
 * Plays the main menu flows offline through key presses, clicks and the visible text, and checks
 * scene, camera, PlayerPrefs and engine settings along the way. Each test instance gets its own
 * data folder, so every test begins as a first start. Calling Start again on the same folder
 * stands in for a second process that reads what the first one kept. Most tests reach the menu
 * through StartToMenu, which accepts the EULA and declines the tutorial offer. The last test runs
 * against an in-process server for the purchase and loadout-save round trips.
 */
using System;
using System.IO;
using System.Linq;
using Elbevo.Game;
using Elbevo.Game.Gameplay;
using Elbevo.Host;
using Elbevo.Replays;
using Elbevo.Services;
using Elbevo.UI.MenuCamera;
using Elbevo.UI.Preview;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Xunit;
using static Elbevo.Tests.HostRun;

namespace Elbevo.Tests.Host
{
    /// <summary>
    /// The menu jobs through the host's own Boot and MainMenu scenes, offline, played as the player would: key
    /// presses, clicks, and the visible text.
    /// </summary>
    [Collection("Engine")]
    public class MenuTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets a separate folder and
        /// fresh PlayerPrefs.
        /// </summary>
        private readonly string _dataPath = Path.Combine(Path.GetTempPath(), "elbevo-menu-" + Path.GetRandomFileName());

        /// <summary>
        /// This member hides the statically imported HostRun.Start inside this class, so every
        /// start in these tests reuses _dataPath.
        /// </summary>
        private void Start(params string[] args) => HostRun.Start(_dataPath, args);

        /// <summary>
        /// Gives up after 10 seconds instead of HostRun's default of 20.
        /// </summary>
        private static void RunUntil(string text) => HostRun.RunUntil(text, seconds: 10);

        /// <summary>
        /// Enumerating a Transform yields only its direct children. First throws if the stand has
        /// no child with that name.
        /// </summary>
        private static Transform StageChild(string name) => Find<MenuHellmetStand>().transform.Cast<Transform>().First(t => t.name == name);

        /// <summary>
        /// Returns null when no object of that type exists, so a later member access fails.
        /// </summary>
        private static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindFirstObjectByType<T>();

        [Fact]
        public void FirstStart_SplashEulaAndTutorialOffer_ThenSecondStartKeepsConsentAndSettings()
        {
            Start();
            Shows("Press any button");
            // Until the splash is dismissed, the menu's PLAY button is not shown.
            Assert.DoesNotContain("PLAY", Text);

            Key();
            Shows("End User Licence Agreement");
            Click("ACCEPT", 0.5f);
            Shows("Would you like to play the tutorial first?");
            Click("NO", 3f);
            Shows("PLAY");

            // Settings apply at once and are kept.
            Click("settingsButton", 3f);
            Click("languageNextButton");
            Click("qualityPrevButton");
            Click("renderScalePrevButton");
            Click("fullscreenToggle");
            Click("vsyncToggle");
            Click("navAudioButton");
            // Driver.Set returns whether a control with that name took the value.
            Assert.True(Driver.Set("musicVolumeSlider", "0.3"));
            // The music volume label in the newly chosen language shows that the language switch
            // applied without a restart.
            Shows("Musiklautstaerke");
            Assert.Equal(1, QualitySettings.GetQualityLevel());
            Assert.False(Screen.fullScreen);
            Assert.Equal(0, QualitySettings.vSyncCount);
            Click("closeSettingsButton", 3f);
            // Writes the kept values out before the second start reads them.
            PlayerPrefs.Save();

            // A new process starts with the engine defaults; GameSettings.ApplyAll lays the kept values on top.
            QualitySettings.SetQualityLevel(2, true);
            QualitySettings.vSyncCount = 1;
            Screen.fullScreen = true;
            Start();
            Assert.Equal(1, QualitySettings.GetQualityLevel());
            Assert.Equal(0, QualitySettings.vSyncCount);
            Assert.False(Screen.fullScreen);
            Key();
            // Three seconds let the menu and its camera settle.
            Run(3f);
            // No EULA, no second tutorial offer: straight into the menu, in the kept language.
            Assert.DoesNotContain("EULA", Text);
            // The PLAY label in the kept language shows that the language survived the restart.
            Shows("SPIELEN");
            Click("settingsButton", 3f);
            // After the restart, the settings page must still show the 90% and 0.3 values chosen
            // in the first run.
            Shows("90%");
            Click("navAudioButton");
            Shows("0.3");
        }

        [Fact]
        public void TabsMoveTheCameraWithTheStageFade_AndTheFigureStandsOnEachStation()
        {
            StartToMenu();
            var director = Find<MenuCameraDirector>();
            var figure = StageChild("LoadoutSlot").gameObject;
            Assert.Equal(MenuStation.Main, director.CurrentStation);

            // Only 0.2 s runs, so the camera is caught while still travelling between stations.
            Click("navShopButton", 0.2f);
            Assert.True(director.IsTravelling);
            Assert.DoesNotContain("PLAY", Text);   // the stage fade hides the screens while the camera travels
            Assert.False(figure.activeSelf);
            Run(3f);
            Assert.Equal(MenuStation.Shop, director.CurrentStation);
            Assert.True(figure.activeSelf);
            // On arrival the figure is placed exactly on the shop station's stand.
            Assert.Equal(StageChild("Stand Shop").position, figure.transform.position);
            Shows("Buy coins");

            Click("settingsButton", 3f);
            Assert.Equal(MenuStation.Options, director.CurrentStation);
            Assert.False(figure.activeSelf);   // no stand at the settings station
            Click("navSettingsCreditsButton", 3f);
            Assert.Equal(MenuStation.Credits, director.CurrentStation);
        }

        [Fact]
        public void Loadout_GroupsChipsCardsSaveCancelColour_AndTheUnsavedQuestion()
        {
            StartToMenu();
            // Only 0.02 s runs, so the preview rigs are still alive before their stills are taken.
            Click("navLoadoutButton", 0.02f);
            // Each card's picture comes from a skin preview rig that lives until its still is captured.
            Assert.NotEmpty(UnityEngine.Object.FindObjectsByType<SkinPreviewRig>(FindObjectsSortMode.None));
            Run(3f);
            Shows("Helmet");
            Shows("Prototype");
            // With nothing changed, Save starts disabled.
            Assert.False(Driver.Find("loadoutSaveButton").enabledSelf);

            Click("Prototype");
            Assert.True(Driver.Find("loadoutSaveButton").enabledSelf);
            // Cancel drops the pending choice, so Save is disabled again.
            Click("loadoutCancelButton");
            Assert.False(Driver.Find("loadoutSaveButton").enabledSelf);

            Click("Prototype");
            Click("loadoutSaveButton");
            // Saving stores the chosen skin under a per-group PlayerPrefs key.
            Assert.Equal("Prototype", PlayerPrefs.GetString("loadout.Helmet"));

            // Colour preview and the base group with its diorama.
            Key("<Keyboard>/c");
            Assert.Equal(1, PlayerPrefs.GetInt("loadout.previewColor"));
            Click("loadoutGroupBase", 3f);
            Assert.Equal(MenuStation.LoadoutBase, Find<MenuCameraDirector>().CurrentStation);
            Shows("Platform");
            var parts = UnityEngine.Object.FindObjectsByType<SkinPartView>(FindObjectsSortMode.None);
            // The ActiveModel check first tests for a missing model through Unity's object-to-bool
            // conversion.
            Assert.Contains(parts, p => p.ActiveModel && p.ActiveModel.name == "Platform (Hellmet)");

            // Leaving with an unsaved change asks first.
            Click("Prototype");
            Click("navShopButton");
            // An unsaved choice followed by navigation brings up the discard question instead of
            // leaving at once.
            Shows("Discard");
        }

        [Fact]
        public void ShopBuyCoinsStatsReplaysAndHelp()
        {
            StartToMenu();
            Click("navShopButton", 3f);
            Shows("Owned");
            // The first shop card is owned, so it is disabled.
            Assert.False(Driver.Find("shopGrid").Children().First().enabledSelf);   // owned cards are disabled
            Shows("5000 COINS");
            Click("buyCoinsButton", 0.5f);
            // Buying coins raises the balance from 5000 to 5500.
            Shows("5500 COINS");

            Click("navStatsButton", 3f);
            Shows("Win rate");
            // A stat with no value shows "-" as a line of its own.
            Assert.Contains("-", Text.Split('\n'));
            Click("statsTabMatches");
            Shows("No matches played yet.");

            Click("navReplaysButton", 3f);
            Shows("No replays recorded yet.");
            Click("replayFolderButton");
            // The folder button leaves the replay folder in place on disk.
            Assert.True(Directory.Exists(ReplayLibrary.Folder));

            Click("navHelpButton", 3f);
            Shows("Start tutorial");
            Click("helpTabRules");
            Assert.DoesNotContain("Start tutorial", Text);
            Click("helpTabTutorial");
            Click("Start tutorial", 0.5f);
            // Starting the tutorial from help loads the game scene.
            Assert.True(SceneManager.GetSceneByName("GameScene").isLoaded);
        }

        [Fact]
        public void LocalLobby_MapBotsRulesMusic_StartNeedsAnOpponent_AndTheLineupShowsTheHumanPlayers()
        {
            StartToMenu();
            Click("hostButton", 3f);
            Shows("Limbo");
            Click("mapNextButton");
            Shows("Dunes");
            Click("confirmCreateLobbyButton", 3f);
            Assert.Equal(MenuStation.Lobby, Find<MenuCameraDirector>().CurrentStation);
            Shows("Bot 3");
            // Only the host counts as occupied in the lineup, even though the lobby lists Bot 3.
            Assert.Equal(1, Find<MenuLobbyLineup>().Occupied);   // the host; bots stand on no stand

            Click("lobbyTabRules");
            Shows("Classic");
            Click("matchDurationNextButton");
            Shows("10 min");
            Click("friendlyFireToggle");
            Click("lobbyTabMusic");
            Click("lobbyTabPlayers");

            // After advancing the slot type on rows 1 to 3, fewer than two players or bots remain,
            // so start is disabled.
            foreach (var row in new[] { 1, 2, 3 }) Click("slotTypeNext_" + row);
            Shows("At least two players or bots are needed.");
            Assert.False(Driver.Find("startGameButton").enabledSelf);

            // One more step on row 1 fills enough slots for Start to enable.
            Click("slotTypeNext_1");
            Click("startGameButton", 0.5f);
            Assert.True(SceneManager.GetSceneByName("GameScene").isLoaded);
            // Starting the match unloads the menu scene.
            Assert.False(SceneManager.GetSceneByName(Scenes.MainMenu).isLoaded);
        }

        [Fact]
        public void ExitAsksFirst_MusicAtmosphereAndIdleCreatureRun()
        {
            StartToMenu();
            var music = Find<AudioPlayer>().transform.Cast<Transform>().First(t => t.name == "Music").GetComponent<AudioSource>();
            Assert.Equal("Elbufer", music.clip.name);
            Assert.Equal(FogMode.Linear, RenderSettings.fogMode);
            // Only a range is checked for the creature's animation speed, not an exact value.
            Assert.InRange(Find<MenuIdleCreature>().GetComponent<Animator>().speed, 0.85f, 1.15f);

            Click("exitButton");
            Shows("Are you sure you want to exit?");
            Click("Cancel");
            // Cancel closes the question without asking the driver to quit.
            Assert.False(Driver.QuitRequested);
            Click("exitButton");
            Click("Exit");
            Assert.True(Driver.QuitRequested);
        }

        [Fact]
        public void KeysAndGamepadDriveTheMenu()
        {
            StartToMenu();                              // focus on the Play panel's Host game
            Key("<Gamepad>/dpad/up", 0.95f);            // a move at once, then every 0.1 s after 0.5 s: six
            Key("<Gamepad>/buttonSouth", 0.1f);
            Run(3f);
            // Six moves up from Host game followed by a confirm land on the replays page.
            Shows("No replays recorded yet.");

            Click("exitButton");
            Shows("Are you sure you want to exit?");
            // Escape dismisses the exit question without quitting.
            Key("<Keyboard>/escape");
            Assert.DoesNotContain("Are you sure you want to exit?", Text);
            Assert.False(Driver.QuitRequested);
        }

        [Fact]
        public void Online_PurchaseAsksAndShowsTheServersRefusal_AndASecondStartKeepsTheSavedLoadout()
        {
            // Points the Steam layer at a temporary folder for this test only.
            var steamDir = Directory.CreateTempSubdirectory("elbevo-menu-steam").FullName;
            Environment.SetEnvironmentVariable("ELBEVO_STEAM_DIR", steamDir);
            // The using declaration disposes the server when the test method ends.
            using var server = Elbevo.Server.ServerHost.Start(0, 0, "127.0.0.1");
            // Passing an API URL instead of --offline makes the client use the server.
            Start("--api-url", server.Url);
            Key();
            Click("ACCEPT");
            // The progress indicator shows while the services answer (sign-in, then the player data).
            Assert.Matches("Connecting to server...|Loading initial data...", Text);
            RunUntil("tutorial first");
            Click("NO", 3f);

            Click("navShopButton", 3f);
            RunUntil("Prototype");   // the offer comes from the server in real time
            Click("Prototype");
            // A purchase asks for confirmation before it is sent.
            Shows("Buy Prototype for 500 coins?");
            Click("Buy");
            // Paying 500 of the 5000 starting coins leaves 4500.
            RunUntil("4500 COINS");
            Click("Nachtschicht");
            Click("Buy");
            // The second purchase is refused by the server, and its message is shown in a dialog
            // closed with OK.
            RunUntil("Dafuer reicht dein Guthaben nicht.");
            Click("OK");

            Click("navLoadoutButton", 3f);
            Click("Prototype");
            Click("loadoutSaveButton");
            // Fifty frames with 10 ms sleeps give the save about half a second of real time to
            // reach the server.
            for (var i = 0; i < 50; i++, System.Threading.Thread.Sleep(10)) Driver.Step();   // the save reaches the server
            PlayerPrefs.Save();

            // The second start uses the same data folder and server, so both the local and
            // server-side state are kept.
            Start("--api-url", server.Url);
            Key();
            RunUntil("4500 COINS");
            Run(3f);
            Click("navLoadoutButton", 3f);
            // Save disabled means the loaded loadout already matches the saved choice.
            Assert.False(Driver.Find("loadoutSaveButton").enabledSelf);
            Shows("Prototype");
            Assert.Equal("Prototype", PlayerPrefs.GetString("loadout.Helmet"));
            // Clears the Steam folder setting and deletes the folder so later tests do not see it.
            Environment.SetEnvironmentVariable("ELBEVO_STEAM_DIR", null);
            Directory.Delete(steamDir, true);
        }
    }
}
