/*
 * Drives the client-side look of one pooled hellmet from the simulation's HellmetState. Init
 * places it and applies team colour, stencil bit, skin and nameplate, and SetState takes each
 * later state to copy AI fields, switch weapon models and rigs, detect health drops and move the
 * body into or out of a vehicle. Update and LateUpdate turn the recorded flags into per-frame
 * effects: the hit flash and spawn-protection pulse through one MaterialPropertyBlock, the vehicle
 * jump arc, and a deferred blood splatter. Each body-part mesh is swapped for a copy with extra
 * outline submeshes, cached in static tables shared by all instances. Reset brings the object back
 * to a neutral, inactive state for reuse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elbevo.Core.ECS.Ai;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Types;
using Elbevo.Game.Utils;
using Elbevo.Services;
using Elbevo.Services.Interfaces;
using Reflex.Attributes;
using UnityEngine;
using UnityEngine.Animations.Rigging;
using UnityEngine.Audio;
using UnityEngine.Serialization;
using Object = UnityEngine.Object;

namespace Elbevo.Game.Gameplay.Hellmet {
    public class HellmetController : MonoBehaviour, IPoolObject<HellmetState> {
        /// <summary>
        /// Length of the white hit flash in seconds. Update divides the remaining timer by it, so
        /// with 0.15 a flash that is 0.075 s old glows at half intensity.
        /// </summary>
        [SerializeField]
        private float flashDuration = 0.15f;
        /// <summary>
        /// ApplyMaterials reads this when it builds the material arrays. Changing the field alone
        /// does not refresh the renderers; the OcclusionOutlineEnabled setter does.
        /// </summary>
        [Tooltip(
            "Umriss hinter Waenden anzeigen. Im Hauptmenue schalten UIManager, ScreenManager und MenuLobbyLineup ihn per Code aus (OcclusionOutlineEnabled) -- dieser Haken ist fuer Figuren, die das nicht selbst tun.")]
        [SerializeField]
        private bool showOcclusionOutline = true;

        /// <summary>
        /// Injected services: _skinProvider supplies the per-slot meshes in ApplySlot, and
        /// _audioManager plays the pickup, melee and splat sounds.
        /// </summary>
        [Inject] private IAudioManager _audioManager;
        [Inject] private ISkinProvider _skinProvider;

        /// <summary>
        /// Smoothed visual child. Its position anchors the splatter, the combat intensity and the
        /// corpse pose, its scale shows the crushed state, and SetState turns its smoothing on
        /// while on foot and off inside a vehicle.
        /// </summary>
        [SerializeField] private PositionSmoother visualObject;
        [FormerlySerializedAs("buddyAnimator")] [SerializeField] private HellmetAnimator hellmetAnimator;

        /// <summary>
        /// Weapon models switched by ShowWeapon and SetAllWeaponsFalse. All six are dereferenced
        /// there without checks, so each one must be assigned on the prefab.
        /// </summary>
        [Header("Weapons")] [SerializeField] private GameObject granade;
        [SerializeField] private GameObject bazooka;
        [SerializeField] private GameObject pistole;
        [SerializeField] private GameObject mortar;
        [SerializeField] private GameObject rifle;
        [SerializeField] private GameObject shotgun;

        [Tooltip("Blutspritzer bei jedem Treffer (siehe HitSplatterEffect).")] [SerializeField]
        private HitSplatterEffect hitSplatter;

        /// <summary>
        /// When this is empty, CaptureCorpse returns false and Reset skips the corpse release
        /// notification.
        /// </summary>
        [Tooltip(
            "Leiche beim Tod: kippt um, leuchtet in der Teamfarbe auf und zerfaellt zu Asche (siehe HellmetCorpse). Leer = der Hellmet verschwindet wie frueher einfach.")]
        [SerializeField]
        private HellmetCorpse corpse;

        [Header("Sounds")] [SerializeField] private AudioResource meleeHitSounds;
        [SerializeField] private AudioResource meleeSounds;
        [SerializeField] private AudioResource splatSound;
        [SerializeField] private AudioClip pickupGunSound;

        /// <summary>
        /// Source material that TeamMaterials.Get turns into the per-team material stored in
        /// _bodyMaterial.
        /// </summary>
        [Header("Material")]
        [Tooltip(
            "Das EINE Material fuer den ganzen Hellmet, Helm wie Gesicht (URP Lit). Die Teamfarbe steckt allein in der Textur: je Team bekommt der Hellmet eine Kopie mit der Teampalette aus MatchData.palettes. Jeder Skin liest aus derselben Palettenanordnung -- deshalb gibt es kein eigenes Material fuer Haut oder Kleidung, und Skins mit beliebig vielen Submeshes passen ohne Zutun."
        )]
        [SerializeField]
        private Material hellmetMaterial;

        /// <summary>
        /// ForEachRenderer walks exactly these four renderers, in this order, and skips any that
        /// are unassigned.
        /// </summary>
        [Header("Renderers")] [SerializeField] private SkinnedMeshRenderer helmetRenderer;
        [SerializeField] private SkinnedMeshRenderer bodyRenderer;
        [SerializeField] private SkinnedMeshRenderer legsRenderer;
        [SerializeField] private SkinnedMeshRenderer faceRenderer;

        /// <summary>
        /// Rig weights: ShowWeapon sets the matching rig to 1, and SetAllWeaponsFalse zeroes the
        /// four weapon rigs. boxRig is left alone there and is set only by SetState. Mortar and
        /// grenade have no rig.
        /// </summary>
        [Header("Rigs")] [SerializeField] private Rig bazookaRig;
        [SerializeField] private Rig pistoleRig;
        [SerializeField] private Rig boxRig;
        [SerializeField] private Rig rifleRig;
        [SerializeField] private Rig shotgunRig;

        /// <summary>
        /// These are templates only. CreateOcclusionMaterials clones the non-null entries so that
        /// colour and stencil bit can be set per instance without changing the shared assets.
        /// </summary>
        [Header("Occlusion Materials")]
        [Tooltip(
            "Zusatzmaterialien fuer die Sichtbarkeit hinter Waenden, in Teamfarbe. Fuer einen Ring BEIDE eintragen: Elbevo/OccludedOutlineMask und Elbevo/OccludedOutlineRing -- die Reihenfolge hier ist egal, die Zeichenfolge regeln die Queues der Shader. Fuer eine gefuellte Silhouette stattdessen nur Elbevo/OccludedSilhouette. Leer laesst die Durchsicht ganz weg.")]
        [SerializeField]
        private Material[] occlusionMaterials;

        [Header("Superhellmet-Effekt")]
        [Tooltip(
            "Partikeleffekt, der nur waehrend des Superhellmet-Buffs laeuft (hellmet._isSuper, kommt aus der Simulation -- BigHeart-Buff). Standardmaessig deaktiviert am Prefab -- ApplySuperVisuals schaltet ihn per SetActive dazu, statt ihn zu instanziieren/zerstoeren, damit ein An/Aus keinen GC-Alloc kostet."
        )]
        [SerializeField]
        private GameObject superParticleEffect;

        [Tooltip(
            "Faerbt glow/plasma/electricArcs/flares von superParticleEffect auf die Teamfarbe um (siehe ParticleTeamColorTinter). Optional -- fehlt die Referenz, bleibt der Effekt einfach in seiner Originalfarbe."
        )]
        [SerializeField]
        private ParticleTeamColorTinter superParticleColorTinter;

        /// <summary>
        /// Last applied super state. SetState calls ApplySuperVisuals only when the simulation flag
        /// differs from this value.
        /// </summary>
        private bool _isSuper;

        /// <summary>
        /// One block reused for every renderer and every frame of the flash or pulse.
        /// SetPropertyBlock(null) drops the override and returns the renderers to the materials'
        /// own emission.
        /// </summary>
        private MaterialPropertyBlock _flashPropertyBlock;
        /// <summary>
        /// Team-tinted material placed on every base submesh. Awake falls back to hellmetMaterial,
        /// and SetColor later replaces it with the TeamMaterials.Get result.
        /// </summary>
        private Material _bodyMaterial;
        /// <summary>
        /// Counts down from flashDuration. While it is positive and gives a non-zero intensity, the
        /// flash overrides the spawn-protection pulse.
        /// </summary>
        private float _flashTimer;
        private bool _spawnProtected;

        /// <summary>
        /// The pending flag and knockback are written by TriggerHitFlash and consumed once in the
        /// next LateUpdate.
        /// </summary>
        private bool _hitSplatterPending;
        private Vector3 _hitKnockback;
        private Vector3 _hitDirection;
        /// <summary>
        /// Negative infinity keeps the direction-window test in LateUpdate false until
        /// RegisterHitDirection has run at least once.
        /// </summary>
        private float _hitDirectionTime = float.NegativeInfinity;
        /// <summary>
        /// A value of -1 means no state has been seen yet. SetState only treats a drop as a hit
        /// when this is zero or more.
        /// </summary>
        private int _previousHealth = -1;
        /// <summary>
        /// This value is used twice in LateUpdate: as the age limit in seconds for a projectile
        /// direction, and as the threshold on the squared horizontal knockback speed.
        /// </summary>
        private const float HitDirectionWindow = 0.25f;

        private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");
        private static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");
        private static readonly int EmissionMapId = Shader.PropertyToID("_EmissionMap");
        private static readonly int SilhouetteColorId = Shader.PropertyToID("_SilhouetteColor");
        private static readonly int StencilBitId = Shader.PropertyToID("_StencilBit");

        /// <summary>
        /// This is the lowest bit of four consecutive stencil bits. ApplyOcclusionStencilBit hands
        /// one bit to each base id.
        /// </summary>
        private const int FirstOcclusionStencilBit = 0x10;
        private const int MaxOcclusionStencilBits = 4;
        /// <summary>
        /// Declared as float so that health / MaxHellmetHealth is a float division. The nameplate
        /// gets a 0..1 fraction instead of an integer that truncates to 0 below full health.
        /// </summary>
        private const float MaxHellmetHealth = World.HellmetHealth;

        /// <summary>
        /// Added once per instance in Awake. Reset hides it, and ApplyNameplate shows it for every
        /// hellmet except the local player's.
        /// </summary>
        private HellmetNameplate _nameplate;

        /// <summary>
        /// UpdateVehicleTransition clamps this duration to at least 0.0001 s. A zero value
        /// therefore finishes the jump in one frame instead of dividing by zero.
        /// </summary>
        [Header("Panzer Ein-/Ausstieg")]
        [Tooltip(
            "Wie lange der sichtbare Sprung in den bzw. aus dem Panzer dauert, in Sekunden. Steuerung und Kamera wechseln sofort mit hellmet._vehicleId (siehe ActionSystem/CameraManager) -- das hier ist rein die sichtbare Bewegung des Koerpers, der optisch noch nachspringt.")]
        [SerializeField]
        private float vehicleTransitionDuration = 0.3f;

        /// <summary>
        /// Peak extra height of the jump. The term 4·t·(1−t) equals 1 at t = 0.5, so the body rises
        /// by exactly this many metres at the midpoint and by 0 at both ends.
        /// </summary>
        [Tooltip("Zusaetzliche Hoehe des Sprungbogens beim Ein-/Aussteigen, in Metern.")] [SerializeField]
        private float vehicleTransitionArcHeight = 1.0f;

        /// <summary>
        /// Starts empty so that the Length checks and loops work without any occlusion materials.
        /// Its Length is also the number of submeshes OutlineMesh appends.
        /// </summary>
        private Material[] _occlusionInstances = Array.Empty<Material>();

        /// <summary>
        /// Stays white until SetColor runs. CaptureCorpse and the super-particle tinter read it.
        /// </summary>
        private Color _teamColor = Color.white;

        /// <summary>
        /// A value of -1 means no jump is running. Any value of 0 or more is the elapsed time of an
        /// active jump, which Update advances each frame.
        /// </summary>
        private float _vehicleTransitionElapsed = -1f;
        private bool _vehicleTransitionIsEntering;
        private Vector3 _vehicleTransitionStartPosition;
        private Quaternion _vehicleTransitionStartRotation;
        /// <summary>
        /// Latest ground pose from SetState. The exit jump lands here, and SetState snaps the
        /// transform to it once no jump is running.
        /// </summary>
        private Vector3 _pendingGroundPosition;
        private float _pendingGroundYaw;

        /// <summary>
        /// Mirror of the simulation AI fields, copied from the last state in SetState.
        /// </summary>
        private BaseMoveStep _baseStep;
        private BuildStep _buildStep;
        private CombatState _combatState;
        private int _boxInRangeId;
        private int _targetBoxId;
        private System.Numerics.Vector2 _look;
        private System.Numerics.Vector2 _placementSpot;
        private System.Numerics.Vector2 _targetNode;
        private float _buildStepTimer;
        private float _combatTimer;
        private bool _playerInAggroRange;

        /// <summary>
        /// Fallback skin id used by SkinOrDefault and by ApplySlot when the requested skin has no
        /// mesh for a slot.
        /// </summary>
        public const string DefaultSkin = "Hellmet";

        public PositionSmoother VisualObject => visualObject;

        public Material SourceMaterial => hellmetMaterial;

        /// <summary>
        /// Any slot other than the four body parts gives null.
        /// </summary>
        public SkinnedMeshRenderer RendererFor(LoadoutSlot slot) =>
            slot switch {
                LoadoutSlot.Helmet => helmetRenderer,
                LoadoutSlot.Face => faceRenderer,
                LoadoutSlot.Body => bodyRenderer,
                LoadoutSlot.Legs => legsRenderer,
                _ => null
            };

        public int BoxInRangeId { get; set; }
        public int Health { get; set; }
        /// <summary>
        /// Keeps the lowest bit until ApplyOcclusionStencilBit assigns the team's bit.
        /// </summary>
        public int OcclusionStencilBit { get; private set; } = FirstOcclusionStencilBit;

        public int Ammo { get; set; }

        /// <summary>
        /// Last weapon seen by SetState, used to detect a change for the pickup sound. Reset puts
        /// it back to None, so the first state with a weapon plays the sound again.
        /// </summary>
        private WeaponType _activeWeapon = WeaponType.None;

        /// <summary>
        /// Shared by every instance: each source mesh maps to one copy that carries extra outline
        /// submeshes. ApplyMaterials and CaptureRenderer subtract this instance's occlusion
        /// material count from a copy's submesh count, so all elbevo sharing a source mesh must
        /// carry the same number of occlusion materials.
        /// </summary>
        private static readonly Dictionary<Mesh, Mesh> OutlineMeshes = new Dictionary<Mesh, Mesh>();
        /// <summary>
        /// Holds every outline copy created. OutlineMesh uses it to avoid copying a copy, and
        /// ApplyMaterials and CaptureRenderer use it to know whether outline submeshes are
        /// appended.
        /// </summary>
        private static readonly HashSet<Mesh> OutlineMeshCopies = new HashSet<Mesh>();

        private void Awake() {
            _flashPropertyBlock = new MaterialPropertyBlock();

            if (!hellmetMaterial) {
                Debug.LogError(
                    $"[HellmetController] '{name}': kein hellmetMaterial eingetragen -- der Hellmet behaelt die Materialien aus dem Modell."
                );
            }

            // At this point _bodyMaterial is normally still null, so the renderers start with the
            // untinted source material until SetColor runs. If hellmetMaterial is also missing,
            // ApplyMaterials returns early and the model keeps its imported materials.
            if (!_bodyMaterial) {
                _bodyMaterial = hellmetMaterial;
            }

            // This call must come before the loop. OutlineMesh returns the source unchanged while
            // _occlusionInstances is empty, and ApplyMaterials sizes its arrays from that count.
            CreateOcclusionMaterials();

            ForEachRenderer(meshRenderer => {
                meshRenderer.sharedMesh = OutlineMesh(meshRenderer.sharedMesh);
                ApplyMaterials(meshRenderer);
            });

            _nameplate = gameObject.AddComponent<HellmetNameplate>();
        }

        /// <summary>
        /// With a null array, _occlusionInstances stays empty and no outline submeshes are added
        /// anywhere.
        /// </summary>
        private void CreateOcclusionMaterials() {
            if (occlusionMaterials == null) {
                return;
            }

            // Null slots are skipped, so the number of instances, and therefore of appended
            // submeshes, can be smaller than the serialized array length.
            _occlusionInstances = occlusionMaterials
                .Where(n => n)
                .Select(n => new Material(n))
                .ToArray();
        }

        /// <summary>
        /// Builds one material per submesh. For a copy with 3 body submeshes plus 2 outline
        /// submeshes (5 in total), baseCount is 5−2 = 3. With the outline on, the array holds 5
        /// entries: three body materials, then the two outline instances. With it off, the array
        /// holds 3 and the outline submeshes get no material.
        /// </summary>
        private void ApplyMaterials(SkinnedMeshRenderer meshRenderer) {
            var mesh = meshRenderer.sharedMesh;

            // Without a body material or mesh, the renderer keeps whatever materials it already
            // had.
            if (!_bodyMaterial || !mesh) {
                return;
            }

            // A plain mesh that is not in OutlineMeshCopies counts all its submeshes as body
            // submeshes and never gets outline materials.
            var baseCount = OutlineMeshCopies.Contains(mesh)
                ? mesh.subMeshCount - _occlusionInstances.Length
                : mesh.subMeshCount;
            var outlineCount = showOcclusionOutline && OutlineMeshCopies.Contains(mesh)
                ? _occlusionInstances.Length
                : 0;

            var materials = new Material[baseCount + outlineCount];
            for (var i = 0; i < baseCount; i++) {
                materials[i] = _bodyMaterial;
            }

            for (var i = 0; i < outlineCount; i++) {
                materials[baseCount + i] = _occlusionInstances[i];
            }

            meshRenderer.sharedMaterials = materials;
        }

        /// <summary>
        /// Returns the cached outline copy for a source mesh, building it on first use. Passing a
        /// copy back in returns it unchanged, so repeated conversion in Awake and ApplySlot adds no
        /// extra submeshes.
        /// </summary>
        private Mesh OutlineMesh(Mesh source) {
            if (_occlusionInstances.Length == 0 || !source || OutlineMeshCopies.Contains(source)) {
                return source;
            }

            // Unity's null check on the cached value means a copy that has been destroyed is
            // rebuilt instead of returned.
            if (OutlineMeshes.TryGetValue(source, out var outline) && outline) {
                return outline;
            }

            outline = Instantiate(source);
            outline.name = source.name + " (Umriss)";

            var sourceSubMeshCount = outline.subMeshCount;
            // Triangles of every original submesh are collected so that each outline submesh
            // covers the whole body in one draw. For example, 2 source submeshes and 2 occlusion
            // materials give 4 submeshes, where 2 and 3 each hold all body triangles.
            var bodyTriangles = new List<int>();
            for (var i = 0; i < sourceSubMeshCount; i++) {
                bodyTriangles.AddRange(outline.GetTriangles(i));
            }

            // Raising subMeshCount appends empty submeshes, which the loop fills. Passing false
            // for calculateBounds keeps the bounds copied from the source, whose vertices are
            // unchanged.
            outline.subMeshCount = sourceSubMeshCount + _occlusionInstances.Length;
            for (var i = 0; i < _occlusionInstances.Length; i++) {
                outline.SetTriangles(bodyTriangles, i + sourceSubMeshCount, false);
            }

            // Both tables are updated: the map lets later callers reuse the copy, and the set
            // marks the copy as already converted.
            OutlineMeshes[source] = outline;
            OutlineMeshCopies.Add(outline);

            return outline;
        }

        /// <summary>
        /// Only the RGB channels take the team colour; each material keeps its own alpha. Materials
        /// without _SilhouetteColor are skipped.
        /// </summary>
        private void ApplySilhouetteColor(Color color) {
            ForEachOcclusionMaterial(material => {
                if (!material.HasProperty(SilhouetteColorId)) {
                    return;
                }

                var currentColor = material.GetColor(SilhouetteColorId);
                material.SetColor(SilhouetteColorId, new Color(color.r, color.g, color.b, currentColor.a));
            });
        }

        private void ApplyOcclusionStencilBit(int baseId) {
            // baseId 1 to 4 gives shifts of 0 to 3, so the bits are 0x10, 0x20, 0x40 and 0x80. Ids
            // of 0 or less clamp to 0x10, and ids above 4 share 0x80.
            var index = Mathf.Clamp(baseId - 1, 0, MaxOcclusionStencilBits - 1);
            var bit = FirstOcclusionStencilBit << index;
            OcclusionStencilBit = bit;
            ForEachOcclusionMaterial(material => material.SetFloat(StencilBitId, bit));
        }

        // Blendet den Umriss hinter Waenden (Elbevo/OccludedOutline*) ein oder aus, z.B. im Hauptmenue.
        public bool OcclusionOutlineEnabled {
            get => showOcclusionOutline;
            // Setting the same value does nothing. A real change rebuilds the material arrays on
            // all four renderers, which adds or drops the outline materials.
            set {
                if (showOcclusionOutline == value) {
                    return;
                }

                showOcclusionOutline = value;
                ForEachRenderer(ApplyMaterials);
            }
        }

        private void ForEachOcclusionMaterial(Action<Material> action) {
            foreach (var material in _occlusionInstances) {
                action(material);
            }
        }

        public void Reset() {
            // Pool-Wiederverwendung: die Leiche dieses Elbevo ueber die Freigabe informieren.
            if (corpse) {
                // The static notification receives this controller so the corpse can react to the
                // instance being reused.
                HellmetCorpse.NotifyReleased(this);
            }

            transform.position = Vector3.zero;
            transform.rotation = Quaternion.identity;
            transform.localScale = Vector3.one;
            _activeWeapon = WeaponType.None;
            // Clearing the super flag and its particles makes a reused instance start without the
            // effect. It also gives SetState a correct baseline for its change check.
            _isSuper = false;
            ApplySuperVisuals(false);
            gameObject.SetActive(false);
            // Stirbt ein Hellmet im Panzer, ist der Koerper noch ausgeblendet: wieder einblenden,
            // statt ohne Koerper und Hosen zu respawnen.
            SetBodyVisible(true);
            // Eine laufende Ein-/Ausstiegs-Animation (UpdateVehicleTransition) abbrechen, damit sie
            // nach der Wiederverwendung nicht weiterlaeuft.
            _vehicleTransitionElapsed = -1f;
            // Rebuilds the materials with white and no palette. Init applies the real team colour
            // and palette later.
            SetColor(Color.white);
            // With both flags cleared, Update applies no emission override until a new hit or
            // SetSpawnProtected call.
            _flashTimer = 0f;
            _spawnProtected = false;

            // Hit-Flash und Spawn-Schutz sind MaterialPropertyBlocks auf den Renderern -- SetColor
            // allein setzt sie nicht zurueck.
            ForEachRenderer(x => x.SetPropertyBlock(null));

            // Ohne das wuerde der erste Schadensschub nach der Wiederverwendung als "kein Schaden"
            // geschluckt, weil _previousHealth noch vom letzten Spiel stuende.
            _previousHealth = -1;
            // Ausstehender Blutspritzer vom alten Spiel: er wuerde sonst nach dem Respawn erzeugt.
            _hitSplatterPending = false;
            // Keeps a projectile direction from the previous match out of the first splatter after
            // reuse.
            _hitDirectionTime = float.NegativeInfinity;

            if (_nameplate) {
                _nameplate.SetVisible(false);
            }
        }

        /// <summary>
        /// Places the hellmet at the simulation pose, converting yaw from radians to degrees. It
        /// then applies the team visuals and the lobby data for its base.
        /// </summary>
        public void Init(HellmetState hellmet, World world) {
            transform.position = hellmet._position.FromVec3();
            transform.rotation = Quaternion.Euler(0, hellmet._yaw * Mathf.Rad2Deg, 0);

            // Base ids start at 1, so base 1 uses index 0 in colors, palettes and PlayerData.
            // baseId must be at least 1 and within those arrays.
            var teamIndex = hellmet._baseId - 1;
            SetColor(MatchData.Instance.colors[teamIndex],
                MatchData.Instance.GetPalette(teamIndex));
            ApplyOcclusionStencilBit(hellmet._baseId);

            // Anfangswert setzen, damit der allererste Treffer (0 -> 85) als Schadensschub erkannt wird
            _previousHealth = hellmet._health;

            // Skins aus der Lobby kommen pro Spieler ueber MatchData.PlayerData.
            var data = MatchData.Instance.PlayerData[hellmet._baseId - 1];
            // Blank skin names are allowed here; ApplySlot maps them to the default skin.
            ApplySkin(data.HelmetName, data.FaceName, data.BodyName, data.LegsName);
            ApplyNameplate(hellmet, data.Name);
        }

        // Name + Lebensbalken ueber dem Hellmet (siehe HellmetNameplate). Der eigene Hellmet bekommt
        // keinen.
        private void ApplyNameplate(HellmetState hellmet, string playerName) {
            if (!_nameplate) {
                return;
            }

            var localBaseId = MatchData.Instance.LocalBaseId;

            if (hellmet._baseId == localBaseId) {
                _nameplate.SetVisible(false);
                return;
            }

            _nameplate.SetVisible(true);
            _nameplate.SetPlayer(playerName, MatchData.Instance.IsAlly(hellmet._baseId, localBaseId));
            // Gives the nameplate the health as a 0..1 fraction of the maximum.
            _nameplate.SetHealth(hellmet._health / MaxHellmetHealth);
        }

        /// <summary>
        /// The vehicle jump runs first. A flash with non-zero intensity then returns early, so it
        /// hides the spawn pulse for that frame. When the flash reaches zero, the block is cleared,
        /// and the pulse can reapply in the same frame if protection is still on.
        /// </summary>
        private void Update() {
            if (_vehicleTransitionElapsed >= 0f) {
                UpdateVehicleTransition();
            }

            if (_flashTimer > 0f) {
                _flashTimer -= Time.deltaTime;
                // For example, flashDuration 0.15 with 0.05 s left gives intensity 0.33.
                float intensity = Mathf.Clamp01(_flashTimer / flashDuration);
                if (intensity > 0f) {
                    SetEmissionOverride(Color.white * intensity);
                    return;
                }

                ForEachRenderer(x => x.SetPropertyBlock(null));
            }

            if (_spawnProtected) {
                // 0.5 + 0.5·sin runs from 0 to 1, so the pulse swings between 0.15 and 0.45. At 12
                // radians per second, one cycle lasts about 0.52 s.
                var pulse = 0.15f + 0.3f * (0.5f + 0.5f * Mathf.Sin(Time.time * 12f));
                SetEmissionOverride(Color.white * pulse);
            }
        }

        /// <summary>
        /// Turning protection off clears the override at once only when no flash is running.
        /// Otherwise Update clears it when the flash ends.
        /// </summary>
        public void SetSpawnProtected(bool isProtected) {
            if (_spawnProtected == isProtected) {
                return;
            }

            _spawnProtected = isProtected;

            if (!isProtected && _flashTimer <= 0f) {
                ForEachRenderer(x => x.SetPropertyBlock(null));
            }
        }

        /// <summary>
        /// A white emission map is forced in so the colour lights the whole surface evenly,
        /// whatever emission map the material has.
        /// </summary>
        private void SetEmissionOverride(Color emission) {
            _flashPropertyBlock.SetColor(EmissionColorId, emission);
            _flashPropertyBlock.SetTexture(EmissionMapId, Texture2D.whiteTexture);
            ForEachRenderer(x => x.SetPropertyBlock(_flashPropertyBlock));
        }

        /// <summary>
        /// Only the body and legs toggle; the helmet and face stay visible while the hellmet sits
        /// in a vehicle.
        /// </summary>
        private void SetBodyVisible(bool visible) {
            if (bodyRenderer) {
                bodyRenderer.enabled = visible;
            }

            if (legsRenderer) {
                legsRenderer.enabled = visible;
            }
        }

        /// <summary>
        /// Snapshots everything the corpse needs (posed bones, palette, tint, mesh indices), once at
        /// the moment of death. Returns false when no corpse should be spawned: the controller has no
        /// corpse prefab, the object is inactive, the body is missing or hidden, or no body material
        /// is set.
        /// </summary>
        internal bool CaptureCorpse(HellmetCorpse.Snapshot snapshot) {
            if (!corpse || !gameObject.activeInHierarchy || !bodyRenderer || !bodyRenderer.enabled ||
                !_bodyMaterial) {
                return false;
            }

            // Die Leiche uebernimmt die Lage des sichtbaren Koerpers (visualObject), falls vorhanden.
            var source = visualObject ? visualObject.transform : transform;
            snapshot.Prefab = corpse;
            snapshot.Position = source.position;
            snapshot.Rotation = source.rotation;
            snapshot.Scale = source.lossyScale;
            // The palette is the base map of the current team material, so the corpse shows the
            // same team colours.
            snapshot.Palette = _bodyMaterial.HasProperty(BaseMapId)
                ? _bodyMaterial.GetTexture(BaseMapId)
                : null;
            snapshot.TeamColor = _teamColor;

            // The indices are fixed: 0 helmet, 1 face, 2 body, 3 legs.
            CaptureRenderer(snapshot, 0, helmetRenderer);
            CaptureRenderer(snapshot, 1, faceRenderer);
            CaptureRenderer(snapshot, 2, bodyRenderer);
            CaptureRenderer(snapshot, 3, legsRenderer);

            // Inverse-Bind-POSEN kommen vom Asset, die posierten Knochenrotationen von dieser Instanz.
            foreach (var bone in bodyRenderer.bones) {
                if (bone) {
                    snapshot.BoneNames.Add(bone.name);
                    snapshot.BoneRotations.Add(bone.localRotation);
                }
            }

            if (bodyRenderer.rootBone) {
                snapshot.HipsPosition = bodyRenderer.rootBone.localPosition;
            }

            return true;
        }

        /// <summary>
        /// A missing or disabled renderer is stored as a null mesh with 0 submeshes. For an outline
        /// copy with 4 submeshes and 2 occlusion materials, 2 is recorded.
        /// </summary>
        private void CaptureRenderer(
            HellmetCorpse.Snapshot snapshot,
            int index,
            SkinnedMeshRenderer meshRenderer
        ) {
            // Die Leiche zeichnet nur die Submeshes des Koerpers -- die angehaengten Umriss-Submeshes
            // zaehlen nicht mit.
            var mesh = meshRenderer && meshRenderer.enabled ? meshRenderer.sharedMesh : null;
            snapshot.Meshes[index] = mesh;
            snapshot.SubMeshes[index] = !mesh ? 0 :
                OutlineMeshCopies.Contains(mesh) ? mesh.subMeshCount - _occlusionInstances.Length
                : mesh.subMeshCount;
        }

        /// <summary>
        /// Visits the renderers in a fixed order (helmet, face, body, legs) and skips any that are
        /// unassigned.
        /// </summary>
        private void ForEachRenderer(Action<SkinnedMeshRenderer> action) {
            if (helmetRenderer) {
                action(helmetRenderer);
            }

            if (faceRenderer) {
                action(faceRenderer);
            }

            if (bodyRenderer) {
                action(bodyRenderer);
            }

            if (legsRenderer) {
                action(legsRenderer);
            }
        }

        // Ein leerer oder fehlender Skin-Name faellt auf den Hellmet-Standardskin zurueck.
        private static string SkinOrDefault(string skinId) =>
            string.IsNullOrWhiteSpace(skinId) ? DefaultSkin : skinId;

        public void ApplySkin(string helmet, string face, string body, string legs) {
            ApplySlot(helmetRenderer, helmet, LoadoutSlot.Helmet);
            ApplySlot(faceRenderer, face, LoadoutSlot.Face);
            ApplySlot(bodyRenderer, body, LoadoutSlot.Body);
            ApplySlot(legsRenderer, legs, LoadoutSlot.Legs);
        }

        /// <summary>
        /// For example, if a legs skin has no mesh, the default skin's legs are tried next. If that
        /// also fails, the renderer keeps its current mesh and materials.
        /// </summary>
        private void ApplySlot(SkinnedMeshRenderer meshRenderer, string skinId, LoadoutSlot slot) {
            if (!meshRenderer) {
                return;
            }

            // Unbekannten Skin auf den Defaultskin zurueckfallen lassen.
            var effectiveSkin = SkinOrDefault(skinId);

            var mesh = _skinProvider.GetMesh(effectiveSkin, slot);
            // The second lookup is skipped when the default was already requested.
            if (!mesh && effectiveSkin != DefaultSkin) {
                mesh = _skinProvider.GetMesh(DefaultSkin, slot);
            }

            if (!mesh) {
                return;
            }

            // The new mesh can have a different submesh count, so it is converted to its outline
            // copy and the material array is rebuilt to match.
            meshRenderer.sharedMesh = OutlineMesh(mesh);
            ApplyMaterials(meshRenderer);
        }

        /// <summary>
        /// Restarts the flash at full strength, reports combat intensity 1.5 at the visible body,
        /// and queues one splatter that uses this knockback.
        /// </summary>
        private void TriggerHitFlash(Vector3 knockback) {
            _flashTimer = flashDuration;
            // Kampfintensitaet am sichtbaren Koerper melden; der Blutspritzer folgt in LateUpdate.
            CombatIntensity.Add(visualObject ? visualObject.transform.position : transform.position, 1.5f);
            _hitSplatterPending = true;
            _hitKnockback = knockback;
        }

        // Trefferrichtung direkt vom Projektil: die Snapshot-Geschwindigkeit kommt oft erst beim zweiten,
        // manchmal erst beim dritten Schadensschub.
        public void RegisterHitDirection(Vector3 direction) {
            // The stored direction wins over knockback for HitDirectionWindow seconds after this
            // call.
            _hitDirection = direction;
            _hitDirectionTime = Time.time;
        }

        // In LateUpdate, damit der sichtbare Koerper schon an seiner aktuellen Position steht.
        private void LateUpdate() {
            if (!_hitSplatterPending) {
                return;
            }

            _hitSplatterPending = false;

            // A direction registered 0.1 s ago is used as is. Otherwise, a knockback of (3, 0, 0)
            // gives 9 > 0.25 and is used. A knockback of (0.4, 5, 0.2) gives 0.16 + 0.04 = 0.2, so
            // the splatter gets Vector3.zero. The vertical part is ignored in this test.
            var direction = Time.time - _hitDirectionTime <= HitDirectionWindow ? _hitDirection :
                _hitKnockback.x * _hitKnockback.x + _hitKnockback.z * _hitKnockback.z > HitDirectionWindow
                    ? _hitKnockback
                    : Vector3.zero;

            // Unlike TriggerHitFlash, this has no fallback to the root transform, so visualObject
            // must be assigned.
            var position = visualObject.transform.position;
            HitSplatterEffect.Spawn(hitSplatter, position, direction);

            if (_audioManager != null && splatSound) {
                // The sound plays 0.8 m above the visible body.
                _audioManager.PlaySFX(splatSound, position + Vector3.up * 0.8f);
            }
        }

        public void SetColor(Color color, Texture palette = null) {
            // The body material must be replaced before ApplyMaterials runs so the renderers pick
            // up the new tint. The colour is then stored for the corpse and particles and pushed
            // to the outline materials.
            _bodyMaterial = TeamMaterials.Get(hellmetMaterial, palette, color);
            ForEachRenderer(ApplyMaterials);
            _teamColor = color;
            ApplySilhouetteColor(color);
        }

        /// <summary>
        /// The tinter is only updated when the effect turns on, so it uses whatever team colour
        /// SetColor has stored by then.
        /// </summary>
        private void ApplySuperVisuals(bool isSuper) {
            superParticleEffect?.SetActive(isSuper);

            if (isSuper && superParticleColorTinter) {
                superParticleColorTinter.SetColor(_teamColor);
            }
        }

        /// <summary>
        /// boxRig is deliberately not touched here; SetState sets it separately.
        /// </summary>
        private void SetAllWeaponsFalse() {
            bazooka.SetActive(false);
            pistole.SetActive(false);
            granade.SetActive(false);
            mortar.SetActive(false);
            rifle.SetActive(false);
            shotgun.SetActive(false);
            bazookaRig.weight = 0;
            pistoleRig.weight = 0;
            rifleRig.weight = 0;
            shotgunRig.weight = 0;
        }

        /// <summary>
        /// Each case switches models only when its model is not already active in the hierarchy, so
        /// repeated states with the same weapon do no work.
        /// </summary>
        private void ShowWeapon(WeaponType type) {
            switch (type) {
                case WeaponType.None:
                    SetAllWeaponsFalse();
                    break;
                case WeaponType.GunShot:
                    if (!pistole.activeInHierarchy) {
                        SetAllWeaponsFalse();
                        pistole.SetActive(true);
                        pistoleRig.weight = 1;
                    }

                    break;
                case WeaponType.Rifle:
                    if (!rifle.activeInHierarchy) {
                        SetAllWeaponsFalse();
                        rifle.SetActive(true);
                        rifleRig.weight = 1;
                    }

                    break;
                case WeaponType.Bazooka:
                    if (!bazooka.activeInHierarchy) {
                        SetAllWeaponsFalse();
                        bazooka.SetActive(true);
                        bazookaRig.weight = 1;
                    }

                    break;
                case WeaponType.Mortar:
                    // Mortar and grenade have no rig, so every weapon rig stays at 0 after
                    // SetAllWeaponsFalse.
                    if (!mortar.activeInHierarchy) {
                        SetAllWeaponsFalse();
                        mortar.SetActive(true);
                    }
                    break;
                case WeaponType.Shotgun:
                    if (!shotgun.activeInHierarchy) {
                        SetAllWeaponsFalse();
                        shotgun.SetActive(true);
                        shotgunRig.weight = 1;
                    }

                    break;
                case WeaponType.Granade:
                    if (!granade.activeInHierarchy) {
                        SetAllWeaponsFalse();
                        granade.SetActive(true);
                    }

                    break;
                default:
                    // Kein Modell fuer diesen Waffentyp: die Haende bleiben leer statt der alten
                    // Waffe weiter anzuzeigen.
                    SetAllWeaponsFalse();
                    Debug.LogWarning(
                        $"[Hellmet] Kein Modell fuer {type} -- der Hellmet zeigt leere " +
                        "Haende. Modell im Prefab ergaenzen und in ShowWeapon eintragen."
                    );
                    break;
            }
        }

        /// <summary>
        /// Applies one simulation state, in order: copy AI fields, detect a weapon change, update
        /// super visuals, handle entering or leaving a vehicle, choose weapon or box, detect a
        /// health drop, then set smoothing and crush scale.
        /// </summary>
        public void SetState(HellmetState hellmet) {
            _baseStep = hellmet._hellmetAi._baseStep;
            _buildStep = hellmet._hellmetAi._buildStep;
            _boxInRangeId = hellmet._boxInRangeId;
            _look = hellmet._hellmetAi._look;
            _placementSpot = hellmet._hellmetAi._placementSpot;
            _targetNode = hellmet._hellmetAi._targetNode;
            _buildStepTimer = hellmet._hellmetAi._buildStepTimer;
            _combatTimer = hellmet._hellmetAi._combatTimer;
            _playerInAggroRange = hellmet._hellmetAi._playerInAggroRange;
            _combatState = hellmet._hellmetAi._combatState;

            // Any weapon change plays the sound, including a change to None.
            if (_activeWeapon != hellmet._weaponType) {
                _audioManager.PlaySFX(pickupGunSound, transform.position);
                _activeWeapon = hellmet._weaponType;
            }

            if (_isSuper != hellmet._isSuper) {
                _isSuper = hellmet._isSuper;
                ApplySuperVisuals(_isSuper);
            }

            // A vehicle id of 0 means the hellmet is on foot.
            if (hellmet._vehicleId == 0) {
                hellmetAnimator.SetVelocity(hellmet._linearVelocity.FromVec3());
                _pendingGroundPosition = hellmet._position.FromVec3();
                _pendingGroundYaw = hellmet._yaw * Mathf.Rad2Deg;

                // A parent means the hellmet was in a vehicle. The exit jump starts from the
                // current world pose, the transform is unparented, and the body shows again right
                // away.
                if (transform.parent) {
                    // Ausstieg: sichtbaren Sprung aus dem Panzer starten und den Koerper gleich einblenden.
                    BeginVehicleTransition(false, transform.position, transform.rotation);
                    transform.SetParent(null);
                    SetBodyVisible(true);
                }

                // The transform snaps to the ground pose only when no jump is running; otherwise
                // UpdateVehicleTransition carries it there.
                if (_vehicleTransitionElapsed < 0f) {
                    transform.position = _pendingGroundPosition;
                    transform.rotation = Quaternion.Euler(0f, _pendingGroundYaw, 0f);
                }
            } else if (!transform.parent && ObjectPool.Instance.VehiclePool.TryGetById(hellmet._vehicleId, out var vehicle) && vehicle) {
                var attachPoint = vehicle.VisualObject.HellmetAttachPoint.transform;
                // The start pose is captured before SetParent. SetParent keeps the world pose by
                // default, so the jump starts where the body visibly stands.
                BeginVehicleTransition(true, transform.position, transform.rotation);
                // Local-Reset passiert in UpdateVehicleTransition am Ende des Sprungs, nicht sofort
                transform.SetParent(attachPoint);
                hellmetAnimator.StopAnimation();
                // The corresponding SetBodyVisible(false) happens when the jump has actually
                // completed (end of UpdateVehicleTransition), not instantly here.
            }

            // Carrying a box overrides weapons; inside a vehicle, no weapon and no box pose are
            // shown.
            if (hellmet._carryingBoxId != 0) {
                SetAllWeaponsFalse();
                boxRig.weight = 1f;
            } else {
                if (hellmet._vehicleId == 0) {
                    ShowWeapon(hellmet._weaponType);
                    boxRig.weight = 0f;
                } else {
                    SetAllWeaponsFalse();
                    boxRig.weight = 0f;
                }
            }

            if (hellmet._weaponType == WeaponType.None) {
                SetAllWeaponsFalse();
            }

            BoxInRangeId = hellmet._boxInRangeId;
            Ammo = hellmet._ammo;

            // Schadensschub erkennen: Lebenspunkte fallen gegenueber dem letzten State -- das loest den
            // Hit-Flash aus. Heilungen/Schaden bei Anfangswert -1 (allererster State) zaehlen nicht.
            if (_previousHealth >= 0 && hellmet._health < _previousHealth) {
                // For example, health falling from 100 to 85 triggers a flash, while a heal from
                // 85 to 100 does not.
                TriggerHitFlash(hellmet._externalVelocity.FromVec3());
            }

            _previousHealth = hellmet._health;
            Health = hellmet._health;

            // Lebensbalken im Namensschild nachfuehren.
            if (_nameplate) {
                _nameplate.SetHealth(hellmet._health / MaxHellmetHealth);
            }

            // Smoothing comes back only on foot and after the exit jump has ended, so the smoother
            // does not fight the jump arc.
            if (!visualObject.IsSmoothingPosition && hellmet._vehicleId == 0 && _vehicleTransitionElapsed < 0f) {
                visualObject.SetSmoothPosition(true);
            }

            if (visualObject.IsSmoothingPosition && hellmet._vehicleId != 0) {
                visualObject.SetSmoothPosition(false);
            }

            // Zerquetscht (Panzer): plattgedrueckt darstellen
            visualObject.transform.localScale =
                hellmet._isCrushed
                    ? new Vector3(1.35f, 0.30f, 1.35f)
                    : Vector3.one;
        }

        /// <summary>
        /// Setting elapsed to 0 starts the jump that Update drives. Calling this during a jump
        /// restarts it from the given pose.
        /// </summary>
        private void BeginVehicleTransition(bool isEntering, Vector3 startPosition, Quaternion startRotation) {
            _vehicleTransitionIsEntering = isEntering;
            _vehicleTransitionStartPosition = startPosition;
            _vehicleTransitionStartRotation = startRotation;
            _vehicleTransitionElapsed = 0f;
        }

        private void UpdateVehicleTransition() {
            float duration = Mathf.Max(vehicleTransitionDuration, 0.0001f);
            _vehicleTransitionElapsed += Time.deltaTime;

            float normalizedTime = Mathf.Clamp01(_vehicleTransitionElapsed / duration);
            
            Vector3 targetPosition;
            Quaternion targetRotation;

            if (_vehicleTransitionIsEntering) {
                // If the parent has gone while entering, the jump is aborted and the transform
                // stays where it is.
                if (!transform.parent) {
                    _vehicleTransitionElapsed = -1f;
                    return;
                }
                // The target is read each frame from the attach point, so the jump follows a
                // moving vehicle.
                targetPosition = transform.parent.position;
                targetRotation = transform.parent.rotation;
            } else {
                targetPosition = _pendingGroundPosition;
                targetRotation = Quaternion.Euler(0f, _pendingGroundYaw, 0f);
            }

            // Weicher (smoothstep) Bogen
            float easedTime = normalizedTime * normalizedTime * (3f - 2f * normalizedTime);
            Vector3 transitionPosition = Vector3.Lerp(_vehicleTransitionStartPosition, targetPosition, easedTime);
            transitionPosition += Vector3.up * (vehicleTransitionArcHeight * 4f * normalizedTime * (1f - normalizedTime));

            transform.position = transitionPosition;
            transform.rotation = Quaternion.Slerp(_vehicleTransitionStartRotation, targetRotation, easedTime);
            
            // The final step runs only on the frame where normalized time reaches 1.
            if (normalizedTime < 1f) {
                return;
            }

            _vehicleTransitionElapsed = -1f;
            if (_vehicleTransitionIsEntering) {
                // The zero local pose snaps the body exactly onto the attach point.
                transform.localPosition = Vector3.zero;
                transform.localRotation = Quaternion.identity;
                // Only hide the body after the jump has finished, otherwise the model pops away
                // while it is still visibly jumping.
                SetBodyVisible(false);
            } else {
                // The exit ends on the latest ground pose from SetState, which may have moved
                // during the jump.
                transform.position = _pendingGroundPosition;
                transform.rotation = Quaternion.Euler(0f, _pendingGroundYaw, 0f);
            }
        }

        /// <summary>
        /// Plays the melee swing sound at the root position and starts the melee animation.
        /// </summary>
        public void DoMeleeHit() {
            _audioManager.PlaySFX(meleeSounds, transform.position);
            hellmetAnimator.DoMeleeHit();
        }
    }
}
