/*
 * Drives a tank's visuals from gameplay calls. The body animator gets speed, steering and fire,
 * the two chain animators run the tracks, and the top is rotated. DoFire sets the fire flag and
 * starts a hold timer. Update counts that timer down and clears the flag only once it runs out, so
 * shots close together keep the firing state on without a break.
 */
using System;
using UnityEngine;
using UnityEngine.Serialization;

namespace Elbevo.Game.Gameplay
{
    public class TankScript : MonoBehaviour
    {
        [Tooltip("Wie lange die Feuerhaltung nach dem letzten Schuss noch anhaelt, bevor sie zurueck auf Idle geht. Der Fire-Zustand im Animator loopt (minigun_fire), er braucht also ein explizites SetIsFiring(false) -- ohne diese Gnadenfrist wuerde die Animation bei TankCooldownTicks (6 Ticks, ~90ms) zwischen jedem Schuss kurz abbrechen und neu anspringen statt durchgehend zu wirken.")]
        [SerializeField]
        private float fireHoldDuration = 0.3f;

        private static readonly int s_speedLeft = Animator.StringToHash("SpeedLeft");
        private static readonly int s_speedRight = Animator.StringToHash("SpeedRight");
        private static readonly int s_speed = Animator.StringToHash("Speed");
        private static readonly int s_multiplier = Animator.StringToHash("Multiplier");
        private static readonly int s_fire = Animator.StringToHash("Fire");

        [SerializeField]
        private GameObject top;
        public GameObject Top => top;
        [FormerlySerializedAs("buddyAttachPoint")]
        [SerializeField]
        private GameObject hellmetAttachPoint;
        public GameObject HellmetAttachPoint => hellmetAttachPoint;
        [SerializeField]
        private Animator animator;
        [SerializeField]
        private Animator leftChainAnimator;
        [SerializeField]
        private Animator rightChainAnimator;

        /// <summary>
        /// Seconds left in the fire hold; at zero or below the tank is idle and Update returns
        /// early.
        /// </summary>
        private float _fireTimer;

        private void Update()
        {
            if (_fireTimer <= 0)
            {
                return;
            }

            // With a hold of 0.3 and a shot every 0.09 s, each DoFire resets the timer to 0.3, so
            // it never reaches zero; 0.3 s after the last shot, firing switches off.
            _fireTimer -= Time.deltaTime;
            if (_fireTimer <= 0)
            {
                SetIsFiring(false);
            }
        }

        public void DoFire()
        {
            _fireTimer = fireHoldDuration;
            SetIsFiring(true);
        }

        public void SetTopRotation(float rotation)
        {
            // Rotates only around the local Z axis.
            top.transform.localRotation = Quaternion.Euler(0, 0, rotation);
        }

        public void SetMoveSpeed(float speed, float steering)
        {
            // Turning in place: the speed magnitude is under 0.5 and the steering magnitude is
            // above 0.1, so the two sides run in opposite directions.
            if (MathF.Abs(speed) < 0.5f && MathF.Abs(steering) > 0.1f)
            {
                animator.SetFloat(s_speed, 1);
                // With steering -0.5: SpeedLeft is -1 and SpeedRight is 1, the left chain
                // multiplier is -1 and the right one is 1. Positive steering mirrors all of this.
                animator.SetFloat(steering < 0 ? s_speedLeft : s_speedRight, -1);
                animator.SetFloat(steering < 0 ? s_speedRight : s_speedLeft, 1);

                leftChainAnimator.SetFloat(s_speed, 1);
                leftChainAnimator.SetFloat(s_multiplier, steering < 0 ? -1 : 1);

                rightChainAnimator.SetFloat(s_speed, 1);
                rightChainAnimator.SetFloat(s_multiplier, steering < 0 ? 1 : -1);
            }
            else
            {
                // Otherwise steering is ignored. Both sides follow the signed speed, Speed gets
                // its magnitude, and the signed Multiplier makes the chains run backward when
                // reversing.
                animator.SetFloat(s_speed, MathF.Abs(speed));
                animator.SetFloat(s_speedLeft, speed);
                animator.SetFloat(s_speedRight, speed);

                leftChainAnimator.SetFloat(s_speed, MathF.Abs(speed));
                leftChainAnimator.SetFloat(s_multiplier, speed);

                rightChainAnimator.SetFloat(s_speed, MathF.Abs(speed));
                rightChainAnimator.SetFloat(s_multiplier, speed);
            }
        }

        public void SetIsFiring(bool value)
        {
            animator.SetBool(s_fire, value);
        }
    }
}
