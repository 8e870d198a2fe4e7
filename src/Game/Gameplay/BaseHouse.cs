/*
 * Displays one team's base house from pooled state. Init places the house on the terrain at the
 * state's house position, shows the team skin and collects that skin's fire spots. It also records
 * a starting health, so SetState can compare each later health value against it. SetState starts a
 * short emission flash whenever health drops, and passes health on to the fire effects. Once the
 * house is no longer standing, SetState hides the object, spawns an explosion and plays a sound.
 * Update fades the flash through a MaterialPropertyBlock, and Reset clears flash and fire and
 * deactivates the object so the pool can reuse it.
 */
using Reflex.Attributes;
using Reflex.Core;
using Elbevo.Services;
using Elbevo.Services.Interfaces;
using Elbevo.Core.ECS.Entities;
using Elbevo.Game.Utils;
using System.Collections.Generic;
using UnityEngine;

namespace Elbevo.Game.Gameplay
{
    public class BaseHouse : MonoBehaviour, IPoolObject<BaseState>
    {
        /// <summary>
        /// Injected dependency, used only for the explosion sound when the house falls.
        /// </summary>
        [Inject] private IAudioManager _audioManager;

        [SerializeField] private AudioClip explosionSound;
        [SerializeField] public GameObject explosion;

        [Tooltip("Haelt das Modell des Hauses (Kind VisualObject).")]
        [SerializeField] private SkinPartView view;
        [SerializeField] private DamageFireEffects fireEffects;
        /// <summary>
        /// Any child transform of the active skin model whose name starts with this prefix becomes
        /// a fire spawn point.
        /// </summary>
        private const string FireSpotPrefix = "FireSpot";

        [Header("Treffer-Blitz")]
        [Tooltip("Der Blitz laeuft ueber die Emission (MaterialPropertyBlock): das Material ist die Teamkopie, die sich Elbevo, Bauplattform und Haus des Teams teilen.")]
        [SerializeField] private Color flashColor = Color.white;
        [Tooltip("Wie lange ein Treffer nachleuchtet, in Sekunden.")]
        [SerializeField] private float flashDuration = 0.12f;
        /// <summary>
        /// Shader property IDs are looked up once and shared by every house.
        /// </summary>
        private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");
        private static readonly int EmissionMapId = Shader.PropertyToID("_EmissionMap");
        private readonly List<Transform> _skinFireSpots = new List<Transform>();
        /// <summary>
        /// Created on the first flash and reused afterwards, so flashing allocates nothing per
        /// frame.
        /// </summary>
        private MaterialPropertyBlock _flashBlock;
        private short _health;
        private float _flashTimer;

        /// <summary>
        /// False until Init or SetState has given a baseline health, so the first state a house
        /// receives can never count as a hit.
        /// </summary>
        private bool _hasState;
        public void Reset()
        {
            _flashTimer = 0f;
            _hasState = false;
            if (view)
            {
                // Passing null drops any leftover flash override, so a reused house does not come
                // back still glowing.
                view.SetPropertyBlock(null);
            }
            if (fireEffects)
            {   
                fireEffects.ResetFire();
            }
            gameObject.SetActive(false);
        }

        public void Init(BaseState baseState, World world)
        {
            // The state's 2D position is read as x and z on the ground plane, and the height comes
            // from the map at that point.
            float posY = world.GetMapHeight(baseState._baseHousePosition._x, baseState._baseHousePosition._y);
            transform.position = new Vector3(baseState._baseHousePosition._x, posY, baseState._baseHousePosition._y);
            // Haus im Teamskin; die Team-Id ist 1-basiert.
            int team = baseState._id - 1;
            view.Show(
            MatchData.Instance.GetPartSkin(baseState._id, LoadoutSlot.House),
                MatchData.Instance.GetPalette(team),
                MatchData.Instance.colors[team]
            );
            // Clears a flash override that may still be present from the house's previous use.
            view.SetPropertyBlock(null);
            // Must run after view.Show, because it searches the model that Show has just made
            // active.
            ApplySkinFireSpots();
            _health = baseState._baseHealth;
            _hasState = true;
            _flashTimer = 0f;
        }

        public void SetState(BaseState state)
        {
            // Only a drop in health flashes; for example 100 then 90 restarts the timer at
            // flashDuration, while an equal or higher value does not.
            if (_hasState && state._baseHealth < _health)
            {
                _flashTimer = flashDuration;
            }
            _health = state._baseHealth;
            _hasState = true;

            // Checking activeSelf makes the explosion and sound happen once; later states find the
            // object inactive and skip this block.
            if (!state.HasStandingHouse && gameObject.activeSelf)
            {
                gameObject.SetActive(false);
                Instantiate(explosion, transform.position, Quaternion.identity);
                _audioManager.PlaySFX(explosionSound, transform.position, 1f);
                if (fireEffects)
                {   
                    fireEffects.ResetFire();
                }
                return;
            }
            if (fireEffects)
            {   
                // Fire effects get the current health together with World.HouseHealth as the
                // full-health reference.
                fireEffects.UpdateHealth(_health, World.HouseHealth);
            }
        }

        // Editor-Skizze: 4x4x2-Umriss des Hauses.
        private void OnDrawGizmos()
        {
            // The box covers a 4 by 4 footprint centred on the pivot and rises 2 units above it,
            // so its centre sits 1 unit above the pivot.
            var size = new Vector3(4f, 0f, 4f);
            var min = transform.position - size / 2;
            var max = transform.position + size / 2 + new Vector3(0, 2, 0);

            Vector3 center = (min + max) / 2;
            Vector3 boxSize = max - min;

            Gizmos.color = Color.red;
            Gizmos.DrawWireCube(center, boxSize);
        }

        private void Update()
        {
            // With no flash running, Update does no work and leaves the property block as it is.
            if (_flashTimer <= 0f)
            {
                return;
            }
            _flashTimer -= Time.deltaTime;

            // Intensity falls linearly with the remaining time; for example 0.06 s left of 0.12 s
            // gives half the flash colour.
            float intensity = Mathf.Clamp01(_flashTimer / flashDuration);
            if (intensity <= 0f)
            {
                // The frame on which the timer runs out removes the override once; on the next
                // frame the early return above stops further updates.
                view.SetPropertyBlock(null);
                return;
            }
            if (_flashBlock == null)
            {
                _flashBlock = new MaterialPropertyBlock();
            }
            _flashBlock.SetColor(EmissionColorId, flashColor * intensity);
            // A plain white emission map is set alongside the colour, so the flash lights the
            // whole model evenly instead of following the material's own emission texture.
            _flashBlock.SetTexture(EmissionMapId, Texture2D.whiteTexture);
            view.SetPropertyBlock(_flashBlock);
        }

        private void ApplySkinFireSpots()
        {
            if (!fireEffects)
            {
                return;
            }

            // The list is reused between inits, so spots from a previous skin must be removed
            // first.
            _skinFireSpots.Clear();
            if (view.ActiveModel)
            {
                // Passing true also finds fire spots on inactive children.
                var transforms = view.ActiveModel.GetComponentsInChildren<Transform>(true);
                foreach (var t in transforms)
                {
                    if (t.name.StartsWith(FireSpotPrefix))
                    {
                        _skinFireSpots.Add(t);
                    }
                }
            }

            // When the skin has no fire spots, null is passed instead of an empty array.
            fireEffects.UseSpawnPoints(_skinFireSpots.Count > 0 ? _skinFireSpots.ToArray() : null);
        }
    }
}
