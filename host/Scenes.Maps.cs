// The scenery scene of each shipped map (Assets/Scenes/Maps/<map>.unity, scene name = map name), loaded additively
// by WorldRenderer: the theme on a root object, terrain cut-outs and the scenery and effect scripts with blank
// placeholder objects. Event timers are set short so that every effect shows within the first seconds.
using Elbevo.Game;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Elbevo.Host
{
    public static partial class Scenes
    {
        /// <summary>
        /// The keys are the map scenes' asset paths. With the scene name equal to the map name,
        /// "Limbo" resolves to the first entry.
        /// </summary>
        static void RegisterMaps()
        {
            Driver.RegisterScene("Assets/Scenes/Maps/Limbo.unity", BuildLimbo);
            Driver.RegisterScene("Assets/Scenes/Maps/Dunes.unity", BuildDunes);
            Driver.RegisterScene("Assets/Scenes/Maps/Tutorial.unity", BuildTutorial);
        }

        /// <summary>
        /// Builds a runtime MapTheme instance that exists only in memory. The track is chosen by
        /// name; ambient, post-processing and edge-wall colour overrides are on, and fog is the
        /// caller's choice (on only for Limbo).
        /// </summary>
        static MapTheme Theme(string track, bool fog)
        {
            var theme = ScriptableObject.CreateInstance<MapTheme>();
            Set(theme, "defaultTrack", MusicTrack.Load(track));
            Set(theme, "overrideAmbient", true);
            Set(theme, "overrideFog", fog);
            Set(theme, "enablePostProcessing", true);
            Set(theme, "overrideEdgeWallColor", true);
            return theme;
        }

        /// <summary>
        /// Each map scene gets a root object named MapTheme whose provider holds that scene's
        /// theme.
        /// </summary>
        static void Provider(MapTheme theme) => Set(new GameObject("MapTheme").AddComponent<MapThemeProvider>(), "theme", theme);

        /// <summary>Limbo: fog hollows with will-o'-wisps, fire, music props, a sun cycle and the rift event.</summary>
        static void BuildLimbo(Scene scene)
        {
            Provider(Theme("Elbufer", true));
            var props = new GameObject("Scenery");
            // The cut-out area is 2 by 2, given as a Vector2.
            Set(Child(props, "Stairwell").AddComponent<TerrainCutoutArea>(), "size", new Vector2(2, 2));

            // A 20-second cycle, short so the sun's whole course can be watched early in a run.
            // Tutorial keeps the component's default duration.
            Set(Child(props, "Sun").AddComponent<DayNightCycle>(), "cycleDuration", 20f);

            // The brazier cube's own renderer is the fire's glow renderer, and its light is a
            // child of the brazier.
            var brazier = Cube(props, "Brazier", "Fire");
            var fire = brazier.AddComponent<FireFlicker>();
            Set(fire, "flickerLight", Child(brazier, "FireLight").AddComponent<Light>());
            Set(fire, "glowRenderer", brazier.GetComponent<MeshRenderer>());

            var speaker = Cube(props, "Speaker", "Speaker");
            var pulse = speaker.AddComponent<MusicPulse>();
            Set(pulse, "glowRenderer", speaker.GetComponent<MeshRenderer>());
            Set(pulse, "pulseLight", Child(speaker, "PulseLight").AddComponent<Light>());
            var sign = Cube(props, "NeonSign", "Neon");
            // The inner `Set` gives the glow its single target, the sign's own renderer; the outer
            // one sets the base colour to cyan.
            Set(Set(sign.AddComponent<MusicGlowColor>(), "targets", new Renderer[] { sign.GetComponent<MeshRenderer>() }), "baseColor", Color.cyan);

            var fog = Child(props, "GroundFog");
            fog.AddComponent<MeshFilter>();
            fog.AddComponent<MeshRenderer>().sharedMaterial = Placeholder("GroundFog");
            fog.AddComponent<GroundFog>();
            var wisps = Child(props, "WillOWisps").AddComponent<WillOWisps>();
            foreach (var material in new[] { "core", "halo", "pool", "trail" })
                Set(wisps, material + "Material", Placeholder("Wisp" + material));

            // The skirt, fill and glow are children of the rim object, each with its own material
            // instance.
            var rim = Child(props, "Rim").AddComponent<RimBreakaway>();
            Set(rim, "edgeSkirt", Cube(rim.gameObject, "EdgeSkirt", "Rim").GetComponent<MeshRenderer>());
            Set(rim, "edgeFill", Cube(rim.gameObject, "EdgeFill", "Rim").GetComponent<MeshRenderer>());
            Set(rim, "edgeGlow", Cube(rim.gameObject, "EdgeGlow", "RimGlow").GetComponent<MeshRenderer>());
            // Four slabs. For i = 0..3 the slab sits at x = 10i, height 2, z = -1, with its pivot
            // on the ground at x = 10i and one debris point at height 4. Perimeter runs 0, 0.25,
            // 0.5, 0.75, and layer alternates 0, 1, 0, 1.
            var slabs = new RimBreakaway.Slab[4];
            for (int i = 0; i < slabs.Length; i++)
            {
                var slab = Cube(rim.gameObject, "Slab" + i, "Rim");
                slab.transform.position = new Vector3(i * 10f, 2f, -1f);
                slabs[i] = new RimBreakaway.Slab
                {
                    renderer = slab.GetComponent<MeshRenderer>(), pivot = new Vector3(i * 10f, 0f, 0f),
                    outward = Vector3.back, perimeter = i / 4f, layer = i % 2, top = 4f,
                    debrisPoints = new[] { new Vector3(i * 10f, 4f, -1f) },
                };
            }
            // The array is filled before `Set`, so the rim receives all four slabs at once.
            Set(rim, "slabs", slabs);
            Set(rim, "debris", Child(rim.gameObject, "Debris").AddComponent<ParticleSystem>());

            // The rift gets the rim built above, plus a Background cube whose transform is the
            // sinking background.
            var rift = Child(props, "Rift").AddComponent<RiftEvent>();
            Set(rift, "rim", rim);
            Set(rift, "sinkingBackground", Cube(props, "Background", "Background").transform);
            // Both pairs hold values of 2 and 3 seconds, following the short event timers of these
            // scenes.
            Set(rift, "firstDelay", new Vector2(2f, 3f));
            Set(rift, "holdTime", new Vector2(2f, 3f));
            Set(rift, "openSound", Clip("RiftOpen"));
            Set(rift, "riftSound", Clip("Rift"));
            var funnel = Child(props, "RiftFunnel");
            funnel.AddComponent<MeshFilter>();
            funnel.AddComponent<MeshRenderer>().sharedMaterial = Placeholder("Funnel");
            funnel.AddComponent<RiftFunnel>();
        }

        /// <summary>Dunes: the arena lift, the colossus drumming on its anvils, city traffic and the neon storm.</summary>
        static void BuildDunes(Scene scene)
        {
            Provider(Theme("Nachtschicht", false));
            var props = new GameObject("Scenery");
            // The two cut-out cells are neighbours along x: (0,0) and (1,0).
            var cells = Child(props, "Holes").AddComponent<TerrainCutoutCells>();
            Set(cells, "cells", new[] { new Vector2Int(0, 0), new Vector2Int(1, 0) });

            var lift = Child(props, "ArenaLift").AddComponent<ArenaLift>();
            // The lift's only chain is a cube child of the lift.
            Set(lift, "chains", new[] { Cube(lift.gameObject, "Chain", "Chain").transform });
            Set(lift, "impactSound", Clip("LiftImpact"));
            Set(lift, "fallbackBars", 4);   // the track has no "drop" cue: a drop every 4 bars
            // The effects object reads the lift through its `lift` field and has one lava light as
            // a child.
            var liftFx = Child(props, "ArenaLiftFx").AddComponent<ArenaLiftFx>();
            Set(liftFx, "lift", lift);
            foreach (var material in new[] { "streak", "ash", "dust" })
                Set(liftFx, material + "Material", Placeholder(material));
            Set(liftFx, "lavaLights", new[] { Child(liftFx.gameObject, "Lava").AddComponent<Light>() });

            var demon = Child(props, "Colossus").AddComponent<ColossusDemon>();
            // The demon's model is the bone hierarchy from `Skeleton`, under a Model child of the
            // Colossus object.
            Set(demon, "model", Skeleton(demon.gameObject).transform);
            // The anvil script sits on a cube, so the anvil has its own renderer; its cracks are a
            // cube child with a separate material.
            var anvil = Cube(props, "Anvil", "Anvil").AddComponent<ColossusAnvil>();
            Set(anvil, "demon", demon);
            Set(anvil, "cracks", Cube(anvil.gameObject, "Cracks", "Cracks").GetComponent<MeshRenderer>());
            Set(anvil, "dustMaterial", Placeholder("Dust"));
            Set(anvil, "sparkMaterial", Placeholder("Spark"));
            Set(anvil, "impactSound", Clip("Anvil"));
            // The drummer, anvil, footfall and peak effects all reference the same demon; the
            // drummer's only anvil is the one built above.
            var drummer = Child(props, "Drummer").AddComponent<ColossusDrummer>();
            Set(drummer, "demon", demon);
            Set(drummer, "anvils", new[] { anvil });
            Set(drummer, "startDelay", 0.5f);
            var footfall = Child(props, "Footfall").AddComponent<ColossusFootfall>();
            Set(footfall, "demon", demon);
            Set(footfall, "dustMaterial", Placeholder("Dust"));
            Set(footfall, "stepSound", Clip("Step"));
            var peak = Child(props, "PeakFx").AddComponent<ColossusPeakFx>();
            Set(peak, "dustMaterial", Placeholder("GoldDust"));
            Set(peak, "boltMaterial", Placeholder("Bolt"));
            Set(peak, "lightningPause", new Vector2(1f, 2f));

            // One drone, with a single blinking cube child named Positionslicht.
            var drones = Child(props, "Drones").AddComponent<HoverDrones>();
            var drone = Child(drones.gameObject, "Drone");
            Cube(drone, "Positionslicht", "Blink");
            Set(drones, "drones", new[] { drone.transform });

            var traffic = Child(props, "SkyTraffic").AddComponent<SkyTraffic>();
            // The car is a template from `NewPrefab` rather than a scene child, so the traffic has
            // something to copy from.
            var car = NewPrefab("Car");
            Cube(car, "Body", "Car");
            // One lane at height 30 and z = 10, running 140 units along x from -20 to 120, with a
            // gap of 1 to 2.
            Set(traffic, "lanes", new[] { new SkyTraffic.Lane { from = new Vector3(-20, 30, 10), to = new Vector3(120, 30, 10), gap = new Vector2(1, 2) } });
            Set(traffic, "carPrefabs", new[] { car });
            Set(traffic, "headlight", Placeholder("Headlight"));
            Set(traffic, "taillight", Placeholder("Taillight"));

            var train = Child(props, "Monorail").AddComponent<MonorailTrain>();
            // The monorail's two path points cover the same x span as the traffic lane, at height
            // 12 and z = 90. Both train cars are children of the train object.
            Set(train, "path", new[] { new Vector3(-20, 12, 90), new Vector3(120, 12, 90) });
            Set(train, "cars", new[] { Cube(train.gameObject, "Car1", "Train").transform, Cube(train.gameObject, "Car2", "Train").transform });
            Set(train, "firstDelay", new Vector2(1f, 2f));
            Set(train, "passSound", Clip("Train"));

            var sweep = Child(props, "Searchlight").AddComponent<SearchlightSweep>();
            // The beam and both strobes are children of the search drone, so they move with it.
            // The spot pool is a child of the sweep object instead.
            var searchDrone = Cube(sweep.gameObject, "SearchDrone", "Drone");
            Set(sweep, "drone", searchDrone.transform);
            Set(sweep, "beam", Cube(searchDrone, "Beam", "Beam").GetComponent<MeshRenderer>());
            Set(sweep, "pool", Cube(sweep.gameObject, "Spot", "Spot").GetComponent<MeshRenderer>());
            Set(sweep, "strobesRed", new Renderer[] { Cube(searchDrone, "StrobeRed", "Red").GetComponent<MeshRenderer>() });
            Set(sweep, "strobesBlue", new Renderer[] { Cube(searchDrone, "StrobeBlue", "Blue").GetComponent<MeshRenderer>() });
            Set(sweep, "firstDelay", new Vector2(1f, 2f));
            Set(sweep, "rotorLoop", Clip("Rotor"));

            var figures = Child(props, "Figures").AddComponent<AeroFigureWalk>();
            var walker = Child(figures.gameObject, "Walker");
            // One loop of three points at height 20: along x to (10, 20, 0), then along z to (10,
            // 20, 10).
            Set(figures, "loops", new[] { new AeroFigureWalk.Loop { points = new[] { new Vector3(0, 20, 0), new Vector3(10, 20, 0), new Vector3(10, 20, 10) } } });
            Set(figures, "walkers", new System.Collections.Generic.List<AeroFigureWalk.Walker>
            {
                new AeroFigureWalk.Walker
                {
                    // The walker's root, body and both legs are one Walker child with three cube
                    // children, given as transforms.
                    root = walker.transform, body = Cube(walker, "Body", "Figure").transform,
                    legLeft = Cube(walker, "LegLeft", "Figure").transform, legRight = Cube(walker, "LegRight", "Figure").transform,
                },
            });

            // The storm gets one thunder clip, inside a one-element array.
            var storm = Child(props, "NeonStorm").AddComponent<NeonStorm>();
            Set(storm, "rainMaterial", Placeholder("Rain"));
            Set(storm, "boltMaterial", Placeholder("Bolt"));
            Set(storm, "firstDelay", new Vector2(1f, 2f));
            Set(storm, "rainLoop", Clip("Rain"));
            Set(storm, "thunder", new[] { Clip("Thunder") });
        }

        /// <summary>Tutorial: a quiet ground with the sun cycle.</summary>
        static void BuildTutorial(Scene scene)
        {
            // Same track as Limbo, with fog off. Only the theme and a default-length sun cycle are
            // built.
            Provider(Theme("Elbufer", false));
            new GameObject("Sun").AddComponent<DayNightCycle>();
        }

        /// <summary>The colossus skeleton the demon finds its bones in by name.</summary>
        static GameObject Skeleton(GameObject parent)
        {
            // The hierarchy is Model, Root, Hips, Spine, Spine1. The neck and head hang from
            // Spine1, with the head placed 2 units above the neck.
            var model = Child(parent, "Model");
            var root = Child(model, "Root");
            var hips = Child(root, "Hips");
            var spine = Child(hips, "Spine");
            var chest = Child(spine, "Spine1");
            Child(Child(chest, "Neck"), "Head").transform.localPosition = new Vector3(0, 2, 0);
            // The loop builds the shoulder, arm, forearm and hand chain from Spine1 for each side.
            // For example, "Left" and "Index" give LeftHand, then LeftHandIndex1, then
            // LeftHandIndex2.
            foreach (var side in new[] { "Left", "Right" })
            {
                var arm = Child(Child(chest, side + "Shoulder"), side + "Arm");
                var hand = Child(Child(arm, side + "Forearm"), side + "Hand");
                foreach (var finger in new[] { "Index", "Middle", "Pinky", "Thumb" })
                    Child(Child(hand, side + "Hand" + finger + "1"), side + "Hand" + finger + "2");
                // The legs hang from Hips, not Spine1: LeftUpLeg, then LeftLeg.
                Child(Child(hips, side + "UpLeg"), side + "Leg");
            }
            return model;
        }
    }
}
