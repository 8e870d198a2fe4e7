/*
 * A pooled visual for a simulated projectile. Init places it, adds combat weight, switches on the
 * mesh for its type and plays the launch sound; rockets also get a muzzle flash. SetState then
 * follows the simulated position, and rockets and mortars turn along their velocity. Reset is the
 * return path: it explodes, pushes nearby rigidbodies, detaches the trails so they can fade out,
 * and puts the object back into a neutral, inactive state. The type meshes are switched off only
 * in Reset.
 */
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Types;
using Elbevo.Game.Utils;
using Elbevo.Services.Interfaces;
using Reflex.Attributes;
using UnityEngine;

namespace Elbevo.Game.Gameplay
{
    public class ProjectileScript : MonoBehaviour, IPoolObject<ProjectileState>
    {
        [Inject]
        private IAudioManager _audioManager;

        [SerializeField]
        private float trailFallbackLifetime = 3f;
        [Tooltip("Groesse des Muendungsfeuers, siehe HitScanScript.muzzleFlashScale.")]
        [SerializeField]
        private float muzzleFlashScale = 0.8f;
        [SerializeField]
        private PositionSmoother visualObject;
        [SerializeField]
        private BoxRotator granadeRotator;
        [Header("Meshes")]
        [SerializeField]
        private GameObject rocket;
        [SerializeField]
        private GameObject granade;
        [SerializeField]
        private GameObject mortar;

        [Header("Particles")]
        [SerializeField]
        public GameObject explosion;
        [SerializeField]
        private GameObject trailRoot;
        [SerializeField]
        private GameObject trailMortar;

        [Header("Sounds")]
        [SerializeField]
        private AudioClip bazookaSound;
        [SerializeField]
        private AudioClip explosionSound;
        [SerializeField]
        private AudioClip mortarLaunchSound;
        [Header("Muendungsfeuer")]
        [Tooltip("Gespawnt am Abschussort, ausgerichtet auf die Muendungsgeschwindigkeit. Raeumt sich selbst auf (ECdestroyMe am Pack-Prefab) -- kein manuelles Destroy noetig.")]
        [SerializeField]
        private GameObject muzzleFlashPrefab;
        /// <summary>
        /// Fixed buffer for OverlapSphereNonAlloc, so an explosion handles at most 10 colliders and
        /// ignores the rest.
        /// </summary>
        private Collider[] colliders = new Collider[10];

        public void Init(ProjectileState state, World world)
        {
            transform.position = state._position.FromVec3();

            // Grenades add weight 1; rockets, mortars and every other type add 2.
            CombatIntensity.Add(transform.position, state._projectileType == ProjectileType.Granades ? 1 : 2);
            switch (state._projectileType)
            {
                case ProjectileType.Granades:
                    granade.SetActive(true);
                    granadeRotator.Rotate(180, 360);
                    break;
                case ProjectileType.Rockets:
                    rocket.SetActive(true);
                    _audioManager.PlaySFX(bazookaSound, transform.position);
                    Muzzle(state);
                    break;
                case ProjectileType.Mortar:
                    mortar.SetActive(true);
                    _audioManager.PlaySFX(mortarLaunchSound, transform.position);
                    break;
                // An unknown type falls back to the grenade model and logs a warning, so something
                // is still visible.
                default:
                    granade.SetActive(true);
                    granadeRotator.Rotate(180, 360);
                    Debug.LogWarning(
                        $"[Projectile] Keine Darstellung fuer {state._projectileType} -- " +
                        "ersatzweise die Granate. Modell im Prefab ergaenzen und in ProjectileScript.Init eintragen.");
                    break;
            }
        }

        private void Muzzle(ProjectileState state)
        {
            // The flash is skipped when there is no prefab or when the squared speed is at most
            // 0.0001 (a speed of 0.01 or less), since LookRotation needs a nonzero direction.
            if (muzzleFlashPrefab && state._linearVelocity.LengthSquared() > 0.0001f)
            {
                GameObject flash = Instantiate(muzzleFlashPrefab, transform.position,
                    Quaternion.LookRotation(state._linearVelocity.FromVec3()));
                // Die Skala am Pack-Prefab ist ein einziger Wert fuer alle Waffen --
                // klein genug fuer den Raketenwerfer, an der Bolter unsichtbar.
                flash.transform.localScale = Vector3.one * muzzleFlashScale;
            }
        }

        public void SetState(ProjectileState state)
        {
            transform.position = state._position.FromVec3();
            // Grenade rotation is left untouched here; only rockets and mortars face their flight
            // direction.
            if (state._projectileType is ProjectileType.Mortar or ProjectileType.Rockets)
            {
                transform.rotation = Quaternion.LookRotation(state._linearVelocity.FromVec3());
            }
        }

        public void Reset()
        {
            Instantiate(explosion, transform.position, Quaternion.identity);
            // The 5-unit search radius equals the force radius below. The upwards modifier of 15
            // lifts the hit bodies as they are pushed.
            int numHits = Physics.OverlapSphereNonAlloc(transform.position, 5f, colliders);
            for (int index = 0; index < numHits; index++)
            {
                // A collider without a Rigidbody on its own GameObject is skipped.
                if (colliders[index].TryGetComponent(out Rigidbody r))
                {
                    r.AddExplosionForce(15f, transform.position, 5f, 15f, ForceMode.Impulse);
                }
            }

            _audioManager.PlaySFX(explosionSound, transform.position);

            // Trails are released before the transform reset below, so they stay at the explosion
            // point instead of jumping to the origin.
            ReleaseTrailBazooka();
            ReleaseTrailMortar();

            transform.position = Vector3.zero;
            transform.rotation = Quaternion.identity;
            transform.localScale = Vector3.one;
            visualObject.transform.localScale = Vector3.one;

            transform.SetParent(null);
            gameObject.SetActive(false);
            rocket.SetActive(false);
            granade.SetActive(false);
            mortar.SetActive(false);
        }

        private void ReleaseTrailBazooka()
        {
            if (!trailRoot)
            {
                return;
            }

            // The live trail is cloned in place with the same local pose and name. The clone
            // becomes the trail for the next use, while the old one is detached to finish on its
            // own.
            GameObject releasedTrail = trailRoot;
            GameObject replacement = Instantiate(releasedTrail, releasedTrail.transform.parent);
            replacement.transform.localPosition = releasedTrail.transform.localPosition;
            replacement.transform.localRotation = releasedTrail.transform.localRotation;
            replacement.transform.localScale = releasedTrail.transform.localScale;
            replacement.name = releasedTrail.name;
            trailRoot = replacement;

            // worldPositionStays true keeps the trail exactly where it was in the world.
            releasedTrail.transform.SetParent(null, true);

            float lifetime = 0f;
            ParticleSystem[] systems = releasedTrail.GetComponentsInChildren<ParticleSystem>(true);
            foreach (ParticleSystem system in systems)
            {
                // StopEmitting lets particles already alive finish. For example, duration 1 plus a
                // max start lifetime of 2 means the trail is destroyed after 3 seconds.
                system.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                ParticleSystem.MainModule main = system.main;
                lifetime = Mathf.Max(lifetime, main.duration + main.startLifetime.constantMax);
            }
            // With no particle systems, or only zero lifetimes, trailFallbackLifetime is used.
            Destroy(releasedTrail, lifetime > 0 ? lifetime : trailFallbackLifetime);
        }

        /// <summary>
        /// Mirrors ReleaseTrailBazooka step for step for the mortar trail, so a change to one
        /// usually belongs in both.
        /// </summary>
        private void ReleaseTrailMortar()
        {
            if (!trailMortar)
            {
                return;
            }

            GameObject releasedTrail = trailMortar;
            GameObject replacement = Instantiate(releasedTrail, releasedTrail.transform.parent);
            replacement.transform.localPosition = releasedTrail.transform.localPosition;
            replacement.transform.localRotation = releasedTrail.transform.localRotation;
            replacement.transform.localScale = releasedTrail.transform.localScale;
            replacement.name = releasedTrail.name;
            trailMortar = replacement;

            releasedTrail.transform.SetParent(null, true);

            float lifetime = 0f;
            ParticleSystem[] systems = releasedTrail.GetComponentsInChildren<ParticleSystem>(true);
            foreach (ParticleSystem system in systems)
            {
                system.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                ParticleSystem.MainModule main = system.main;
                lifetime = Mathf.Max(lifetime, main.duration + main.startLifetime.constantMax);
            }
            Destroy(releasedTrail, lifetime > 0 ? lifetime : trailFallbackLifetime);
        }
    }
}
