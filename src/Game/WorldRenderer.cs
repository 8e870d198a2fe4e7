using System;
using System.Collections.Generic;
using System.Linq;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Types;
using Elbevo.Core.Maps;
using Elbevo.Core.Networking.Types;
using Elbevo.Game.Gameplay;
using Elbevo.Game.Gameplay.Hellmet;
using Elbevo.Game.Utils;
using Elbevo.Services;
using Elbevo.Services.Interfaces;
using Reflex.Attributes;
using UnityEngine;
using ReconcileData = Elbevo.Core.Networking.Types.Types.ReconcileData;
using HitScanEvent = Elbevo.Core.Networking.Types.Types.SnapshotTemplates.HitScanEvent;
using GameEventType = Elbevo.Core.Networking.Types.Types.SnapshotTemplates.GameEventType;

namespace Elbevo.Game;

/// <summary>
/// This draws the server world incrementally into object pools and loads the map's scenery scene
/// with its theme. It also plays shot, melee, crate and death effects.
/// </summary>
public class WorldRenderer : MonoBehaviour
{
    [Inject] private IAudioManager _audioManager;

    [SerializeField] private MapRenderer mapRenderer;

    [Tooltip("Optional. Wand aus Licht auf der Kartenkante, die aufleuchtet, wenn der Spieler an den Rand kommt. " + "Ohne sie bleibt die Kartengrenze unsichtbar.")]
    [SerializeField] private MapEdgeWall edgeWall;

    [Tooltip("Optional. Bekommt beim Kartenaufbau das Stueck aus dem MapTheme gereicht.")]
    [SerializeField] private MapMusic mapMusic;

    [Header("Kisten")]
    [Tooltip("Optional. Truemmer, Funken und Staub beim Aufschlagen oder Einstuerzen einer Kiste.")]
    [SerializeField] private BoxBreakEffect boxBreakEffect;
    [SerializeField] private AudioClip boxDestroySound;

    [Tooltip("Statt boxDestroySound, wenn die Kiste schon zusammengelegt (groesser als 1x1x1) war.")]
    [SerializeField] private AudioClip boxDestroyPlateSound;

    [Tooltip("Wenn eine Kiste in einer anderen aufgeht.")]
    [SerializeField] private AudioClip boxCombineSound;

    [Header("Tod eines Elbevo")]
    [Tooltip("Optional. Groesserer Spritzer samt Lache am Boden.")]
    [SerializeField] private HitSplatterEffect deathSplatter;

    [Tooltip("Dumpfer Schlag beim Tod.")]
    [SerializeField] private AudioClip deathSound;

    [Tooltip("Spritzgeraeusch darueber, wie beim gewoehnlichen Treffer.")]
    [SerializeField] private UnityEngine.Audio.AudioResource deathSplatSound;

    // Pro Rendering-Stufe ein eigener Fehler-Merker. Wirft eine davon, faellt nur sie aus.
    private readonly bool[] _stageFailed = new bool[Enum.GetValues(typeof(RenderStage)).Length];

    /// <summary>
    /// The values are used as indices into _stageFailed.
    /// </summary>
    private enum RenderStage
    {
        Bases,
        BaseHouses,
        Vehicles,
        Towers,
        Elbevo,
        Boxes,
        Items,
        Projectiles,
        Map
    }

    // Kulissenszene der Karte. Wird nach dem Aufbau der Grundschicht asynchron nachgeladen,
    // sobald der Kartenname bekannt ist. Spiel und Netzwerk haengen nicht von ihr ab.
    private const string MapScenePathFormat = "Assets/Scenes/Maps/{0}.unity";
    /// <summary>
    /// This is set only for a scene this component loaded itself.
    /// </summary>
    private string _loadedMapScenePath;

    // Stueck aus dem Matchmaking (Musikwahl) -- gegen das MapTheme gewinnt es (gewaehlte Runde).
    private MusicTrack _chosenTrack;

    // Die im Hintergrund geladene Kulissenszene -- weiss man nicht, wann sie fertig ist, gibt
    // es kein Warten, nur die Zahl unterwegs (MapVisualsProgress).
    private UnityEngine.AsyncOperation _mapLoadOperation;
    private MusicReactiveVisuals _musicVisuals;

    /// <summary>Ist die Kulisse der gewaehlten Karte fertig aufgebaut -- ohne Pop-In,
    /// wenn das Theme Farben oder Himmel setzt?</summary>
    public bool MapVisualsReady { get; private set; }

    /// <summary>Fortschritt der asynchronen Kulissenszene.</summary>
    public float MapVisualsProgress
    {
        get
        {
            if (MapVisualsReady) return 1f;
            if (_mapLoadOperation == null) return 0f;
            // Unity's async scene load reports progress only up to 0.9 before activation, so
            // dividing by 0.9 stretches that to the full bar. For example, 0.45 shows as 0.5 and
            // 0.9 shows as 1. Clamp01 caps the 1.0/0.9 that appears once the load completes.
            return Mathf.Clamp01(_mapLoadOperation.progress / Mathf.Max(0.01f, 0.9f));
        }
    }

    // Umgebung(sbeleuchtung), die wir fuer ein Theme ueberschreiben, sichern wir einmalig hier
    // und stellen sie beim Abbau der Welt wieder her -- beim naechsten Match startet so jedes
    // Theme von einer sauberen Grundbeleuchtung.
    private bool _ambientOverridden;
    private UnityEngine.Rendering.AmbientMode _originalAmbientMode;
    private Color _originalAmbientSky;
    private Color _originalAmbientEquator;
    private Color _originalAmbientGround;
    private float _originalAmbientIntensity;

    // Himmel- und Nebel-Werte gelten global -- auch hier einmalig sichern
    // und beim Abbau wiederherstellen.
    private bool _skyOverridden;
    private Material _originalSkybox;
    private bool _originalFog;
    private FogMode _originalFogMode;
    private Color _originalFogColor;
    private float _originalFogDensity;

    // Post-Processing ist ein Kamera-Schalter, keine globale Render-Setting -- daher eigener
    // Schub statt ins Sicherungs-Muster zu passen.
    private UnityEngine.Rendering.Universal.UniversalAdditionalCameraData _postProcessingCamera;
    private bool _originalPostProcessing;

    public void Init(World world, string mapName, string musicId = null)
    {
        // Stueck aus dem Matchmaking nachschlagen -- unbekannte/leere
        // Kennung => Theme-Default greift.
        _chosenTrack = MusicTrack.Load(musicId);

        // Die Startbasen gehoeren zur Karte.
        // Ist die Karte unbekannt, bleibt es bei dem, was das Startpaket mitgebracht hat.
        if (!string.IsNullOrWhiteSpace(mapName) && MapCatalog.TryBuild(mapName, out var definition))
            mapRenderer.SetBaseSites(definition.SpawnPoints);

        mapRenderer.DrawMap(world);

        // Die Wand sitzt auf dem Boden, den der Spieler SIEHT.
        if (edgeWall) edgeWall.Build(world._visualHeightMap, world._heightMap);
        HomeFieldRings.Build(world);

        // Die Kulisse wird nebenlaeufig geladen und traegt die Anzeige mit ihrem Fortschritt.
        LoadMapVisuals(mapName);
    }

    // Kartenname -> Kulissenszene.
    private void LoadMapVisuals(string mapName)
    {
        // The state is reset before every load, so progress reads 0 until a new load operation
        // exists.
        MapVisualsReady = false;
        _mapLoadOperation = null;

        // Without a map name there is no scenery to wait for, and the scenery counts as ready at
        // once.
        if (string.IsNullOrWhiteSpace(mapName))
        {
            MapVisualsReady = true;
            return;
        }

        string path = string.Format(MapScenePathFormat, mapName);
        var loaded = UnityEngine.SceneManagement.SceneManager.GetSceneByPath(path);
        if (loaded.isLoaded)
        {
            // Die Szene ist schon geladen und darf kein zweites Mal geladen werden.
            try { UseAlreadyLoadedMapScene(loaded); }
            finally { MapVisualsReady = true; }
            return;
        }

        // Fehlt die Szene im Build, bleibt die Karte ohne Kulisse; Musik und Wand bekommen
        // trotzdem ihren Aufruf ohne Theme.
        if (!Application.CanStreamedLevelBeLoaded(path))
        {
            Debug.LogWarning($"[WorldRenderer] Keine Kulissenszene fuer '{mapName}' ({path} fehlt oder steht nicht in den Build Settings).");
            try { ApplyTheme(null); }
            finally { MapVisualsReady = true; }
            return;
        }

        // The path is recorded only when this component starts the load itself. UnloadMapVisuals
        // unloads only the scene named here, never one that was already loaded.
        _loadedMapScenePath = path;
        var operation = UnityEngine.SceneManagement.SceneManager
            .LoadSceneAsync(path, UnityEngine.SceneManagement.LoadSceneMode.Additive);

        // Laden nicht moeglich: ohne Kulisse weiter.
        if (operation == null)
        {
            MapVisualsReady = true;
            return;
        }

        // Szene fertig: Theme anwenden, erst dann gilt die Kulisse als bereit.
        _mapLoadOperation = operation;
        // The handler captures path and reads the scene again on completion. It clears
        // _mapLoadOperation so that progress is then reported through MapVisualsReady.
        operation.completed += _ =>
        {
            // Wurde die Kulisse waehrend des Ladens abgebaut, wird die Szene wieder entladen.
            if (_mapLoadOperation != operation)
            {
                var stale = UnityEngine.SceneManagement.SceneManager.GetSceneByPath(path);
                if (stale.isLoaded) UnityEngine.SceneManagement.SceneManager.UnloadSceneAsync(stale);
                return;
            }
            try { ApplyThemeFrom(path); }
            finally { MapVisualsReady = true; _mapLoadOperation = null; }
        };
    }

    // Ist die Kulissenszene schon geladen, wird sie uebernommen -- ein zweites Laden braechte
    // ihren Inhalt doppelt in die Welt.
    private void UseAlreadyLoadedMapScene(UnityEngine.SceneManagement.Scene scene)
    {
        // If the reused map scene is the active scene, the active scene is moved back to this
        // component's scene. New GameObjects are created in the active scene.
        if (UnityEngine.SceneManagement.SceneManager.GetActiveScene() == scene)
            UnityEngine.SceneManagement.SceneManager.SetActiveScene(gameObject.scene);

        Debug.Log($"[WorldRenderer] Kulissenszene '{scene.name}' ist bereits geladen und wird uebernommen statt ein zweites Mal geladen.");
        ApplyThemeFrom(scene.path);
    }

    // Provider lesen, Theme anwenden, dann Ausschnitte und die musikgesteuerten Teile der
    // Kulisse verschalten.
    private void ApplyThemeFrom(string scenePath)
    {
        // Kulissenwechsel: der alte Bezug war auf den Boden der vorigen Runde gesetzt.
        StopMusicVisuals();

        var scene = UnityEngine.SceneManagement.SceneManager.GetSceneByPath(scenePath);
        // If the scene is no longer loaded, only the theme-less defaults are applied: wall, music
        // and no cutouts. The scene hookups are skipped.
        if (!scene.isLoaded) { ApplyTheme(null); return; }

        MapThemeProvider provider = null;
        foreach (var root in scene.GetRootGameObjects())
        {
            // The first root with a provider that actually holds a theme wins. Providers without a
            // theme are skipped.
            if (root.TryGetComponent(out MapThemeProvider found) && found.Theme)
            {
                provider = found;
                break;
            }
        }

        var theme = provider ? provider.Theme : null;
        ApplyTheme(theme);
        ApplyCutoutsFrom(scene);
        InitArenaLiftsFrom(scene);
        // InitMusicVisualsFrom runs last, after ApplyTheme has handed the track to mapMusic. It
        // reads the audio manager's current track to decide whether there is a beat.
        InitMusicPulsesFrom(scene);
        InitFireFlickersFrom(scene);
        InitAudioUsersFrom(scene);
        InitMusicVisualsFrom(scene, theme);
    }

    // Jeder IMapAudioUser der Kulisse bekommt den AudioManager. Ohne AudioManager bleibt
    // man stumm.
    private void InitAudioUsersFrom(UnityEngine.SceneManagement.Scene scene)
    {
        if (_audioManager == null) return;
        foreach (var root in scene.GetRootGameObjects())
            foreach (var user in root.GetComponentsInChildren<IMapAudioUser>(true))
                user.Init(_audioManager);
    }

    // Musikreaktion nur, wenn das Theme einen Beat-Puls mit passendem Stueck oder eine
    // Musikstimmung hat.
    private void InitMusicVisualsFrom(UnityEngine.SceneManagement.Scene scene, MapTheme theme)
    {
        // Kulissenabbau nimmt auch Kulissengaeste mit -- der alte Bezug zur entladenen Szene
        // haette auf zerstoerte Objekte gezeigt.
        StopMusicVisuals();

        var track = _audioManager?.CurrentTrack;
        bool motion = theme && theme.MusicPulse && track && track.HasBeat;
        // Nothing starts without an audio manager or a theme. A theme with a music mood but no
        // beat still starts, just without motion.
        if (_audioManager == null || !theme || (!motion && !theme.HasMusicMood)) return;

        // The component is added once and reused for later maps. End/Begin switches it between
        // scenes.
        if (!_musicVisuals)
            _musicVisuals = gameObject.AddComponent<MusicReactiveVisuals>();
        _musicVisuals.Begin(_audioManager, theme, scene);
    }

    private void StopMusicVisuals()
    {
        if (_musicVisuals) _musicVisuals.End();
    }

    // FireFlicker bekommt den AudioManager; OHNE ihn bleibt das Feuer ruhig.
    private void InitFireFlickersFrom(UnityEngine.SceneManagement.Scene scene)
    {
        if (_audioManager == null) return;
        foreach (var root in scene.GetRootGameObjects())
            foreach (var flicker in root.GetComponentsInChildren<FireFlicker>(true))
                flicker.Init(_audioManager);
    }

    // Jeder ArenaLift der Kulisse bekommt den AudioManager.
    private void InitArenaLiftsFrom(UnityEngine.SceneManagement.Scene scene)
    {
        int found = 0;
        foreach (var root in scene.GetRootGameObjects())
            foreach (var lift in root.GetComponentsInChildren<ArenaLift>(true))
            {
                found++;
                // Lifts are counted even without an audio manager so the warning below can fire.
                if (_audioManager != null) lift.Init(_audioManager);
            }
        // "Kein Aufstieg, obwohl Fahrstuhl da" waere still und nicht zu finden -- ein Hinweis
        // sagt, dass der Manager fehlt, nicht das Thema.
        if (found > 0 && _audioManager == null)
            Debug.LogWarning("[WorldRenderer] ArenaLift in der Kulisse gefunden, aber kein IAudioManager injiziert -- die Arena bleibt stehen.");
    }

    // Jeder MusicPulse der Kulisse wird bei jedem Kartenaufbau mit dem AudioManager verschaltet.
    private void InitMusicPulsesFrom(UnityEngine.SceneManagement.Scene scene)
    {
        int found = 0;
        foreach (var root in scene.GetRootGameObjects())
            foreach (var pulse in root.GetComponentsInChildren<MusicPulse>(true))
            {
                found++;
                if (_audioManager != null) pulse.Init(_audioManager);
            }
        // Ohne Manager schweigt der Puls -- der Hinweis sagt, dass der Manager fehlt,
        // nicht das Thema.
        if (found > 0 && _audioManager == null)
            Debug.LogWarning("[WorldRenderer] MusicPulse in der Kulisse gefunden, aber kein IAudioManager injiziert -- die Deko bleibt ruhig.");
    }

    // Boden-Ausschnitte der Kulisse: Einzel-Flaechen und per Zelle abgestimmte Muster gehen
    // gemeinsam an den MapRenderer.
    private void ApplyCutoutsFrom(UnityEngine.SceneManagement.Scene scene)
    {
        // The list is passed on even when empty, for a map scene without cutouts.
        var rects = new List<Rect>();

        foreach (var root in scene.GetRootGameObjects())
        {
            // Passing true also collects components on inactive objects.
            foreach (var area in root.GetComponentsInChildren<TerrainCutoutArea>(true))
                rects.Add(area.WorldRect);

            foreach (var shape in root.GetComponentsInChildren<TerrainCutoutCells>(true))
                rects.AddRange(shape.Rects);
        }

        mapRenderer.ApplyCutouts(rects);
    }

    // Theme auflegen: Wand, Bodenfarben im MapRenderer, Umgebungslicht, Himmel und Nebel,
    // Post-Processing und Musik.
    private void ApplyTheme(MapTheme theme)
    {
        // The edge wall is called even with a null theme. The map renderer, lighting, sky and
        // post-processing change only when there is a theme.
        if (edgeWall) edgeWall.ApplyTheme(theme);

        if (theme) mapRenderer.ApplyTheme(theme);

        if (theme && theme.OverrideAmbient) ApplyAmbient(theme);
        if (theme && (theme.OverrideSky || theme.OverrideFog)) ApplySky(theme);

        if (theme && theme.EnablePostProcessing) EnablePostProcessing();

        // Musik: gewaehltes Stueck gewinnt (Matchmaking), sonst das des Themes.
        var track = _chosenTrack ? _chosenTrack : (theme ? theme.DefaultTrack : null);
        if (mapMusic)
        {
            mapMusic.SetTrack(track);
        }
        else if (track)
        {
            Debug.LogWarning("[WorldRenderer] mapMusic ist nicht zugewiesen -- die Musik aus dem MapTheme bleibt ungehoert.");
        }
    }

    // Setzt die Umgebungsbeleuchtung auf die des Themes. Sichert vorher (einmalig) die
    // Standard-Werte, damit sie beim Abbau zurueckgeholt werden koennen -- und setzt zugleich den
    // Ambient-Modus auf "Trilight", der Himmel-, Horizont- und Bodenfarbe verwendet.
    private void ApplyAmbient(MapTheme theme)
    {
        // The originals are saved only before the first override. A second theme in the same
        // session must not record the first theme's colours as the values to restore.
        if (!_ambientOverridden)
        {
            _originalAmbientMode = RenderSettings.ambientMode;
            _originalAmbientSky = RenderSettings.ambientSkyColor;
            _originalAmbientEquator = RenderSettings.ambientEquatorColor;
            _originalAmbientGround = RenderSettings.ambientGroundColor;
            _originalAmbientIntensity = RenderSettings.ambientIntensity;
            _ambientOverridden = true;
        }

        RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Trilight;
        RenderSettings.ambientSkyColor = theme.AmbientSky;
        RenderSettings.ambientEquatorColor = theme.AmbientEquator;
        RenderSettings.ambientGroundColor = theme.AmbientGround;
        // Intensity is fixed at 1 for every theme. The saved original is used only when restoring.
        RenderSettings.ambientIntensity = 1f;
    }

    // Stellt die vor dem ersten Theme aktive Beleuchtung wieder her.
    private void RestoreAmbient()
    {
        if (!_ambientOverridden) return;

        RenderSettings.ambientMode = _originalAmbientMode;
        RenderSettings.ambientSkyColor = _originalAmbientSky;
        RenderSettings.ambientEquatorColor = _originalAmbientEquator;
        RenderSettings.ambientGroundColor = _originalAmbientGround;
        RenderSettings.ambientIntensity = _originalAmbientIntensity;
        _ambientOverridden = false;
    }

    /// <summary>Setzt Himmel und Nebel auf das des Themes. Sichert vorher (einmalig) die
    /// Standard-Werte, damit sie beim Abbau zurueckgeholt werden koennen. Nebel wird hier immer
    /// aktiviert, wenn das Theme ihn ueberschreibt.</summary>
    private void ApplySky(MapTheme theme)
    {
        // Sky and fog are saved together, even if the theme overrides only one of them. RestoreSky
        // then puts both back.
        if (!_skyOverridden)
        {
            _originalSkybox = RenderSettings.skybox;
            _originalFog = RenderSettings.fog;
            _originalFogMode = RenderSettings.fogMode;
            _originalFogColor = RenderSettings.fogColor;
            _originalFogDensity = RenderSettings.fogDensity;
            _skyOverridden = true;
        }

        if (theme.OverrideSky) RenderSettings.skybox = theme.Skybox;
        if (theme.OverrideFog)
        {
            RenderSettings.fog = true;
            // ExponentialSquared fog is controlled by fogDensity, not by the start and end
            // distances, so density is the only distance value set.
            RenderSettings.fogMode = FogMode.ExponentialSquared;
            RenderSettings.fogColor = theme.FogColor;
            RenderSettings.fogDensity = theme.FogDensity;
        }
    }

    // Stellt Himmel und Nebel auf die vor dem ersten Theme aktiven Werte zurueck.
    private void RestoreSky()
    {
        if (!_skyOverridden) return;

        RenderSettings.skybox = _originalSkybox;
        RenderSettings.fog = _originalFog;
        RenderSettings.fogMode = _originalFogMode;
        RenderSettings.fogColor = _originalFogColor;
        RenderSettings.fogDensity = _originalFogDensity;
        _skyOverridden = false;
    }

    /// <summary>Schaltet Post-Processing an der Basis-Kamera der GameScene ein und sichert den
    /// vorigen Wert -- der Kamera-Schalter statt einer globalen Render-Setting.</summary>
    private void EnablePostProcessing()
    {
        // Nur Base-Kameras, nur dieser Szene, nur die erste.
        foreach (var cam in UnityEngine.Object.FindObjectsByType<Camera>(FindObjectsSortMode.None))
        {
            if (cam.gameObject.scene != gameObject.scene) continue;
            if (!cam.TryGetComponent(out UnityEngine.Rendering.Universal.UniversalAdditionalCameraData data)) continue;
            if (data.renderType != UnityEngine.Rendering.Universal.CameraRenderType.Base) continue;

            // The camera and its original flag are recorded only the first time. Enabling again
            // for a later theme keeps the value from before any theme.
            if (_postProcessingCamera == null)
            {
                _postProcessingCamera = data;
                _originalPostProcessing = data.renderPostProcessing;
            }
            data.renderPostProcessing = true;
            return;
        }

        Debug.LogWarning("[WorldRenderer] Das Theme verlangt Post-Processing, aber in der GameScene steckt keine Basis-Kamera.");
    }

    private void RestorePostProcessing()
    {
        // Unity's null check skips a camera that has already been destroyed. The reference is
        // still cleared either way.
        if (_postProcessingCamera) _postProcessingCamera.renderPostProcessing = _originalPostProcessing;
        _postProcessingCamera = null;
    }

    /// <summary>
    /// On destroy, the global render settings and the camera flag are restored, but the map scene
    /// is not unloaded. That happens only in UnloadMapVisuals.
    /// </summary>
    private void OnDestroy()
    {
        StopMusicVisuals();
        RestoreAmbient();
        RestoreSky();
        RestorePostProcessing();
    }

    // Baut die Kulisse ab: Musikreaktion, Umgebungslicht, Himmel, Post-Processing, Wand und
    // Ringe zuruecksetzen, dann die selbst geladene Kulissenszene entladen.
    public void UnloadMapVisuals()
    {
        StopMusicVisuals();
        // The restores do nothing if no theme overrode anything.
        RestoreAmbient();
        RestoreSky();
        RestorePostProcessing();
        if (edgeWall) edgeWall.Clear();
        HomeFieldRings.Clear();

        // Eine noch ladende Kulisse wird nach dem Laden entladen statt aufgebaut.
        _mapLoadOperation = null;

        // Nur die selbst geladene Szene entladen -- eine schon vorhandene bleibt.
        if (string.IsNullOrEmpty(_loadedMapScenePath)) return;
        var scene = UnityEngine.SceneManagement.SceneManager.GetSceneByPath(_loadedMapScenePath);
        // The path is cleared before unloading, so a second call does nothing to the scene.
        _loadedMapScenePath = null;
        if (scene.isLoaded) UnityEngine.SceneManagement.SceneManager.UnloadSceneAsync(scene);
    }

    public void ApplyWorld(World world)
    {
        // Inkrementell statt Komplett-Rebuild. Jede Stufe in eigener Fehlergrenze: wirft Bases,
        // bekommen die uebrigen Stufen trotzdem aktuelle Daten -- siehe _stageFailed.
        ManageStage(RenderStage.Bases, () => Manage(world._bases.Take(world._baseCount).ToList(), ObjectPool.Instance.BasePool, world));
        // The same base states feed two pools, the base and its house, and each pool is diffed
        // separately.
        ManageStage(RenderStage.BaseHouses, () => Manage(world._bases.Take(world._baseCount).ToList(), ObjectPool.Instance.BaseHousePool, world));
        ManageStage(RenderStage.Vehicles, () => Manage(world._vehicles.Take(world._vehicleCount).ToList(), ObjectPool.Instance.VehiclePool, world));
        ManageStage(RenderStage.Towers, () => Manage(world._towers.Take(world._towerCount).ToList(), ObjectPool.Instance.TowerPool, world));
        ManageStage(RenderStage.Elbevo, () =>
        {
            Manage(world._elbevo.Take(world._hellmetCount).ToList(), ObjectPool.Instance.HellmetPool, world);
            // This runs after Manage, so elbevo spawned in this snapshot get their protection
            // flag on the same frame.
            ApplySpawnProtection(world);
        });
        ManageStage(RenderStage.Boxes, () => Manage(world._boxes.Take(world._boxCount).ToList(), ObjectPool.Instance.BoxPool, world));
        ManageStage(RenderStage.Items, () =>
        {
            // The clock is set before the items are managed, so items created or updated here see
            // the current tick and lifetime.
            Item.SetWorldClock(world._tick, world._itemLifetimeTicks);
            Manage(world._items.Take(world._itemCount).ToList(), ObjectPool.Instance.ItemPool, world);
        });
        ManageStage(RenderStage.Projectiles, () => Manage(world._projectiles.Take(world._projectileCount).ToList(), ObjectPool.Instance.ProjectilePool, world));
        ManageStage(RenderStage.Map, () => ManageMap(world));
    }

    // Spawnschutz sichtbar machen: ein Hellmet ist geschuetzt, solange eine Basis mit
    // Schutzzeit es als geschuetzt fuehrt.
    private static void ApplySpawnProtection(World world)
    {
        foreach (var (id, hellmet) in ObjectPool.Instance.HellmetPool.GetAllActive())
        {
            if (!hellmet) continue;

            bool protectedNow = false;
            // A hellmet counts as protected if any base with remaining protection ticks names its
            // id.
            for (int i = 0; i < world._baseCount; i++)
                if (world._bases[i]._protectionTicks > 0 && world._bases[i]._protectedHellmetId == id)
                {
                    protectedNow = true;
                    break;
                }

            hellmet.SetSpawnProtected(protectedNow);
        }
    }

    // Fehlergrenze um EINE Rendering-Kategorie. Meldet den ERSTEN Fehler je Stufe und
    // schweigt danach, bis die Stufe wieder gelingt.
    private void ManageStage(RenderStage stage, Action manage)
    {
        try
        {
            manage();
            // A successful run clears the flag, so the next failure of this stage is logged again.
            _stageFailed[(int)stage] = false;
        }
        catch (Exception ex)
        {
            // Repeated failures of a stage stay silent until it succeeds once.
            if (_stageFailed[(int)stage]) return;
            _stageFailed[(int)stage] = true;
            Debug.LogError($"[WorldRenderer] '{stage}' konnte nicht dargestellt werden -- die " +
                           $"uebrigen Kategorien laufen weiter. {ex}");
        }
    }

    // Ereignisse anderer Spieler aus der Reconciliation abspielen -- eigene wurden schon aus
    // der Vorhersage gezeigt.
    public void ExecuteOtherEvents(ReconcileData reconcile, int playerId)
    {
        reconcile._hitScanEvents.ForEach(n =>
        {
            // Eigene Schuesse wurden schon lokal aus der Vorhersage gezeigt.
            if (n._ownerId == playerId) return;
            SpawnHitScanPellets(n);
        });
        reconcile._meleeEvents.ForEach(n =>
        {
            // Eigenen soeben prädizierten Melee-Treffer nie doppelt abspielen -- wie beim
            // Hitscan.
            if (n._ownerId == playerId) return;
            if (ObjectPool.Instance.HellmetPool.TryGetById(n._hellmetId, out var h) && h) h.DoMeleeHit();
        });
        // This uses null-conditional access, so a reconcile snapshot without game events is
        // skipped. The own-events path has no such check.
        reconcile._gameEvents?.ForEach(n =>
        {
            // Eigene Ereignisse spielt man schon selbst aus der Vorhersage ab.
            if (n._ownerId == playerId) return;
            PlayGameEvent(n);
        });
    }

    // Eigene Ereignisse aus der Vorhersage abspielen; offline alle.
    public void ExecuteOwnEvents(World world, int playerId, bool offline = false)
    {
        // Offline, every owner's events are played here, because no reconcile path delivers the
        // others.
        world._hitScanEvents.ForEach(n =>
        {
            // Nur eigene Schuesse; offline gibt es keinen Host, der die uebrigen nachreicht.
            if (!offline && n._ownerId != playerId) return;
            SpawnHitScanPellets(n);
        });
        world._meleeEvents.ForEach(n =>
        {
            if (!offline && n._ownerId != playerId) return;
            if (ObjectPool.Instance.HellmetPool.TryGetById(n._hellmetId, out var h) && h) h.DoMeleeHit();
        });
        world._gameEvents.ForEach(n =>
        {
            // Offline spielt der Spieler die ganze Partie selbst -- dort gibt es keinen zweiten
            // Autoritaets-Host, der das Ereignis nachreichen koennte.
            if (!offline && n._ownerId != playerId) return;
            PlayGameEvent(n);
        });
    }

    // Spielereignisse ohne eigenes Objekt: Kisten und der Tod eines Elbevo.
    private void PlayGameEvent(Elbevo.Core.Networking.Types.Types.SnapshotTemplates.GameEvent gameEvent)
    {
        var position = gameEvent._position.FromVec3();
        switch (gameEvent._type)
        {
            case GameEventType.BoxDestroyed:
            case GameEventType.BoxCrushed:
            {
                var boxSize = gameEvent.BoxSize.FromVec3();
                BoxBreakEffect.Spawn(boxBreakEffect, position, boxSize);
                // Unity's Vector3 equality is approximate. Only a 1x1x1 box gets the single-box
                // sound, and any larger size gets the plate sound.
                PlaySfx(boxSize == Vector3.one ? boxDestroySound : boxDestroyPlateSound, position);
                break;
            }
            case GameEventType.BoxCombined:
                BoxBreakEffect.SpawnPuff(boxBreakEffect, position, gameEvent.BoxSize.FromVec3());
                PlaySfx(boxCombineSound, position);
                break;
            case GameEventType.HellmetDied:
                // Der Spritzer folgt der Richtung des letzten Schlags.
                var splatDirection = gameEvent.Direction.FromVec3();
                HitSplatterEffect.Spawn(deathSplatter, position, splatDirection);
                CombatIntensity.Add(position, 4f);
                HellmetCorpse.NotifyKilled(position, splatDirection);
                // Rumpfhoehe, wie beim gewoehnlichen Treffer.
                var deathSoundPos = position + Vector3.up * 0.8f;
                PlaySfx(deathSound, deathSoundPos);
                if (_audioManager != null && deathSplatSound)
                    _audioManager.PlaySFX(deathSplatSound, deathSoundPos, 1f);
                break;
        }
    }

    private void PlaySfx(AudioClip clip, Vector3 position)
    {
        if (_audioManager != null && clip) _audioManager.PlaySFX(clip, position);
    }

    private static void SpawnHitScanPellets(HitScanEvent hitScanEvent)
    {
        // A pellet count of 0 is treated as 1, so every event shows at least one tracer. For
        // example, 0 gives 1 pellet and 8 gives 8. Only the first pellet gets true.
        byte pelletCount = Math.Max((byte)1, hitScanEvent._pelletCount);
        for (int i = 0; i < pelletCount; i++)
            ObjectPool.Instance.HitScanPool.AllocateFreeObject().Init(hitScanEvent, i == 0);

        // Treffer-Reaktion: das getroffene Hellmet erfaehrt die Einschlagrichtung.
        if (hitScanEvent._isHit && !hitScanEvent._isSurfaceHit)
            RegisterHitDirection(hitScanEvent);

        // Mündungsfeuer des feuernden Fahrzeugs.
        if (hitScanEvent._sourceVehicleId != 0 && ObjectPool.Instance.VehiclePool.TryGetById(hitScanEvent._sourceVehicleId, out var shooter) && shooter)
            shooter.VisualObject.DoFire();
    }

    // Schuss -> getroffenes Hellmet -> dessen HellmetController.RegisterHitDirection. Rein
    // visuell: das naechste Hellmet im Umkreis des Einschlags.
    private static void RegisterHitDirection(HitScanEvent hitScanEvent)
    {
        var direction = hitScanEvent._direction.FromVec3();
        // The impact point is the origin plus direction times length. For example, origin (0,0,0),
        // direction (1,0,0) and length 10 give (10,0,0).
        var impact = hitScanEvent._origin.FromVec3() + direction * hitScanEvent._length;

        HellmetController nearest = null;
        const float radius = 1.5f;
        // The search starts at radius squared, 2.25, so only elbevo closer than 1.5 units
        // horizontally qualify. With the strict comparison, equal distances keep the first one
        // found.
        float nearestSqr = radius * radius;
        foreach (var (_, controller) in ObjectPool.Instance.HellmetPool.GetAllActive())
        {
            if (!controller) continue;
            var offset = controller.transform.position - impact;
            offset.y = 0f; // nur der horizontale Abstand zaehlt
            if (offset.sqrMagnitude >= nearestSqr) continue;
            nearestSqr = offset.sqrMagnitude;
            nearest = controller;
        }

        if (nearest) nearest.RegisterHitDirection(direction);
    }

    private void ManageMap(World world)
    {
        mapRenderer.DrawMap(world);
    }

    // Standard-Generik fuer alle Spielobjekte. Vergleichsgrundlage ist beidseitig id > 0 -- ein
    // lokal erwartetes (id 0) kann nicht mit einem vom Server zugewiesenen (id > 0) matchen.
    private static void Manage<T, State>(List<State> allObjs, ObjectPool<T, State> pool, World world)
        where T : MonoBehaviour, IPoolObject<State> where State : struct, IEntity
    {
        // Vorhandene Referenz-Objekte mit gueltiger Server-ID.
        var validReferenceIds = allObjs.Where(m => m._id > 0).Select(m => m._id).ToList();
        // Only ids above 0 are matched against the pool's server-keyed entries. Unconfirmed id-0
        // states never take this path.
        var existingObjIds = validReferenceIds.Intersect(pool.GetAllActive().Select(m => m.Item1)).ToList();

        // Referenz-Objekte, die lokal noch fehlen.
        var notExistingObjIds = validReferenceIds.Except(existingObjIds).ToList();
        // Lokal existierende Objekte, die in der Referenz nicht mehr vorhanden sind.
        var noLongerExistingObjIds = pool.GetAllActive().Select(m => m.Item1).Except(validReferenceIds).ToList();

        notExistingObjIds.ForEach(n =>
        {
            // Find returns the first state with this id. If the id appears twice in the list, the
            // later state is ignored. Intersect and Except have already removed the duplicate from
            // the id sets.
            var state = allObjs.Find(m => m._id == n);
            // Ein lokal vorhergesagtes Objekt mit derselben PredictionId uebernimmt die Server-ID
            // und bekommt nur den neuen Zustand.
            if (pool.TryConfirmPredictedObject(state._predictionId, n))
            {
                pool.TryGetById(n, out var confirmed);
                confirmed.SetState(state);
                return;
            }

            // The return value is not needed here, because n came from the ids with no active
            // object. A new object is therefore allocated for it every time.
            EnsureExists(n, pool, out var obj);
            obj.Init(state, world);
        });

        existingObjIds.ForEach(n =>
        {
            if (pool.TryGetById(n, out var obj))
            {
                var state = allObjs.Find(m => m._id == n);
                obj?.SetState(state);
            }
        });

        // Stale server objects are released only after creation and update. A pool slot freed here
        // is not reused within the same pass.
        noLongerExistingObjIds.ForEach(n => { EnsureDeleted(n, pool); });

        // Vorhandene Referenz-Objekte ohne gueltige ID (noch nicht auf dem Server bestaetigt).
        var validPredictionIds = allObjs.Where(m => m._id == 0).Select(m => m._predictionId).ToList();
        var existingPredictionIds = validPredictionIds.Intersect(pool.GetAllLocalActive().Select(m => m.Item1)).ToList();

        // Referenz-Objekte ohne gueltige ID, deren passendes lokales Objekt fehlt.
        var notExistingPredictionIds = validPredictionIds.Except(existingPredictionIds).ToList();
        // Lokal existierende Objekte ohne gueltige ID, die nicht in der Referenz vorhanden sind.
        var noLongerExistingPredictionIds = pool.GetAllLocalActive().Select(m => m.Item1).Except(validPredictionIds).ToList();

        notExistingPredictionIds.ForEach(n =>
        {
            EnsureLocalExists(n, pool, out var obj);
            obj.Init(allObjs.Find(m => m._predictionId == n), world);
        });
        existingPredictionIds.ForEach(n =>
        {
            if (pool.TryGetByPredictionId(n, out var predicted))
            {
                var serverState = allObjs.Find(m => m._predictionId == n);
                predicted?.SetState(serverState);
            }
        });
        noLongerExistingPredictionIds.ForEach(n => { EnsureLocalDeleted(n, pool); });
    }

    // Gibt true, wenn ein Objekt freigegeben wurde; fehlt es schon, passiert nichts und es
    // gibt false.
    public static bool EnsureDeleted<T, State>(byte id, ObjectPool<T, State> pool)
        where T : MonoBehaviour, IPoolObject<State>
        where State : struct, IEntity
    {
        if (pool.TryGetById(id, out _))
        {
            pool.Release(id);
            return true;
        }
        return false;
    }
    
    /// <summary>
    /// This is the prediction-id counterpart of EnsureDeleted. It returns true only if a predicted
    /// object was released.
    /// </summary>
    public static bool EnsureLocalDeleted<T, State>(PredictionId predictionId, ObjectPool<T, State> pool)
        where T : MonoBehaviour, IPoolObject<State>
        where State : struct, IEntity
    {
        if (pool.TryGetByPredictionId(predictionId, out _))
        {
            pool.ReleasePredicted(predictionId);
            return true;
        }
        return false;
    }

    // out-Param (waere auch ein Tupel gegangen). Gibt true, wenn noch nicht vorhanden, false, wenn schon da -- etwas anderes gibt es nicht.
    public static bool EnsureExists<T, State>(byte id, ObjectPool<T, State> pool, out T createdObj)
        where T : MonoBehaviour, IPoolObject<State> where State : struct, IEntity
    {
        if (!pool.TryGetById(id, out createdObj))
        {
            createdObj = pool.AllocateFreeObject(id);
            return true;
        }

        return false;
    }
    
    // out-Param (waere auch ein Tupel gegangen). Gibt true, wenn noch nicht vorhanden, false, wenn schon da -- etwas anderes gibt es nicht.
    public static bool EnsureLocalExists<T, State>(PredictionId key, ObjectPool<T, State> pool, out T createdObj)
        where T : MonoBehaviour, IPoolObject<State> where State : struct, IEntity
    {
        if (!pool.TryGetByPredictionId(key, out createdObj))
        {
            createdObj = pool.AllocateFreePredictedObject(key);
            return true;
        }

        return false;
    }
}
