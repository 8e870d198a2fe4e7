// Boot and MainMenu, composed as their scene files would hold them. Art is blank placeholders.
using System;
using System.Linq;
using Elbevo.Boot;
using Elbevo.Game;
using Elbevo.Game.Gameplay;
using Elbevo.Game.Gameplay.Hellmet;
using Elbevo.Services;
using Elbevo.UI.Components;
using Elbevo.UI.MenuCamera;
using Elbevo.UI.Preview;
using Elbevo.UI.Screens;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace Elbevo.Host
{
    public static partial class Scenes
    {
        public const string MainMenu = "MainMenu";

        static void RegisterMenu()
        {
            Driver.RegisterScene(Boot, BuildBoot);
            Driver.RegisterScene(MainMenu, BuildMainMenu);
        }

        static void BuildBoot(Scene scene)
        {
            new GameObject("EnsureBootLoaded").AddComponent<EnsureBootLoaded>();

            var boot = new GameObject("Bootstrap");
            // Each Set returns the AudioPlayer, so the music source, a single sfx source and the
            // mixer all land on it.
            var audio = Set(Set(Set(boot.AddComponent<AudioPlayer>(), "musicSource", Child("Music", boot.transform).gameObject.AddComponent<AudioSource>()),
                "sfxSources", new[] { Child("Sfx", boot.transform).gameObject.AddComponent<AudioSource>() }), "mixer", new AudioMixer());
            // The player that joins: a PlayerInput prefab holding the project's actions asset (Player and UI maps).
            var players = boot.AddComponent<PlayerInputManager>();
            // This is a prefab root; PlayerInputManager instantiates joining players from it.
            players.playerPrefab = Driver.NewPrefab("PlayerInput");
            // The actions asset is loaded from Resources at Input/Controls.
            players.playerPrefab.AddComponent<PlayerInput>().actions = Resources.Load<InputActionAsset>("Input/Controls");
            Set(Set(boot.AddComponent<Bootstrap>(), "playerInputManager", players), "audioPlayer", audio);

            // Above the menu (0): loading screen, progress indicator, then the confirmation box on top.
            Overlay<LoadingScreenController>("LoadingScreen", 10);
            Overlay<ProgressIndicatorController>("ProgressIndicator", 20);
            Overlay<ConfirmationBoxController>(null, 30);
        }

        static void BuildMainMenu(Scene scene)
        {
            // The stage: the camera on its dolly track (a stop per station), a stand per station showing the figure.
            var stage = new GameObject("MenuStage");
            var camera = Child("MenuCamera", stage.transform).gameObject.AddComponent<CinemachineCamera>();
            camera.gameObject.AddComponent<CinemachineSplineDolly>();
            // There is one stop per MenuStation value, and splinePosition is that value's index in
            // Enum.GetValues order: the first is 0, the next 1. A new station therefore adds a
            // stop and shifts every stop after it.
            var stops = ((MenuStation[])Enum.GetValues(typeof(MenuStation)))
                .Select((s, i) => new MenuCameraDirector.MenuCameraStop { station = s, splinePosition = i }).ToList();
            // LoadoutBase must stay last, because the diorama takes stands.Last() as its stand.
            var stands = new[] { MenuStation.Splash, MenuStation.Main, MenuStation.Play, MenuStation.Shop, MenuStation.Loadout,
                    MenuStation.LoadoutCharacter, MenuStation.LoadoutBase }
                .Select(s => new MenuHellmetStand.StationStand { station = s, stand = Child("Stand " + s, stage.transform) }).ToList();
            // The prefab figure goes to the screens and the lobby lineup; the child figure is live
            // on the stage.
            var hellmetPrefab = Hellmet(Driver.NewPrefab("Hellmet"));
            var figure = Hellmet(Child("LoadoutSlot", stage.transform).gameObject);

            // The menu document; ScreenManager is created (so wakes) before UIManager.
            var ui = new GameObject("UI");
            var document = ui.AddComponent<UIDocument>();
            document.visualTreeAsset = Driver.LoadView("MainMenu");
            var director = Set(Set(stage.AddComponent<MenuCameraDirector>(), "menuCamera", camera), "stops", stops);
            var fade = Set(stage.AddComponent<MenuStageFade>(), "uiDocument", document);
            var flow = Set(Set(Set(stage.AddComponent<MenuCameraFlow>(), "director", director), "stageFade", fade), "uiDocument", document);
            var hellmetStand = Set(Set(Set(stage.AddComponent<MenuHellmetStand>(), "director", director), "hellmet", figure.transform), "stands", stands);
            var diorama = Set(Set(Set(Set(Child("BaseDiorama", stage.transform).gameObject.AddComponent<MenuBaseDiorama>(),
                "platform", Part("Platform", LoadoutSlot.Platform, stage.transform)), "house", Part("House", LoadoutSlot.House, stage.transform)),
                "stand", stands.Last().stand), "hellmetStand", hellmetStand);
            var lineup = Set(Child("LobbyLineup", stage.transform).gameObject.AddComponent<MenuLobbyLineup>(), "hullPrefab", hellmetPrefab);
            Child("IdleCreature", stage.transform).gameObject.AddComponent<MenuIdleCreature>();
            stage.AddComponent<MenuAtmosphere>();

            // The preview rig is a prefab with its own camera and an anchor child named
            // GameObjectSpot.
            var preview = Driver.NewPrefab("Preview").AddComponent<SkinPreviewRig>();
            Set(Set(preview, "previewCamera", Child("Camera", preview.transform).gameObject.AddComponent<Camera>()),
                "anchor", Child("GameObjectSpot", preview.transform));

            var screens = ui.AddComponent<ScreenManager>();
            // Its UnityEvents have no initializer: they exist because Unity deserializes them.
            foreach (var f in typeof(ScreenManager).GetFields().Where(f => f.FieldType.Namespace == "UnityEngine.Events" && f.GetValue(screens) == null))
                Set(screens, f.Name, Activator.CreateInstance(f.FieldType));
            Set(Set(Set(Set(screens, "previewCardPrefab", preview), "hellmetPreviewPrefab", hellmetPrefab), "menuCameraFlow", flow), "lobbyLineup", lineup);
            var manager = new GameObject("UIManager").AddComponent<UIManager>();
            Set(Set(Set(Set(manager, "screenManager", screens), "mainHellmetController", figure), "baseDiorama", diorama),
                "previewTeamColors", new[] { Color.red, Color.blue, Color.green, Color.yellow });
            Set(new GameObject("MenuMusic").AddComponent<MapMusic>(), "fallbackTrack", MusicTrack.Load("Elbufer"));
        }

        /// <summary>A Boot overlay: a UIDocument with its view (none: built in code) and sorting order, then its controller.</summary>
        static void Overlay<T>(string view, float sortingOrder) where T : Component
        {
            var go = new GameObject(typeof(T).Name);
            var document = go.AddComponent<UIDocument>();
            document.visualTreeAsset = view == null ? null : Driver.LoadView(view);
            document.sortingOrder = sortingOrder;
            go.AddComponent<T>();
        }

        /// <summary>A hellmet figure with blank renderers and material.</summary>
        static HellmetController Hellmet(GameObject go)
        {
            // Menu figures use the Elbevo/Hellmet shader, unlike the URP Lit placeholders used in
            // the match.
            var hellmet = Set(go.AddComponent<HellmetController>(), "hellmetMaterial", new Material(Shader.Find("Elbevo/Hellmet")));
            foreach (var part in new[] { "helmet", "face", "body", "legs" })
                Set(hellmet, part + "Renderer", Child(part, go.transform).gameObject.AddComponent<SkinnedMeshRenderer>());
            return hellmet;
        }

        static SkinPartView Part(string name, LoadoutSlot slot, Transform parent)
            => Set(Set(Child(name, parent).gameObject.AddComponent<SkinPartView>(), "slot", slot), "teamMaterial", new Material(Shader.Find("Elbevo/Hellmet")));

        /// <summary>A child object, parented before any component is added.</summary>
        static Transform Child(string name, Transform parent)
        {
            // This overload takes the name first and the Transform second, the reverse of
            // Child(GameObject, string); the argument types keep the two apart.
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            return t;
        }
    }
}
