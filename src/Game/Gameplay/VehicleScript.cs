/*
 * Renders one pooled vehicle from simulation snapshots. SetState positions and turns the hull,
 * passes turret angle, throttle and steering to the TankScript, flashes all renderers when health
 * drops, and drives the fire and hull-shake effects from health. In Awake every mesh renderer gets
 * per-vehicle copies of the occlusion outline materials appended. Their stencil bit follows the
 * driver's hellmet, so driver and vehicle share one outline, or falls back to a fixed bit when no
 * driver is found. Reset returns the object to the pool deactivated.
 */
using System;
using System.Linq;
using Elbevo.Core.ECS.Entities;
using Elbevo.Game.Gameplay.Hellmet;
using Elbevo.Game.Utils;
using UnityEngine;

namespace Elbevo.Game.Gameplay
{
    public class VehicleScript : MonoBehaviour, IPoolObject<VehicleState>
    {
        public TankScript VisualObject => visualObject;

        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly Color FlashColor = new Color(4f, 4f, 4f, 1f);
        private static readonly int SilhouetteColorId = Shader.PropertyToID("_SilhouetteColor");

        [SerializeField] private TankScript visualObject;
        [SerializeField] private PositionSmoother visualSmoother;
        [SerializeField] private float flashDuration = 0.15f;
        [SerializeField] DamageFireEffects fireEffects;

        [Header("Umriss hinter Waenden")]
        [Tooltip("Dieselben Materialien wie beim Hellmet: Elbevo/OccludedOutlineMask und "
            + "Elbevo/OccludedOutlineRing. Ohne sie sah man hinter einer Klippe nur den Kopf des "
            + "Fahrers als Umriss, scheinbar ohne Panzer darunter. Leer laesst den Umriss weg.")]
        [SerializeField] private Material[] occlusionMaterials;

        [Tooltip("Leichtes Zittern des Rumpfes (tt_00_low) unterhalb von hullShakeThreshold.")]
        [SerializeField] LightShake hullShake;
        [SerializeField] float hullShakeThreshold = 0.45f;
        [Tooltip("Farbe des Rings. Nur der Farbton zaehlt, die Deckkraft kommt aus dem Ring-Material.")]
        [SerializeField] Color occlusionColor = new Color(0.3f, 1f, 0.35f, 1f);

        Renderer[] _renderers;
        /// <summary>
        /// Starts empty rather than null, so the length checks work when no outline materials are
        /// assigned.
        /// </summary>
        Material[] _occlusionInstances = Array.Empty<Material>();

        // Stencil-Bit fuer ein Fahrzeug ohne (gefundenen) Fahrer.
        const int EmptyOcclusionStencilBit = 16;
        static readonly int StencilBitId = Shader.PropertyToID("_StencilBit");
        // Welches Bit die Instanzen gerade tragen; -1 = noch keines gesetzt.
        int _occlusionStencilBit = -1;

        MaterialPropertyBlock _flashPropertyBlock;
        float _flashTimer;

        int _previousHealth = -1;

        void Awake()
        {
            // Collected once, including inactive children; both the outline setup and the hit
            // flash use this list.
            _renderers = GetComponentsInChildren<Renderer>(true);
            _flashPropertyBlock = new MaterialPropertyBlock();
            CreateOcclusionOutline();
        }

        void CreateOcclusionOutline()
        {
            // Je eine eigene Materialinstanz pro Fahrzeug, damit jedes Fahrzeug sein eigenes
            // Stencil-Bit tragen kann.
            if (occlusionMaterials == null)
                return;
            // Null entries are skipped, and each material is copied, so changing the stencil bit
            // on one vehicle leaves the others unchanged.
            _occlusionInstances = occlusionMaterials
                .Where(n => n)
                .Select(n => new Material(n))
                .ToArray();
            if (_occlusionInstances.Length == 0)
                return;

            // Farbton aus occlusionColor, die Deckkraft bleibt die des Materials.
            foreach (var silhouette in _occlusionInstances)
            {
                // Materials without the colour property keep their colour.
                if (!silhouette.HasProperty(SilhouetteColorId))
                    continue;
                var color = silhouette.GetColor(SilhouetteColorId);
                silhouette.SetColor(SilhouetteColorId, new Color(occlusionColor.r, occlusionColor.g, occlusionColor.b, color.a));
            }

            // Die Umriss-Materialien werden hinter die vorhandenen Materialien jedes Mesh-Renderers gehaengt.
            foreach (var r in _renderers)
            {
                // Only mesh and skinned mesh renderers get the outline. Going through
                // sharedMaterials avoids Unity creating its own per-renderer material copies.
                if (r is MeshRenderer or SkinnedMeshRenderer)
                    r.sharedMaterials = r.sharedMaterials.Concat(_occlusionInstances).ToArray();
            }

            // The outline starts on the empty-vehicle bit until a state names a driver.
            ApplyOcclusionStencilBit(0);
        }

        void ApplyOcclusionStencilBit(byte hellmetId)
        {
            if (_occlusionInstances.Length == 0)
                return;

            // Dasselbe Bit wie der Fahrer (siehe HellmetController.OcclusionStencilBit).
            int bit;
            // A driver id whose hellmet is not in the pool, or has been destroyed, also falls back
            // to the empty bit.
            if (hellmetId != 0 && ObjectPool.Instance.HellmetPool.TryGetById(hellmetId, out var hellmet) && hellmet)
                bit = hellmet.OcclusionStencilBit;
            else
                bit = EmptyOcclusionStencilBit;
            // Skipping an unchanged bit avoids writing to every material on each state update.
            if (bit == _occlusionStencilBit)
                return;

            _occlusionStencilBit = bit;
            foreach (var material in _occlusionInstances)
                material.SetFloat(StencilBitId, bit);
        }

        void Update()
        {
            if (_flashTimer <= 0)
                return;

            _flashTimer -= Time.deltaTime;
            float t = Mathf.Clamp01(_flashTimer / flashDuration);

            // Am Ende des Blitzes die PropertyBlocks wieder entfernen.
            if (t <= 0)
            {
                ForEachRenderer(x => x.SetPropertyBlock(null));
                return;
            }

            // t runs from 1 to 0, so 0.075 s into a 0.15 s flash the base colour is (2.5, 2.5,
            // 2.5).
            _flashPropertyBlock.SetColor(BaseColorId, Color.Lerp(Color.white, FlashColor, t));
            ForEachRenderer(x => x.SetPropertyBlock(_flashPropertyBlock));
        }

        void ForEachRenderer(Action<Renderer> action)
        {
            foreach (var r in _renderers)
            {
                if (r)
                    action(r);
            }
        }

        void TriggerHitFlash() => _flashTimer = flashDuration;

        public void Reset()
        {
            transform.position = Vector3.zero;
            transform.rotation = Quaternion.identity;
            transform.localScale = Vector3.one;
            // Smoothing stays off until the next SetState, so a reused vehicle does not glide over
            // from its old position.
            visualSmoother.SetSmoothPosition(false);
            _flashTimer = 0f;
            ForEachRenderer(x => x.SetPropertyBlock(null));
            _previousHealth = -1;
            if (fireEffects)
                fireEffects.ResetFire();
            if (hullShake)
                hullShake.SetActive(false);
            gameObject.SetActive(false);
        }

        public void Init(VehicleState vehicleState, World world)
        {
            // Init only sets the position; orientation, outline and smoothing wait for the first
            // SetState.
            transform.position = vehicleState._position.FromVec3();
        }

        public void SetState(VehicleState vehicleState)
        {
            transform.position = vehicleState._position.FromVec3();

            // Blickrichtung des Rumpfes aus dem Simulationswinkel.
            var rad = vehicleState._rotationBottom * Mathf.Deg2Rad;
            // An angle of 0 points along +Z and 90 along +X, so _rotationBottom 90 gives (1, 0,
            // 0).
            var bodyDirection = new Vector3(MathF.Sin(rad), 0f, MathF.Cos(rad));
            transform.forward = bodyDirection;
            // Smoothing is switched on only after a position has been applied, so the first state
            // snaps into place.
            if (!visualSmoother.IsSmoothingPosition)
                visualSmoother.SetSmoothPosition(true);

            ApplyOcclusionStencilBit(vehicleState._hellmetId);

            visualObject.SetTopRotation(vehicleState._rotationTop.X);
            visualObject.SetMoveSpeed(vehicleState._throttle, vehicleState._steering);

            // Treffer-Blitz nur, wenn die Lebenspunkte sinken; der Startwert -1 nach Reset()
            // verhindert ihn beim ersten Zustand.
            if (_previousHealth >= 0 && vehicleState._health < _previousHealth)
                TriggerHitFlash();
            _previousHealth = vehicleState._health;

            // Fire effects scale against World.VehicleHealth as full health.
            if (fireEffects)
                fireEffects.UpdateHealth(vehicleState._health, World.VehicleHealth);
            // With the default threshold of 0.45, the hull shakes while health is below 45 % of
            // World.VehicleHealth.
            if (hullShake)
                hullShake.SetActive(vehicleState._health < World.VehicleHealth * hullShakeThreshold);
        }
    }
}
