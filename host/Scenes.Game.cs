// GameScene, composed as its scene file would hold it: the match loop, world drawing with its pooled views,
// camera rig, HUDs. Art is blank placeholders holding the components and child references the scripts use.
using Elbevo.Boot;
using Elbevo.Game;
using Elbevo.Game.Gameplay;
using Elbevo.Game.Gameplay.Hellmet;
using Elbevo.Game.Utils;
using Elbevo.Networking;
using Elbevo.Services;
using Elbevo.Services.Installers;
using Elbevo.UI.Screens;
using TMPro;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.Animations.Rigging;
using UnityEngine.Events;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using Button = UnityEngine.UI.Button;
using UnityEngine.UIElements;

namespace Elbevo.Host
{
    public static partial class Scenes
    {
        /// <summary>
        /// The name a `--scene` argument must give to start here instead of Boot; Program also
        /// lists it in its unknown-scene message.
        /// </summary>
        public const string Game = "GameScene";

        /// <summary>
        /// Registers this scene's builder together with the map scenery scenes, so both are known
        /// before any load is asked for.
        /// </summary>
        static void RegisterGame()
        {
            // Once the name is registered, `Driver.LoadFirstScene` can find it; an unregistered
            // name surfaces in Program as the KeyNotFoundException that ends the run with exit
            // code 2.
            Driver.RegisterScene(Game, BuildGameScene);
            RegisterMaps();
        }

        static void BuildGameScene(Scene scene)
        {
            new GameObject("EnsureBootLoaded").AddComponent<EnsureBootLoaded>();
            new GameObject("Installer").AddComponent<GameSceneInstaller>();
            new GameObject("MatchData").AddComponent<MatchData>();

            // Each pooled kind gets one template built here, with its fields filled before the
            // pool ever uses it.
            var pool = new GameObject("ObjectPool").AddComponent<ObjectPool>();
            Set(pool, "hellmetController", HellmetPrefab());
            Set(pool, "boxScript", BoxPrefab());
            Set(pool, "itemPrefab", ItemPrefab());
            Set(pool, "projectile", ProjectilePrefab());
            Set(pool, "hitScan", NewPrefab("HitScan").AddComponent<HitScanScript>());
            Set(pool, "vehicle", VehiclePrefab());
            var platform = NewPrefab("BasePlatform");
            // `Set` hands back the object it was given, so the BaseManager can be made, given its
            // skin view and stored in the pool in one expression. The view sits on the platform's
            // own VisualObject child.
            Set(pool, "baseManager", Set(platform.AddComponent<BaseManager>(), "view", SkinView(platform, "Platform", LoadoutSlot.Platform)));
            Set(pool, "baseHouse", HousePrefab());
            Set(pool, "towerPrefab", TowerPrefab());

            // Camera: a bare Cinemachine rig camera posed by the CameraManager, and the rendering camera with the brain.
            var brain = new GameObject("Main Camera");
            var camera = brain.AddComponent<Camera>();
            brain.AddComponent<CinemachineBrain>();
            brain.AddComponent<UniversalAdditionalCameraData>();
            // The rig camera is bare and has no link to the brain object. The camera manager gets
            // the brain's transform and a separate AudioListener object, not the Camera component.
            var cameras = new GameObject("CameraManager").AddComponent<CameraManager>();
            Set(cameras, "rigCamera", new GameObject("RigCamera").AddComponent<CinemachineCamera>());
            Set(cameras, "brainCamera", brain.transform);
            Set(cameras, "audioListener", new GameObject("AudioListener").AddComponent<AudioListener>().transform);

            // MapRenderer sits on the same object as WorldRenderer. The edge wall gets a
            // MeshFilter with no mesh, so its mesh has to come from MapEdgeWall.
            var world = new GameObject("WorldRenderer");
            var renderer = world.AddComponent<WorldRenderer>();
            Set(renderer, "mapRenderer", world.AddComponent<MapRenderer>());
            var wall = Child(world, "EdgeWall");
            wall.AddComponent<MeshFilter>();
            wall.AddComponent<MeshRenderer>().sharedMaterial = Placeholder("EdgeWall");
            Set(renderer, "edgeWall", wall.AddComponent<MapEdgeWall>());
            // The inner `Set` turns off `playOnStart` on MapMusic, and the outer one stores the
            // component in the renderer.
            Set(renderer, "mapMusic", Set(world.AddComponent<MapMusic>(), "playOnStart", false));
            var boxBreak = NewPrefab("BoxBreak");
            var breakEffect = boxBreak.AddComponent<BoxBreakEffect>();
            // Each string names both the child object and the BoxBreakEffect field it fills. For
            // example, "sparks" makes a child called sparks whose ParticleSystem goes into the
            // sparks field.
            foreach (var part in new[] { "frameShards", "panelShards", "bolts", "sparks", "dust", "flash" })
                Set(breakEffect, part, Child(boxBreak, part).AddComponent<ParticleSystem>());
            Set(renderer, "boxBreakEffect", breakEffect);
            Set(renderer, "deathSplatter", SplatterPrefab());
            Set(renderer, "boxDestroySound", Clip("BoxDestroy"));
            Set(renderer, "deathSound", Clip("Death"));

            // Debug connect/start panel (uGUI); its start button starts a local dev match.
            var hudObject = new GameObject("HUD");
            // The start button is kept in a local as well as set on the HUD, because the session's
            // listener is attached to it at the end.
            var hud = hudObject.AddComponent<HUD>();
            var start = Child(hudObject, "startButton").AddComponent<Button>();
            Set(hud, "ipPort", Child(hudObject, "ipPort").AddComponent<TMP_InputField>());
            Set(hud, "startButton", start);
            Set(hud, "connectButton", Child(hudObject, "connectButton").AddComponent<Button>());
            Set(hud, "pickDeviceText", Child(hudObject, "pickDeviceText"));
            // The HUD gets its own empty event object, so `connectButtonClick` is not left unset.
            Set(hud, "connectButtonClick", new UnityEvent<string>());

            // In UI Toolkit a higher sorting order draws on top, so the end screen (20) covers the
            // in-game HUD (10) wherever they overlap.
            var ingameHud = Document("IngameHud", 10).AddComponent<IngameHud>();
            // `onQuit` gets a fresh event with no listeners here. Anything that reacts to quitting
            // has to subscribe to it at run time.
            var endScreen = Set(Document("EndScreen", 20).AddComponent<EndScreen>(), "onQuit", new UnityEvent());

            // The session controller is built last, because it takes references to the camera, the
            // world renderer, both HUDs and the end screen made above.
            var session = new GameObject("GameSessionController").AddComponent<GameSessionController>();
            Set(session, "cam", camera);
            Set(session, "worldRenderer", renderer);
            Set(session, "hud", hud);
            Set(session, "ingameHud", ingameHud);
            Set(session, "endScreen", endScreen);
            // "Limbo" matches the map registered as `Assets/Scenes/Maps/Limbo.unity` in
            // `RegisterMaps`, so a dev match uses that scenery.
            Set(session, "devMapName", "Limbo");
            // Clicking the debug panel's start button calls `StartLocalGame` on this session.
            start.onClick.AddListener(session.StartLocalGame);
        }

        /// <summary>
        /// Makes a UI Toolkit document object for a view. The same name is used for the GameObject
        /// and for the asset `Driver.LoadView` looks up.
        /// </summary>
        static GameObject Document(string view, float order)
        {
            var go = new GameObject(view);
            var doc = go.AddComponent<UIDocument>();
            doc.visualTreeAsset = Driver.LoadView(view);
            doc.sortingOrder = order;
            return go;
        }

        // ---- pooled view prefabs ----

        static HellmetController HellmetPrefab()
        {
            // The controller sits on the root, while every visual part hangs under VisualObject,
            // whose PositionSmoother is what the controller receives as `visualObject`.
            var root = NewPrefab("Hellmet");
            var visual = Child(root, "VisualObject");
            var smoother = visual.AddComponent<PositionSmoother>();
            // HellmetAnimator and the Animator share the VisualObject, and that object is also
            // given to the animator as `rootObject`.
            var animator = Set(visual.AddComponent<HellmetAnimator>(), "animator", visual.AddComponent<Animator>());
            Set(animator, "rootObject", visual);
            var hellmet = root.AddComponent<HellmetController>();
            Set(hellmet, "visualObject", smoother);
            Set(hellmet, "hellmetAnimator", animator);
            // Each name is both the child's name and the controller field's name. The models start
            // inactive, so a fresh hellmet shows no weapon.
            foreach (var weapon in new[] { "granade", "bazooka", "pistole", "mortar", "rifle", "shotgun" })
            {
                var model = Child(visual, weapon);
                model.SetActive(false);
                Set(hellmet, weapon, model);
            }
            // The field names add "Renderer" to the part name: "helmet" fills `helmetRenderer`,
            // "legs" fills `legsRenderer`, and the same pattern gives `bazookaRig` from "bazooka"
            // below.
            foreach (var part in new[] { "helmet", "body", "legs", "face" })
                Set(hellmet, part + "Renderer", SkinnedRenderer(visual, part));
            foreach (var rig in new[] { "bazooka", "pistole", "box", "rifle", "shotgun" })
                Set(hellmet, rig + "Rig", Child(visual, rig + "Rig").AddComponent<Rig>());
            Set(hellmet, "hellmetMaterial", Placeholder("Hellmet"));
            Set(hellmet, "hitSplatter", SplatterPrefab());
            Set(hellmet, "corpse", CorpsePrefab());
            // The super effect is created inactive, so its particle system is not active until
            // something switches the object on.
            var super = Child(visual, "SuperEffect");
            super.AddComponent<ParticleSystem>();
            super.SetActive(false);
            Set(hellmet, "superParticleEffect", super);
            foreach (var sound in new[] { "meleeHitSounds", "meleeSounds", "splatSound" })
                Set(hellmet, sound, Clip(sound));
            return hellmet;
        }

        /// <summary>
        /// Each hellmet template gets its own corpse template, with four skinned parts and three
        /// separate placeholder materials.
        /// </summary>
        static HellmetCorpse CorpsePrefab()
        {
            var root = NewPrefab("HellmetCorpse");
            var corpse = root.AddComponent<HellmetCorpse>();
            Set(corpse, "animator", root.AddComponent<Animator>());
            foreach (var part in new[] { "helmet", "face", "body", "legs" })
                Set(corpse, part + "Renderer", SkinnedRenderer(root, part));
            foreach (var material in new[] { "dissolve", "ash", "ember" })
                Set(corpse, material + "Material", Placeholder(material));
            return corpse;
        }

        /// <summary>
        /// Called once for the world renderer's death splatter and once per hellmet template, so
        /// each caller holds its own splatter object.
        /// </summary>
        static HitSplatterEffect SplatterPrefab()
        {
            var root = NewPrefab("HitSplatter");
            root.AddComponent<ParticleSystem>();
            return Set(root.AddComponent<HitSplatterEffect>(), "groundPool", Child(root, "GroundPool").AddComponent<ParticleSystem>());
        }

        /// <summary>
        /// The crate mesh lives under Rotator, so BoxRotator turns only the visual, inside the
        /// smoothed VisualObject.
        /// </summary>
        static BoxScript BoxPrefab()
        {
            var root = NewPrefab("Box");
            var visual = Child(root, "VisualObject");
            var smoother = visual.AddComponent<PositionSmoother>();
            var rotator = Child(visual, "Rotator");
            Cube(rotator, "Crate", "Box");
            var box = root.AddComponent<BoxScript>();
            Set(box, "visualObject", smoother);
            Set(box, "boxRotator", rotator.AddComponent<BoxRotator>());
            Set(box, "pickupDropBoxSound", Clip("BoxPickup"));
            return box;
        }

        /// <summary>
        /// `rotationSpeed` is 90, and ItemGlow sits on the root rather than on the visual child.
        /// </summary>
        static Item ItemPrefab()
        {
            var root = NewPrefab("Item");
            var visual = Child(root, "VisualObject");
            var item = root.AddComponent<Item>();
            Set(item, "visualObject", visual.AddComponent<PositionSmoother>());
            Set(item, "rotationSpeed", 90f);
            // Ten inactive models under one smoothed visual. A fresh item shows none of them until
            // one is switched on.
            foreach (var model in new[] { "grayBox", "medKit", "pistole", "bazooka", "ammo", "granade", "mortar", "rifle", "shotgun", "heart" })
            {
                var go = Cube(visual, model, "Item");
                go.SetActive(false);
                Set(item, model, go);
            }
            Set(root.AddComponent<ItemGlow>(), "glowMaterial", Placeholder("ItemGlow"));
            return item;
        }

        /// <summary>
        /// Rocket, grenade and mortar models share one template, all inactive. The grenade's extra
        /// spin is a BoxRotator on its own child, separate from the models.
        /// </summary>
        static ProjectileScript ProjectilePrefab()
        {
            var root = NewPrefab("Projectile");
            var visual = Child(root, "VisualObject");
            var projectile = root.AddComponent<ProjectileScript>();
            Set(projectile, "visualObject", visual.AddComponent<PositionSmoother>());
            foreach (var model in new[] { "rocket", "granade", "mortar" })
            {
                var go = Cube(visual, model, "Projectile");
                go.SetActive(false);
                Set(projectile, model, go);
            }
            // GranadeSpin is a sibling of the granade model, not its parent.
            Set(projectile, "granadeRotator", Child(visual, "GranadeSpin").AddComponent<BoxRotator>());
            Set(projectile, "explosion", Effect("Explosion"));
            foreach (var trail in new[] { "trailRoot", "trailMortar" })
                Set(projectile, trail, Child(visual, trail).AddComponent<ParticleSystem>().gameObject);
            foreach (var sound in new[] { "bazookaSound", "explosionSound", "mortarLaunchSound" })
                Set(projectile, sound, Clip(sound));
            return projectile;
        }

        /// <summary>
        /// Unlike the other templates, the visual script (TankScript) sits on VisualObject itself.
        /// VehicleScript on the root gets it as `visualObject` and the smoother separately as
        /// `visualSmoother`.
        /// </summary>
        static VehicleScript VehiclePrefab()
        {
            var root = NewPrefab("Tank");
            var visual = Child(root, "VisualObject");
            var smoother = visual.AddComponent<PositionSmoother>();
            var hull = Child(visual, "Hull");
            Cube(hull, "HullModel", "Tank");
            var top = Child(hull, "Top");
            // The attach point is a child of Top, which is a child of Hull, so it follows both the
            // hull and the top's transform.
            var tank = visual.AddComponent<TankScript>();
            Set(tank, "top", top);
            Set(tank, "hellmetAttachPoint", Child(top, "HellmetAttachPoint"));
            Set(tank, "animator", visual.AddComponent<Animator>());
            Set(tank, "leftChainAnimator", Child(hull, "LeftChain").AddComponent<Animator>());
            Set(tank, "rightChainAnimator", Child(hull, "RightChain").AddComponent<Animator>());
            var vehicle = root.AddComponent<VehicleScript>();
            Set(vehicle, "visualObject", tank);
            Set(vehicle, "visualSmoother", smoother);
            Set(vehicle, "hullShake", hull.AddComponent<LightShake>());
            Set(vehicle, "fireEffects", FireEffects(root));
            return vehicle;
        }

        /// <summary>
        /// The house's skin view uses LoadoutSlot.House, and it gets its own Fire effect template
        /// through FireEffects.
        /// </summary>
        static BaseHouse HousePrefab()
        {
            var house = NewPrefab("BaseHouse").AddComponent<BaseHouse>();
            Set(house, "view", SkinView(house.gameObject, "House", LoadoutSlot.House));
            Set(house, "explosion", Effect("HouseExplosion"));
            Set(house, "explosionSound", Clip("HouseExplosion"));
            Set(house, "fireEffects", FireEffects(house.gameObject));
            return house;
        }

        /// <summary>
        /// The crystal's MeshRenderer is both the only glow renderer and the parent of the fire
        /// burst.
        /// </summary>
        static TowerScript TowerPrefab()
        {
            var root = NewPrefab("Tower");
            var tower = root.AddComponent<TowerScript>();
            var crystal = Cube(root, "Crystal", "TowerCrystal");
            Set(tower, "crystal", crystal.transform);
            Set(tower, "orbitRing", Cube(root, "OrbitRing", "TowerRing").transform);
            // This array holds one entry, the crystal; the orbit and ground rings are not part of
            // it.
            Set(tower, "glowRenderers", new Renderer[] { crystal.GetComponent<MeshRenderer>() });
            Set(tower, "groundRing", Cube(root, "GroundRing", "TowerGround").GetComponent<MeshRenderer>());
            Set(tower, "fireBurst", Child(crystal, "FireBurst").AddComponent<ParticleSystem>());
            Set(tower, "destroyEffectPrefab", Effect("TowerDestroyed"));
            Set(tower, "fireEffects", FireEffects(root));
            return tower;
        }

        /// <summary>
        /// Adds a VisualObject child to the root. Callers must not also create one, or the root
        /// ends up with two children of that name.
        /// </summary>
        static SkinPartView SkinView(GameObject root, string name, LoadoutSlot slot)
        {
            var view = Child(root, "VisualObject").AddComponent<SkinPartView>();
            Set(view, "slot", slot);
            Set(view, "teamMaterial", Placeholder(name));
            return view;
        }

        /// <summary>
        /// DamageFireEffects is added to the root itself. Each call makes a new Fire effect
        /// template and two spawn-point children, FireSpot1 and FireSpot2.
        /// </summary>
        static DamageFireEffects FireEffects(GameObject root)
        {
            var fire = root.AddComponent<DamageFireEffects>();
            Set(fire, "fireEffectPrefabs", new[] { Effect("Fire") });
            Set(fire, "fireSpawnPoints", new[] { Child(root, "FireSpot1").transform, Child(root, "FireSpot2").transform });
            return fire;
        }

        // ---- placeholders ----

        static GameObject NewPrefab(string name) => Driver.NewPrefab(name);

        /// <summary>A child object; parented before any component is added, so nothing wakes on a prefab.</summary>
        static GameObject Child(GameObject parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        /// <summary>
        /// Each cube gets its own empty Mesh named after the object and its own new material. Two
        /// cubes given the same material name still hold separate Material instances.
        /// </summary>
        static GameObject Cube(GameObject parent, string name, string material)
        {
            var go = Child(parent, name);
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name };
            go.AddComponent<MeshRenderer>().sharedMaterial = Placeholder(material);
            return go;
        }

        /// <summary>
        /// The mesh is empty and named after the part; no bones or root bone are assigned.
        /// </summary>
        static SkinnedMeshRenderer SkinnedRenderer(GameObject parent, string name)
        {
            var renderer = Child(parent, name).AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh = new Mesh { name = name };
            return renderer;
        }

        /// <summary>
        /// Every call builds a new effect template with a particle system and SelfDestruct. For
        /// example, the vehicle, house and tower each hold a different Fire template.
        /// </summary>
        static GameObject Effect(string name)
        {
            var go = NewPrefab(name);
            go.AddComponent<ParticleSystem>();
            go.AddComponent<SelfDestruct>();
            return go;
        }

        /// <summary>
        /// Every call creates a new Material from the URP Lit shader, named after the argument.
        /// </summary>
        static Material Placeholder(string name) => new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = name };

        /// <summary>A blank one-second clip (the stand-in has no audio data to load).</summary>
        static AudioClip Clip(string name)
        {
            // Passing true lets Activator use a non-public parameterless constructor.
            var clip = (AudioClip)System.Activator.CreateInstance(typeof(AudioClip), true);
            clip.name = name;
            // Reflection sets the sample count. SetValue throws if the property has no setter, and
            // a missing property makes GetProperty return null.
            typeof(AudioClip).GetProperty("samples").SetValue(clip, 44100);
            return clip;
        }
    }
}
