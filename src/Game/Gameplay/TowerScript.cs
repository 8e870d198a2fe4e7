/*
 * Renders one pooled tower or field marker from simulation snapshots. Init places it and picks its
 * scale, team colour and animation phase. SetState compares each new TowerState with the previous
 * one to detect a health loss, an owner change or a newer fire tick, and each of these starts a
 * short effect by setting a timer or a fire timestamp. Update then derives all visuals from time:
 * the stone renderers get a hit flash through a property block, while the crystal, orbit ring,
 * glow renderers and ground ring are animated from the time since the last shot. Reset restores
 * the instance and deactivates it.
 */
using Elbevo.Core.ECS.Entities;
using Elbevo.Game.Utils;
using UnityEngine;

namespace Elbevo.Game.Gameplay
{
    public class TowerScript : MonoBehaviour, IPoolObject<TowerState>
    {
        [SerializeField] float flashDuration = 0.15f;
        [SerializeField] GameObject destroyEffectPrefab;
        [SerializeField] DamageFireEffects fireEffects;

        [Header("Leuchtteile (Teamfarbe)")]
        [Tooltip("Der schwebende Kristall: dreht sich, schwebt und schlaegt beim Schuss nach unten zurueck.")]
        [SerializeField] Transform crystal;
        [Tooltip("Ring um den Kristall. Steht schraeg und kreist um die Hochachse. Seine Ausgangsneigung ist die im Prefab eingestellte.")]
        [SerializeField] Transform orbitRing;
        [Tooltip("Alle Renderer mit Elbevo/TowerGlow (Kristall, Ring). Bekommen Teamfarbe, Ladung, Blitz und Schaden ueber einen PropertyBlock -- das Material selbst bleibt geteilt.")]
        [SerializeField] Renderer[] glowRenderers;
        [Tooltip("Renderer mit Elbevo/TowerGroundRing.")]
        [SerializeField] Renderer groundRing;
        [Header("Bewegung")]
        [SerializeField] float bobHeight = 0.09f;
        [SerializeField] float bobSpeed = 1.7f;
        [Tooltip("Drehung des Kristalls im Leerlauf, Grad pro Sekunde.")]
        [SerializeField] float crystalSpin = 38f;
        [Tooltip("Wie weit der Kristall beim Schuss nach unten schlaegt (Welteinheiten).")]
        [SerializeField] float recoilDistance = 0.32f;
        [Tooltip("Drehung des Rings im Leerlauf, Grad pro Sekunde.")]
        [SerializeField] float ringSpin = 55f;
        [Tooltip("Zusaetzliche Drehung des Rings direkt nach dem Schuss; klingt mit dem Blitz ab.")]
        [SerializeField] float ringFireSpin = 420f;
        [Tooltip("Optional. Funkenstoss am Kristall beim Schuss; wird in der Teamfarbe eingefaerbt.")]
        [SerializeField] ParticleSystem fireBurst;
        [Header("Zeit")]
        [Tooltip("Tickrate der Simulation (siehe GameSessionController). Damit wird die Abklingzeit in Ticks in Sekunden umgerechnet, ueber die sich der Kristall wieder auffuellt.")]
        [SerializeField] float tickRate = 64f;
        [Tooltip("Helligkeit des Bodenrings, als Faktor auf die Teamfarbe. Er ist additiv und liegt auf hellem Boden -- ohne Verstaerkung ginge er dort unter.")]
        [SerializeField] float groundRingBrightness = 1.7f;

        [Header("Feldmarker (Kistenfeld)")]
        [Tooltip("Groesse eines Feldmarkers relativ zum Verteidigungsturm. Nicht viel kleiner: der Kollisionsradius in der Simulation ist derselbe wie beim Turm.")]
        [SerializeField] float beaconScale = 0.8f;
        [Tooltip("Farbe eines Feldmarkers, der noch niemandem gehoert.")]
        [SerializeField] Color neutralColor = new Color(0.55f, 0.55f, 0.6f, 1f);

        /// <summary>
        /// The recharge time after a shot is 128 divided by the tick rate, which gives 2 s at the
        /// default 64. The Max keeps a zero or negative tick rate from dividing by zero.
        /// </summary>
        float ChargeDuration => 128f / Mathf.Max(tickRate, 1f);

        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        /// <summary>
        /// Channel values above 1 make the stones overbright at the start of a flash.
        /// </summary>
        static readonly Color FlashColor = new Color(4f, 4f, 4f, 1f);
        static readonly int TeamColorId = Shader.PropertyToID("_TeamColor");
        static readonly int ChargeId = Shader.PropertyToID("_Charge");
        static readonly int FlashId = Shader.PropertyToID("_Flash");
        static readonly int DamageId = Shader.PropertyToID("_Damage");

        /// <summary>
        /// Holds every child renderer except particle renderers, the ground ring and the glow
        /// renderers; only these get the hit flash.
        /// </summary>
        Renderer[] _stoneRenderers;
        MaterialPropertyBlock _flashPropertyBlock;
        MaterialPropertyBlock _glowBlock;
        float _flashTimer;
        float _phase;

        /// <summary>
        /// -1 means no state has been seen yet, so the first SetState cannot trigger a hit flash.
        /// </summary>
        int _previousHealth = -1;
        /// <summary>
        /// Stays at int.MaxValue until Init copies the current fire tick, so no state can count as
        /// a new shot before Init.
        /// </summary>
        int _maxFireTickSeen = int.MaxValue;
        /// <summary>
        /// Set far in the past so that fire, recoil and the scale pulse are effectively zero and
        /// the charge is full until the first shot.
        /// </summary>
        float _lastFireTime = -1000f;
        float _damage;
        float _ringAngle;
        Color _teamColor = Color.white;
        bool _isBeacon;
        byte _ownerId;
        Vector3 _crystalRest;
        Vector3 _crystalScale = Vector3.one;
        Quaternion _ringTilt = Quaternion.identity;

        void Awake()
        {
            // The search includes inactive children, so renderers that are switched on later also
            // flash.
            var all = GetComponentsInChildren<Renderer>(true);
            var stones = new System.Collections.Generic.List<Renderer>(all.Length);
            foreach (var r in all)
            {
                if (r is ParticleSystemRenderer)
                    continue;
                if (r == groundRing)
                    continue;
                // The null check is needed because Array.IndexOf throws on a null array.
                if (glowRenderers != null && System.Array.IndexOf(glowRenderers, r) >= 0)
                    continue;
                stones.Add(r);
            }

            _stoneRenderers = stones.ToArray();
            _flashPropertyBlock = new MaterialPropertyBlock();
            _glowBlock = new MaterialPropertyBlock();
            if (crystal)
            {
                // The rest pose is captured once; AnimateGlow offsets from it and Reset restores
                // it, so the crystal's prefab pose is kept.
                _crystalRest = crystal.localPosition;
                _crystalScale = crystal.localScale;
            }
            if (orbitRing)
                _ringTilt = orbitRing.localRotation;
        }

        void Update()
        {
            UpdateStoneFlash();
            AnimateGlow();
        }

        /// <summary>
        /// Counts the hit flash down, with t running from 1 to 0 and the base colour lerping from
        /// FlashColor back to white. Halfway through a 0.15 s flash, for example, the colour is
        /// (2.5, 2.5, 2.5).
        /// </summary>
        void UpdateStoneFlash()
        {
            if (_flashTimer <= 0f)
                return;
            _flashTimer -= Time.deltaTime;
            float t = Mathf.Clamp01(_flashTimer / flashDuration);
            if (t <= 0f)
            {
                // Clearing the block, rather than setting white, lets the stones fall back to
                // their own material colours.
                ForEachStone(x => x.SetPropertyBlock(null));
                return;
            }

            _flashPropertyBlock.SetColor(BaseColorId, Color.Lerp(Color.white, FlashColor, t));
            ForEachStone(x => x.SetPropertyBlock(_flashPropertyBlock));
        }

        void AnimateGlow()
        {
            float time = Time.time;
            // Before the first shot this is about 1000 s, so fire and recoil are about 0 and
            // charge is 1.
            float timeSinceFire = time - _lastFireTime;

            // 1 beim Schuss, klingt ueber ~170 ms ab (exp(-0.17 * 6) = 0,36).
            float fire = Mathf.Exp(-timeSinceFire * 6f);
            // With ChargeDuration at 2 s, chargeRise is 0.25 half a second after a shot and the
            // smoothstep turns that into a charge of 0.15625; at 1 s both are 0.5.
            float chargeRise = Mathf.Clamp01(timeSinceFire / ChargeDuration);
            // Smoothstep, damit sich die Ladung nicht linear anfuehlt.
            float charge = chargeRise * chargeRise * (3f - 2f * chargeRise);
            // The guard keeps a zero flashDuration from causing a division by zero.
            float flash = flashDuration > 0f ? Mathf.Clamp01(_flashTimer / flashDuration) : 0f;

            if (crystal)
            {
                // _phase shifts bob and spin per tower id, so neighbouring towers do not move in
                // step.
                float bob = Mathf.Sin(time * bobSpeed + _phase) * bobHeight;
                // Schlaegt beim Schuss kurz nach unten zurueck und kehrt danach weich in die
                // normale Schwebebewegung zurueck.
                float recoil = Mathf.Exp(-timeSinceFire * 7f) * recoilDistance;
                crystal.localPosition = _crystalRest + Vector3.up * (bob - recoil);
                crystal.localRotation = Quaternion.Euler(0f, time * crystalSpin + _phase * Mathf.Rad2Deg, 0f);
                // At the moment of firing the crystal is up to 22 % larger, and this shrinks as
                // fire decays.
                crystal.localScale = _crystalScale * (1f + 0.22f * fire);
            }

            if (orbitRing)
            {
                // The angle is accumulated rather than computed from time, so the extra spin after
                // a shot (55 + 420 = 475 degrees per second right after firing) slows down without
                // a jump in angle.
                _ringAngle += (ringSpin + ringFireSpin * fire) * Time.deltaTime;
                // The yaw is multiplied in front of the prefab tilt, so the tilted ring spins
                // about the parent's vertical axis.
                orbitRing.localRotation = Quaternion.Euler(0f, _ringAngle, 0f) * _ringTilt;
            }

            // Blitz der Leuchtteile: Aufleuchten beim Schuss oder Treffer-Blitz, je nachdem
            // was staerker ist.
            float ringFlash = Mathf.Max(fire * 0.7f, flash);

            if (glowRenderers != null)
            {
                // One block serves all glow renderers and then the ground ring, and it keeps
                // earlier values, so each field is set again every frame.
                _glowBlock.SetColor(TeamColorId, _teamColor);
                _glowBlock.SetFloat(ChargeId, charge);
                _glowBlock.SetFloat(FlashId, ringFlash);
                _glowBlock.SetFloat(DamageId, _damage);
                foreach (var r in glowRenderers)
                {
                    if (r)
                        r.SetPropertyBlock(_glowBlock);
                }
            }

            if (groundRing)
            {
                // The ground ring overwrites only team colour and flash in the shared block and
                // keeps whatever charge and damage values it already holds.
                _glowBlock.SetColor(TeamColorId, _teamColor * groundRingBrightness);
                _glowBlock.SetFloat(FlashId, fire);
                groundRing.SetPropertyBlock(_glowBlock);
            }
        }

        /// <summary>
        /// Destroyed renderers are skipped.
        /// </summary>
        void ForEachStone(System.Action<Renderer> action)
        {
            foreach (var r in _stoneRenderers)
            {
                if (r)
                    action(r);
            }
        }

        void TriggerHitFlash() => _flashTimer = flashDuration;

        void OnFired()
        {
            // Only the timestamp is recorded here; AnimateGlow derives recoil, the scale pulse,
            // ring spin and recharge from it.
            _lastFireTime = Time.time;
            if (!fireBurst)
                return;
            var main = fireBurst.main;
            // The main module is a handle, so setting startColor on this local copy changes the
            // particle system itself.
            main.startColor = _teamColor;
            fireBurst.Play(true);
        }

        public void Reset()
        {
            // The destroy effect spawns at the tower's current position, so it has to happen
            // before the transform is reset.
            if (destroyEffectPrefab)
                Instantiate(destroyEffectPrefab, transform.position, Quaternion.identity);

            transform.position = Vector3.zero;
            transform.rotation = Quaternion.identity;
            transform.localScale = Vector3.one;
            _flashTimer = 0f;
            ForEachStone(x => x.SetPropertyBlock(null));
            _previousHealth = -1;
            _maxFireTickSeen = int.MaxValue;
            _lastFireTime = -1000f;
            _damage = 0f;
            _ringAngle = 0f;
            _teamColor = Color.white;
            _isBeacon = false;
            _ownerId = 0;
            if (crystal)
            {
                crystal.localPosition = _crystalRest;
                crystal.localScale = _crystalScale;
            }

            if (orbitRing)
                orbitRing.localRotation = _ringTilt;
            if (fireBurst)
                fireBurst.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            if (fireEffects)
                fireEffects.ResetFire();

            gameObject.SetActive(false);
        }

        /// <summary>
        /// _previousHealth stays at the -1 set by Reset, so the first SetState after Init only
        /// records health.
        /// </summary>
        public void Init(TowerState state, World world)
        {
            transform.position = state._position.FromVec3();
            // Without a world the object is always treated as a defensive tower at full scale.
            _isBeacon = world != null && world.IsBeacon(state._id);
            transform.localScale = Vector3.one * (_isBeacon ? beaconScale : 1f);
            // Multiplying the id gives each tower its own phase for bob and spin.
            _phase = state._id * 1.913f;
            // Treating the current fire tick as already seen keeps a shot fired before spawning
            // from playing an effect.
            _maxFireTickSeen = state._lastFireTick;
            _lastFireTime = -1000f;
            _damage = 0f;
            _ownerId = state._ownerId;
            ApplyTeamColor(state._ownerId);
        }

        public void SetState(TowerState state)
        {
            // A drop such as 150 to 140 flashes; an equal or higher value does not.
            if (_previousHealth >= 0 && state._health < _previousHealth)
                TriggerHitFlash();
            _previousHealth = state._health;

            // Feldmarker haben 120, Verteidigungstuerme 150 Leben.
            short maxHealth = _isBeacon ? World.BeaconHealth : World.TowerHealth;
            // For example, a tower at 90 of 150 health gets a _damage of 0.4.
            _damage = 1f - Mathf.Clamp01((float)state._health / maxHealth);

            // Besitzerwechsel: neue Teamfarbe und ein Aufleuchten wie beim Schuss.
            if (state._ownerId != _ownerId)
            {
                _ownerId = state._ownerId;
                ApplyTeamColor(state._ownerId);
                OnFired();
            }

            // Neuer Schuss seit dem letzten bekannten Zustand.
            if (state._lastFireTick > _maxFireTickSeen)
            {
                // Only a strictly larger tick counts, so repeated snapshots of the same shot play
                // it once.
                _maxFireTickSeen = state._lastFireTick;
                OnFired();
            }

            if (fireEffects)
                fireEffects.UpdateHealth(state._health, maxHealth);
        }

        void ApplyTeamColor(byte ownerId)
        {
            // Owner 0 is neutral and uses neutralColor.
            if (ownerId == 0)
            {
                _teamColor = neutralColor;
                return;
            }

            // Owners are 1-based indexes into MatchData colors; an unknown owner or missing
            // MatchData keeps the previous colour.
            if (!MatchData.Instance || ownerId < 1 || ownerId > MatchData.Instance.colors.Length)
                return;
            _teamColor = MatchData.Instance.colors[ownerId - 1];
        }
    }
}
