using UnityEngine;

namespace Elbevo.Game.Gameplay
{
    // Zerstoerungseffekt einer Kiste in Partikeln: Stuecke aus Rahmen- und Panel-Material, Bolzen,
    // kleine Funken, eine Staubwolke und ein Aufblitzer.
    public class BoxBreakEffect : MonoBehaviour
    {
        // Nach dieser Zeit wird das Objekt entfernt -- muss die laengste Partikel-Lebensdauer abdecken.
        [Tooltip("Nach dieser Zeit wird das Objekt entfernt -- muss die laengste Partikel-Lebensdauer abdecken.")]
        [SerializeField]
        private float destroyAfter = 3f;

        [SerializeField] private ParticleSystem frameShards;
        [SerializeField] private ParticleSystem panelShards;
        [SerializeField] private ParticleSystem bolts;
        [SerializeField] private ParticleSystem sparks;
        [SerializeField] private ParticleSystem dust;
        [SerializeField] private ParticleSystem flash;

        // Startet einen Effekt an Position und Kistengroesse.
        public static void Spawn(BoxBreakEffect prefab, Vector3 center, Vector3 size)
        {
            // A missing prefab spawns nothing.
            if (!prefab)
                return;
            Instantiate(prefab, center, Quaternion.identity).Play(size);
        }

        // Kleine Staubwolke ohne Stuecke, Funken und Aufblitzer; der Effekt raeumt sich selbst auf.
        public static void SpawnPuff(BoxBreakEffect prefab, Vector3 center, Vector3 size)
        {
            if (!prefab)
                return;
            var burst = Instantiate(prefab, center, Quaternion.identity);
            burst.PlayDust(size, 0.6f);
            // PlayDust does not schedule its own removal, so the puff does it here.
            Destroy(burst.gameObject, burst.destroyAfter);
        }

        /// <summary>
        /// The factor is the square root of the box volume. A 2x2x2 box gives about 2.83 times the
        /// prefab burst counts, and a 1x1x1 box gives exactly the prefab counts.
        /// </summary>
        private void Play(Vector3 size)
        {
            // Stuecke, Funken und Blitz skalieren mit der Kiste; der Staub bleibt am Boden unter ihr.
            var factor = Mathf.Sqrt(size.x * size.y * size.z);
            Emit(frameShards, size, factor);
            Emit(panelShards, size, factor);
            Emit(bolts, size, factor);
            Emit(sparks, size, factor);
            PlayDust(size, 1f);
            if (flash)
            {
                // The flash scales with the longest side, so a 2x1x1 box doubles it.
                flash.transform.localScale = Vector3.one * Mathf.Max(size.x, size.y, size.z);
                flash.Play(true);
            }

            Destroy(gameObject, destroyAfter);
        }

        // Die Wolke sitzt am Boden unter der Kiste, nicht schwebend auf halber Hoehe.
        private void PlayDust(Vector3 size, float amount)
        {
            if (!dust)
                return;
            // Moves the cloud from the box centre down to its bottom face. A box 2 tall puts it 1
            // below.
            dust.transform.localPosition = new Vector3(0f, -size.y * 0.5f, 0f);
            var shape = dust.shape;
            shape.radius = 0.5f * Mathf.Max(size.x, size.z);
            // The count follows the footprint, not the volume: 2x1x2 at amount 1 gives twice the
            // prefab burst.
            SetBurstCount(dust, amount * Mathf.Sqrt(size.x * size.z));
            dust.Play(true);
        }

        private static void Emit(ParticleSystem system, Vector3 size, float amount)
        {
            if (!system)
                return;
            var shape = system.shape;
            shape.scale = size;
            SetBurstCount(system, amount);
            system.Play(true);
        }

        /// <summary>
        /// Only the first burst is scaled, and systems without bursts are left as they are. The
        /// count is multiplied in place, so each instance is played only once.
        /// </summary>
        private static void SetBurstCount(ParticleSystem system, float factor)
        {
            var emission = system.emission;
            if (emission.burstCount == 0)
                return;
            var burst = emission.GetBurst(0);
            var count = burst.count;
            if (count.mode == ParticleSystemCurveMode.TwoConstants)
            {
                count.constantMin *= factor;
                count.constantMax *= factor;
            }
            else
            {
                count.constant *= factor;
            }

            burst.count = count;
            emission.SetBurst(0, burst);
        }
    }
}
