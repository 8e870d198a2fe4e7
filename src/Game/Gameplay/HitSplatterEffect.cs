/*
 * Spawns a splatter effect at a hit on a figure, aimed along the horizontal hit direction with an
 * upward tilt. It optionally lays the effect's ground pool flat at the feet. Offsets are read from
 * the prefab, and the instance destroys itself after destroyAfter seconds.
 */
using UnityEngine;

namespace Elbevo.Game.Gameplay
{
    public class HitSplatterEffect : MonoBehaviour
    {
        [Tooltip("Muss die Lebensdauer der Bodenflecken abdecken, sonst verschwinden sie mittendrin.")] [SerializeField] private float destroyAfter = 6.5f;
        [Tooltip("Wie stark die Tropfen zusaetzlich nach oben gehen (0 = waagerecht). Ohne landeten sie bei einem waagerechten Schuss sofort vor den Fuessen.")] [SerializeField] private float upwardBias = 0.55f;
        [Tooltip("Der Spritzer beginnt so weit in Spritzrichtung vor der Koerpermitte -- an der Austrittsseite. Mittig im Modell verschwanden Wolke und erste Tropfen im Koerper.")] [SerializeField] private float exitOffset = 0.35f;
        [Tooltip("Hoehe der Trefferstelle ueber dem Fusspunkt.")] [SerializeField] private float chestHeight = 0.8f;
        [Tooltip("Optional. Liegt flach am Fusspunkt statt mitgedreht an der Trefferstelle.")] [SerializeField] private ParticleSystem groundPool;

        /// <summary>Spawnt den Spritzer an der Trefferstelle (Hoehe <see cref="chestHeight"/> ueber dem
        /// Fusspunkt) in Spritzrichtung.</summary>
        public static void Spawn(HitSplatterEffect prefab, Vector3 feet, Vector3 direction)
        {
            if (!prefab)
                return;

            // Only the horizontal part of the direction counts. If the flattened direction is
            // shorter than 0.01, for example a straight vertical shot, a random horizontal
            // direction is used instead.
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.0001f)
            {
                var angle = Random.Range(0f, Mathf.PI * 2f);
                direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            }

            direction = direction.normalized;

            // Example: feet at the origin and direction (3, 2, 4) flatten to (0.6, 0, 0.8), which
            // gives a start point of (0.21, 0.8, 0.28) with the default values.
            var worldPos = feet + Vector3.up * prefab.chestHeight + direction * prefab.exitOffset;
            // Setting y after normalising keeps the horizontal length at 1, so an upwardBias of
            // 0.55 tilts the spray up by about 29 degrees.
            direction.y = prefab.upwardBias;
            var instance = Instantiate(prefab, worldPos, Quaternion.LookRotation(direction));

            if (instance.groundPool)
            {
                // The pool is placed in world space, 0.03 above the feet with identity rotation,
                // so it ignores the tilted rotation of the spray.
                instance.groundPool.transform.SetPositionAndRotation(
                    feet + Vector3.up * 0.03f, Quaternion.identity);
                instance.groundPool.Play();
            }

            Destroy(instance.gameObject, instance.destroyAfter);
        }
    }
}
