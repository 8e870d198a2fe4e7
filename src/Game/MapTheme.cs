using UnityEngine;

namespace Elbevo.Game
{
    /// <summary>
    /// Optische Identität einer einzelnen Karte: alles, was zum Level-Design gehört und damit NICHT an
    /// der geteilten Szene der jeweiligen Kulisse hängt. Eine Karte, die die Optik überschreiben will, legt ein
    /// <see cref="MapTheme"/> als Asset an (Rechtsklick im Project-Fenster → Elbevo → Map Theme,
    /// unter Resources/MapThemes) und trägt es am <see cref="MapThemeProvider"/> ein; live kommt es
    /// über <see cref="MapThemeProvider.Theme"/>.
    ///
    /// Übersteuerungen als Schalter statt als "Null gleich Standard": es gibt Karten, die von den
    /// Reglern der Szene erben sollen, und Karten, die sie überschreiben wollen, und eine
    /// Nullhelligkeit wäre eine legitime Wahl. Ist ein Schalter aus, fasst das Gefecht die jeweilige
    /// Komponente gar nicht an.
    /// </summary>
    [CreateAssetMenu(menuName = "Elbevo/Map Theme", fileName = "MapTheme")]
    public class MapTheme : ScriptableObject
    {
        /// <summary>Ordner unter <c>Resources</c>, dort liegen die Map-Themes.</summary>
        public const string ResourcesFolder = "MapThemes";

        [Tooltip("Material fuer das Terrain-Mesh. Sollte Elbevo/TerrainSplat verwenden -- ein Shader "
               + "ohne _Control-Property ignoriert die Splatmap stillschweigend.")]
        [SerializeField] private Material terrainMaterial;

        [Tooltip("Standardstueck dieser Karte (Resources/Music). Laeuft im Matchmaking immer, in einer "
               + "eigenen Lobby, solange der Host nichts anderes waehlt. Leer -> das Stueck an MapMusic "
               + "in der GameScene. Nur fuer die eine, nicht-positionale Partiemusik -- ortsgebundene "
               + "Kulissengeraeusche (Wasserfall, Generator) gehoeren als AudioSource in die Kulissenszene, "
               + "mit zugewiesener Mixer-Gruppe.")]
        [SerializeField] private MusicTrack defaultTrack;

        [Header("Splatmap")]
        [Tooltip("An: diese Karte nutzt die Regler hier statt der Standardwerte am MapRenderer in der "
               + "GameScene.")]
        [SerializeField] private bool overrideSplatmap;
        /// <summary>
        /// Starts as an instance, so the field is never null. Its values are only used while
        /// overrideSplatmap is on, because the Splatmap getter returns null otherwise.
        /// </summary>
        [SerializeField] private SplatmapSettings splatmap = new();

        [Header("Streuung")]
        [Tooltip("An: ersetzt die Streu-Layer am MapRenderer (Gras, Geroell ...) fuer diese Karte. "
               + "Eine leere Liste streut gar nichts.")]
        [SerializeField] private bool overrideDetailLayers;
        /// <summary>
        /// With the switch on, this empty default means nothing is scattered. Null from the getter
        /// means inherit, which is a different case.
        /// </summary>
        [SerializeField] private TerrainDetailScatter.DetailLayer[] detailLayers = new TerrainDetailScatter.DetailLayer[0];

        [Header("Umgebungslicht")]
        [Tooltip("An: ersetzt das Umgebungslicht der GameScene fuer diese Karte (Trilight). Das ist die "
               + "Grundhelligkeit, die bleibt, wenn Sonne und Spots gerade wegdrehen -- ohne sie saufen "
               + "dunkle Boeden dann komplett ab.")]
        [SerializeField] private bool overrideAmbient;
        /// <summary>
        /// HDR without alpha, so components above 1 are allowed and brighten beyond full white.
        /// </summary>
        [Tooltip("Licht von oben -- trifft vor allem den Boden.")]
        [SerializeField, ColorUsage(false, true)] private Color ambientSky = new(0.9f, 0.6f, 0.48f);
        [Tooltip("Licht von der Seite -- trifft Waende und Figuren.")]
        [SerializeField, ColorUsage(false, true)] private Color ambientEquator = new(0.68f, 0.42f, 0.32f);
        [Tooltip("Licht von unten -- der Widerschein der Lava.")]
        [SerializeField, ColorUsage(false, true)] private Color ambientGround = new(0.95f, 0.42f, 0.16f);

        [Header("Himmel und Nebel")]
        [Tooltip("An: ersetzt die Skybox der GameScene fuer diese Karte. Ohne das erbt jede Karte den "
               + "Himmel der GameScene -- der passt nicht zu einer Geisterwelt, wenn er glutrot ist.")]
        [SerializeField] private bool overrideSky;
        /// <summary>
        /// Only takes effect together with the switch. With the switch on but no material assigned,
        /// OverrideSky stays false.
        /// </summary>
        [SerializeField] private Material skybox;

        [Tooltip("An: ersetzt den Nebel der GameScene fuer diese Karte (Exp2). Der Nebel blendet die "
               + "Karte zu den Raendern hin in die Himmelsfarbe aus -- das nimmt ihr die harte Kante und "
               + "macht aus dem Rand einen Dunstschleier.")]
        [SerializeField] private bool overrideFog;
        [Tooltip("Meist knapp unter der Horizontfarbe der Skybox, damit der Nebel nahtlos in den "
               + "Himmel uebergeht.")]
        [SerializeField] private Color fogColor = new(0.16f, 0.2f, 0.3f);
        /// <summary>
        /// The inspector limits this to 0..0.08.
        /// </summary>
        [Tooltip("Dichte des exponentiellen Nebels. Um 0.01 kaum zu sehen, ab 0.03 dicke Suppe.")]
        [SerializeField, Range(0f, 0.08f)] private float fogDensity = 0.015f;

        [Header("Post-Processing")]
        [Tooltip("An: schaltet fuer diese Karte Post-Processing an der Spielkamera ein. Das Grading "
               + "selbst kommt aus einem globalen Volume in der Kulissenszene. Aus: die Kamera bleibt "
               + "so, wie sie in der GameScene eingestellt ist.")]
        [SerializeField] private bool enablePostProcessing;

        [Header("Kartenrand")]
        [Tooltip("An: die Randwand (MapEdgeWall), die beim Herantreten an die Kartenkante aufleuchtet, "
               + "nimmt die Farbe hier an statt der Standardfarbe an der Komponente. Sie soll zur Karte "
               + "passen -- kaltes Cyan zu einer Geisterwelt, Glutorange zur Lava.")]
        [SerializeField] private bool overrideEdgeWallColor;
        /// <summary>
        /// HDR colour. The blue component of 1.8 is intentionally above 1 so the wall glows
        /// brighter than plain cyan.
        /// </summary>
        [SerializeField, ColorUsage(true, true)] private Color edgeWallColor = new(0.25f, 0.85f, 1.8f, 1f);

        [Tooltip("An: die Randwand steht nicht auf dem Rechteck der Karte, sondern an den hohen "
               + "Hindernissen der Kollisionskarte -- fuer Karten, deren begehbare Flaeche nur ein Teil "
               + "der Kartenflaeche ist, etwa Daecher ueber einem Abgrund (Neon City). Der Rand, an den "
               + "man dort stoesst, liegt mitten in der Karte. Ab welcher Hoehe ein Hindernis zaehlt, "
               + "steht an MapEdgeWall.")]
        [SerializeField] private bool edgeWallAtBlockers;

        [Header("Musik-Reaktion")]
        [Tooltip("An: kartenweiter Puls im Takt des laufenden Stuecks, fuer Shader (Material-Eigenschaft "
               + "'Aufleuchten im Takt') und Post-Processing, siehe MusicReactiveVisuals. Takt und Versatz "
               + "kommen aus dem Stueck (MusicTrack), nicht von hier. Die MusicPulse-Objekte der Kulisse "
               + "laufen davon unabhaengig.")]
        [SerializeField] private bool musicPulse = true;
        /// <summary>
        /// Unlike the other music settings, this has no inspector range.
        /// </summary>
        [Tooltip("Wie schnell der Puls nach dem Schlag abklingt (wie decaySharpness an MusicPulse).")]
        [SerializeField] private float musicPulseDecay = 6f;
        [Tooltip("Wie stark die Bass-Energie der Musik den Puls mitbestimmt (wie energyInfluence an "
               + "MusicPulse). 0 = jeder Schlag gleich stark.")]
        [SerializeField, Range(0f, 1f)] private float musicEnergyInfluence = 0.6f;
        [Tooltip("Um wie viel der Bloom auf dem Schlag heller wird, als Anteil seiner Grundstaerke. "
               + "Bewusst klein: Post-Processing liegt ueber dem ganzen Bild, auch ueber den Teamfarben, "
               + "an denen sich die Spieler im Gefecht orientieren.")]
        [SerializeField, Range(0f, 1f)] private float musicBloomBoost = 0.3f;
        [Tooltip("Um wie viel die Vignette auf dem Schlag zuzieht (absolut, 0..1). Aus demselben Grund "
               + "wie beim Bloom zurueckhaltend.")]
        [SerializeField, Range(0f, 0.2f)] private float musicVignetteBoost = 0.03f;

        /// <summary>
        /// A calm factor of 1 disables that part of the regulation. The range keeps it from going
        /// below 0.2 of the normal brightness.
        /// </summary>
        [Header("Musik-Stimmung")]
        [Tooltip("Helligkeit der Sonne (Directional Light) in ruhigen Passagen, als Anteil ihres normalen "
               + "Werts. In fetzigen Passagen gilt der normale Wert. 1 = aus.")]
        [SerializeField, Range(0.2f, 1f)] private float moodCalmSunFactor = 0.65f;
        [Tooltip("Dasselbe fuer das Umgebungslicht. Milder als die Sonne: es ist die Grundhelligkeit, "
               + "ohne die dunkle Boeden im Toon-Shading ganz absaufen.")]
        [SerializeField, Range(0.2f, 1f)] private float moodCalmAmbientFactor = 0.8f;
        [Tooltip("Um wie viel Lampen (Point/Spot) und die Glut der Risse in fetzigen Passagen heller "
               + "werden, als Anteil ihres normalen Werts. 0 = aus. Bei der Glut nur auf Materialien, deren "
               + "'Aufleuchten im Takt' groesser als 0 ist.")]
        [SerializeField, Range(0f, 2f)] private float moodLoudLightBoost = 0.4f;

        /// <summary>
        /// Laedt das Theme aus dem gemeinsamen Ressourcen-Ordner, gegeben der Kartenname.
        /// <c>null</c> bei leerem Namen – dann gibt es nichts zu laden.
        /// </summary>
        public static ResourceRequest LoadAsync(string mapName)
        {
            // Callers must check for null: a blank or whitespace map name returns no request.
            // Otherwise the asset is looked up by exact map name, so the map "Neon City" loads
            // "MapThemes/Neon City".
            return string.IsNullOrWhiteSpace(mapName) ? null : Resources.LoadAsync<MapTheme>(ResourcesFolder + "/" + mapName);
        }

        /// <summary>
        /// Has no switch of its own and is null when nothing is assigned.
        /// </summary>
        public Material TerrainMaterial => terrainMaterial;

        /// <summary>Standardstueck der Karte, <c>null</c> = das der GameScene.</summary>
        public MusicTrack DefaultTrack => defaultTrack;

        /// <summary>
        /// Die Regler der Karte, <c>null</c> wenn sie von den Standardreglern am MapRenderer
        /// erbt.
        /// </summary>
        public SplatmapSettings Splatmap => overrideSplatmap ? splatmap : null;

        /// <summary>
        /// Die Streu-Layer der Karte, <c>null</c> wenn sie von den Standardlayern am MapRenderer
        /// erbt.
        /// </summary>
        public TerrainDetailScatter.DetailLayer[] DetailLayers => overrideDetailLayers ? detailLayers : null;

        /// <summary>Skybox der Karte; ohne Skybox oder aus: die der GameScene bleibt stehen.</summary>
        public bool OverrideSky => overrideSky && skybox;
        /// <summary>
        /// Returned regardless of the switch. Check OverrideSky first, which also rejects a missing
        /// material.
        /// </summary>
        public Material Skybox => skybox;

        /// <summary>
        /// Unlike the sky, nothing is checked here beyond the switch. Colour and density apply as
        /// soon as the switch is on.
        /// </summary>
        public bool OverrideFog => overrideFog;
        public Color FogColor => fogColor;
        public float FogDensity => fogDensity;

        /// <summary>An: Post-Processing an der Kamera an, aus: die Kamera bleibt wie in der GameScene.</summary>
        public bool EnablePostProcessing => enablePostProcessing;

        /// <summary>Farbe der Randwand; aus, wenn sie die der Komponente behaelt.</summary>
        public bool OverrideEdgeWallColor => overrideEdgeWallColor;
        /// <summary>
        /// Returned even when OverrideEdgeWallColor is off, so the switch has to be checked first.
        /// </summary>
        public Color EdgeWallColor => edgeWallColor;

        /// <summary>Randwand entlang der Kollisions-Hindernisse statt am Kartenrand.</summary>
        public bool EdgeWallAtBlockers => edgeWallAtBlockers;

        /// <summary>Sonnen-Faktor ganz leise, <c>1</c> = keine Regelung.</summary>
        public float MoodCalmSunFactor => moodCalmSunFactor;

        /// <summary>Umgebungslicht-Faktor ganz leise.</summary>
        public float MoodCalmAmbientFactor => moodCalmAmbientFactor;

        /// <summary>Lampen-Plus ganz laut.</summary>
        public float MoodLoudLightBoost => moodLoudLightBoost;

        /// <summary>
        /// False only when all three values are neutral (sun 1, ambient 1, boost 0). The defaults
        /// of 0.65, 0.8 and 0.4 make it true.
        /// </summary>
        public bool HasMusicMood => moodCalmSunFactor < 1f || moodCalmAmbientFactor < 1f
            || moodLoudLightBoost > 0f;

        /// <summary>An: Karten-Puls im Takt des Stuecks.</summary>
        public bool MusicPulse => musicPulse;
        /// <summary>
        /// These four values are returned whether or not MusicPulse is on; the switch decides
        /// whether they count.
        /// </summary>
        public float MusicPulseDecay => musicPulseDecay;
        public float MusicEnergyInfluence => musicEnergyInfluence;
        public float MusicBloomBoost => musicBloomBoost;
        public float MusicVignetteBoost => musicVignetteBoost;

        /// <summary>Umgebungslicht-Farben der Karte; aus, wenn sie die der GameScene behalten.</summary>
        public bool OverrideAmbient => overrideAmbient;
        /// <summary>
        /// Returned regardless of OverrideAmbient; read them only when that switch is on.
        /// </summary>
        public Color AmbientSky => ambientSky;
        public Color AmbientEquator => ambientEquator;
        public Color AmbientGround => ambientGround;
    }
}
