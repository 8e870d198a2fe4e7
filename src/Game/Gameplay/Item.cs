/*
 * Shows a pooled pickup item from ItemState data. Init places the item, turns on the one mesh that
 * matches its type and starts its glow. SetState only refreshes the position and spawn tick. Every
 * frame the item spins, bobs its visual object and, near the end of its lifetime, blinks by
 * toggling its renderers. The blink uses a world tick and a lifetime shared by all items through
 * SetWorldClock. Reset switches every mesh off and hides the item for reuse.
 */
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Types;
using Elbevo.Game.Utils;
using UnityEngine;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

namespace Elbevo.Game.Gameplay
{
    public class Item : MonoBehaviour, IPoolObject<ItemState>
    {
        [SerializeField] private PositionSmoother visualObject;
        [SerializeField] private float rotationSpeed;
        public PositionSmoother VisualObject => visualObject;

        [Header("Schwebe-Animation (rein visuell)")] [SerializeField]
        private float bobAmplitude = 0.15f;

        [SerializeField] private float bobFrequency = 2.5f;
        private float _bobPhase;

        [Header("Flackern vor dem Verschwinden")]
        [Tooltip("So viele Sekunden vor dem Verschwinden (CommonConstants.ItemLifetimeTicks) faengt das Item an zu flackern.")] [SerializeField]
        private float blinkSeconds = 5f;

        [Tooltip("Blinken je Sekunde zu Beginn und ganz am Ende -- es wird schneller, je naeher das Verschwinden rueckt.")] [SerializeField]
        private Vector2 blinkFrequency = new Vector2(3f, 12f);

        /// <summary>
        /// These are static, so one SetWorldClock call drives the blink timing of every Item. They
        /// have to be updated as the world tick advances.
        /// </summary>
        private static int s_worldTick;
        private static int s_lifetimeTicks;

        /// <summary>
        /// Tick differences are divided by this to get seconds, so 320 ticks are 5 s.
        /// </summary>
        private const float TicksPerSecond = 64f;
        private int _spawnTick;
        private float _blinkPhase;
        private bool _blinkHidden;
        private Renderer[] _meshRenderers;
        private bool[] _meshRenderersEnabled;

        public static void SetWorldClock(int tick, int lifetimeTicks)
        {
            s_worldTick = tick;
            s_lifetimeTicks = lifetimeTicks;
        }

        private void Awake()
        {
            // Renderers are collected once, including inactive children, together with their
            // initial enabled state. Unhiding then restores only the renderers that were enabled
            // to begin with.
            _meshRenderers = visualObject.GetComponentsInChildren<Renderer>(true);
            _meshRenderersEnabled = new bool[_meshRenderers.Length];
            for (var i = 0; i < _meshRenderers.Length; i++)
                _meshRenderersEnabled[i] = _meshRenderers[i].enabled;
        }

        public void SetState(ItemState state)
        {
            transform.position = state._position.FromVec3();
            _spawnTick = state._spawnTick;
            if (!visualObject.IsSmoothingPosition)
                visualObject.SetSmoothPosition(true);
        }

        public void Update()
        {
            // rotationSpeed is in degrees per second about the item's local up axis.
            transform.Rotate(Vector3.up, rotationSpeed * Time.deltaTime);

            UpdateBlink();
        }

        private void UpdateBlink()
        {
            // Example: spawn tick 1000, lifetime 1920 and world tick 2600 give 320 ticks, which is
            // 5 s left. After expiry the value becomes negative.
            var secondsLeft = (_spawnTick + s_lifetimeTicks - s_worldTick) / TicksPerSecond;

            // A lifetime of 0 or less, as before SetWorldClock has run, turns blinking off.
            // Outside the window the phase is reset so that the next window starts visible.
            if (s_lifetimeTicks <= 0 || secondsLeft > blinkSeconds)
            {
                _blinkPhase = 0f;
                SetBlinkHidden(false);
                return;
            }

            // Urgency rises from 0 at blinkSeconds left to 1 at expiry and stays at 1 afterwards.
            // With the defaults, 1 s left gives urgency 0.8, which is 10.2 blinks per second.
            var urgency = 1f - Mathf.Clamp01(secondsLeft / blinkSeconds);
            _blinkPhase += Time.deltaTime * Mathf.Lerp(blinkFrequency.x, blinkFrequency.y, urgency);
            // Each cycle shows the item for 60 percent of the time and hides it for 40 percent.
            SetBlinkHidden(_blinkPhase % 1f >= 0.6f);
        }

        private void SetBlinkHidden(bool hidden)
        {
            // Renderers and the glow are only touched when the hidden state changes, not every
            // frame.
            if (_blinkHidden == hidden)
                return;
            _blinkHidden = hidden;

            for (var i = 0; i < _meshRenderers.Length; i++)
            {
                if (_meshRenderers[i])
                    _meshRenderers[i].enabled = !hidden && _meshRenderersEnabled[i];
            }

            // The glow quads are separate renderers, so they are hidden along with the meshes.
            if (glow)
                glow.SetBlinkHidden(hidden);
        }

        private void LateUpdate()
        {
            // _bobPhase comes from the item id, so items with different ids bob out of step. Only
            // the visual object is offset; the root keeps the position from the state.
            var bob = Mathf.Sin(Time.time * bobFrequency + _bobPhase) * bobAmplitude;
            visualObject.transform.localPosition += Vector3.up * bob;
        }

        public void Reset()
        {
            transform.position = Vector3.zero;
            transform.rotation = Quaternion.identity;
            transform.localScale = Vector3.one;
            visualObject.transform.localScale = Vector3.one;
            transform.SetParent(null);
            gameObject.SetActive(false);
            VisualObject.SetSmoothPosition(false);
            // This also re-enables the glow through SetBlinkHidden, so glow.Hide must come after
            // it to leave the glow off.
            SetBlinkHidden(false);
            _blinkPhase = 0f;
            if (glow)
                glow.Hide();
            // Every mesh is switched off here because Init only switches one on.
            ammo.SetActive(false);
            medKit.SetActive(false);
            pistole.SetActive(false);
            bazooka.SetActive(false);
            granade.SetActive(false);
            shotgun.SetActive(false);
            rifle.SetActive(false);
            mortar.SetActive(false);
            heart.SetActive(false);
            grayBox.SetActive(false);
        }

        public void Init(ItemState state, World world)
        {
            transform.position = state._position.FromVec3();
            if (!visualObject.IsSmoothingPosition)
                visualObject.SetSmoothPosition(true);

            // For example, item id 3 gives a phase of 2.7 radians.
            _bobPhase = state._id * 0.9f;
            _spawnTick = state._spawnTick;
            _blinkPhase = 0f;

            switch (state._itemType)
            {
                case ItemType.Ammo:
                    ammo.SetActive(true);
                    break;
                case ItemType.HealthKit:
                    medKit.SetActive(true);
                    break;
                case ItemType.Pistole:
                    pistole.SetActive(true);
                    break;
                case ItemType.Bazooka:
                    bazooka.SetActive(true);
                    break;
                case ItemType.Granade:
                    granade.SetActive(true);
                    break;
                // Minigun items use the rifle mesh.
                case ItemType.Minigun:
                    rifle.SetActive(true);
                    break;
                case ItemType.Mortar:
                    mortar.SetActive(true);
                    break;
                case ItemType.Shotgun:
                    shotgun.SetActive(true);
                    break;
                case ItemType.BigHeart:
                    heart.SetActive(true);
                    break;
                // Any type without its own case shows the grey box and logs a warning.
                default:
                    grayBox.SetActive(true);
                    Debug.LogWarning($"[Item] Keine Darstellung fuer {state._itemType} -- " +
                                     "ersatzweise die graue Kiste. Modell im Item-Prefab ergaenzen und in Item.Init eintragen.");
                    break;
            }

            if (glow)
                glow.Apply(state._itemType, state._id);
        }

        [Header("ItemMeshes")]
        [SerializeField] private GameObject grayBox;
        [SerializeField] private GameObject medKit;
        [SerializeField] private GameObject pistole;
        [SerializeField] private GameObject bazooka;
        [SerializeField] private GameObject ammo;
        [SerializeField] private GameObject granade;
        [SerializeField] private GameObject mortar;
        [SerializeField] private GameObject rifle;
        [SerializeField] private GameObject shotgun;
        [SerializeField] private GameObject heart;
        [Tooltip("Optional. Laesst das Item leuchten, damit es auf Distanz auffaellt.")] [SerializeField]
        private ItemGlow glow;
    }
}
