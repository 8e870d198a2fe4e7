/*
 * Gives this object's Animator a random speed within plus or minus speedVariance around 1 and
 * restarts layer 0 at a random normalized time, so several copies do not move in step.
 */
using UnityEngine;

namespace Elbevo.UI.MenuCamera
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Animator))]
    public class MenuIdleCreature : MonoBehaviour
    {
        [Tooltip("Wie weit das Tempo der Animation hoechstens vom Normalwert abweicht (0.15 = 85 bis 115 Prozent).")]
        [SerializeField, Range(0f, 0.5f)]
        private float speedVariance = 0.15f;

        private void Start()
        {
            Animator animator = GetComponent<Animator>();
            animator.speed = 1f + Random.Range(-speedVariance, speedVariance);
            animator.Play(0, 0, Random.value);
        }
    }
}
