/*
 * Turns a world-space velocity, stored by SetVelocity, into damped animator floats once per
 * LateUpdate. The horizontal velocity is moved into the character's local frame and scaled to
 * -1..1 for SpeedX and SpeedZ and to 0..1 for Speed. A playback rate is then derived from how far
 * the walk/run blend has moved. StopAnimation zeroes both the stored velocity and the parameters
 * at once, without damping, and DoMeleeHit only fires the Punch trigger.
 */
using UnityEngine;

namespace Elbevo.Game.Gameplay.Hellmet
{
    /// <summary>
    /// Speist den Animator mit den normierten Parametern Speed, SpeedX und SpeedZ
    /// (Bewegungsrichtung relativ zur Blickrichtung) sowie MoveAnimSpeed
    /// (Bodengeschwindigkeit / Clip-Bodengeschwindigkeit bestimmt die Wiedergabegeschwindigkeit).
    /// </summary>
    public class HellmetAnimator : MonoBehaviour
    {
        /// <summary>
        /// Each parameter name is hashed once per type, so the per-frame SetFloat calls avoid
        /// string lookups.
        /// </summary>
        private static readonly int s_speedZ = Animator.StringToHash("SpeedZ");
        private static readonly int s_speedX = Animator.StringToHash("SpeedX");
        private static readonly int s_speed = Animator.StringToHash("Speed");
        private static readonly int s_moveAnimSpeed = Animator.StringToHash("MoveAnimSpeed");
        private static readonly int s_punch = Animator.StringToHash("Punch");

        /// <summary>
        /// These are the values of the damped Speed parameter at which runBlend is 0 and 1; the
        /// clip ground speed is interpolated between them.
        /// </summary>
        private const float WalkBlendThreshold = 0.5f;
        private const float RunBlendThreshold = 1f;

        [SerializeField] private Animator animator;
        [SerializeField] private GameObject rootObject;
        [SerializeField] private float parameterDamping = 0.1f;

        [Tooltip("Bodengeschwindigkeit in m/s, bei der der Walk-Clip im Originaltempo laeuft.")]
        [SerializeField] private float walkClipGroundSpeed = 3.5f;
        [Tooltip("Bodengeschwindigkeit in m/s, bei der der Run-Clip im Originaltempo laeuft.")]
        [SerializeField] private float runClipGroundSpeed = 6.8f;
        [Tooltip("Obergrenze fuer das Abspieltempo, etwa beim Superhellmet oder Rueckstoss.")]
        [SerializeField] private float maxMoveAnimSpeed = 2f;

        private Vector3 _worldVelocity;

        /// <summary>
        /// Fills an empty animator reference from the same GameObject whenever the component is
        /// validated in the editor.
        /// </summary>
        private void OnValidate()
        {
            if (!animator)
                animator = GetComponent<Animator>();
        }

        /// <summary>
        /// Only stores the value, which is read in the next LateUpdate, so if this is called
        /// several times in a frame only the last call counts.
        /// </summary>
        public void SetVelocity(Vector3 worldVelocity)
        {
            _worldVelocity = worldVelocity;
        }

        public void StopAnimation()
        {
            // Clearing the stored velocity keeps the next LateUpdate from ramping the parameters
            // back up.
            _worldVelocity = Vector3.zero;

            animator.SetFloat(s_speedZ, 0f);
            animator.SetFloat(s_speedX, 0f);
            animator.SetFloat(s_speed, 0f);
            animator.SetFloat(s_moveAnimSpeed, 0f);
        }

        private void LateUpdate()
        {
            // Solange rootObject einem Elternobjekt untergeordnet ist, bleiben die Parameter unveraendert.
            if (rootObject && rootObject.transform.parent)
                return;

            // Vertical velocity is dropped so that jumping or falling does not drive the
            // locomotion blend.
            Vector3 worldVelocity = new Vector3(_worldVelocity.x, 0, _worldVelocity.z);
            Vector3 localVelocity = transform.InverseTransformDirection(worldVelocity);

            // A local speed of 8.5 maps to 1: a forward speed of 4.25 gives z = 0.5, and anything
            // faster clamps to 1.
            float z = Mathf.Clamp(localVelocity.z / 8.5f, -1, 1);
            float x = Mathf.Clamp(localVelocity.x / 8.5f, -1, 1);
            float speed = Mathf.Clamp01(localVelocity.magnitude / 8.5f);

            animator.SetFloat(s_speedX, x, parameterDamping, Time.deltaTime);
            animator.SetFloat(s_speedZ, z, parameterDamping, Time.deltaTime);
            animator.SetFloat(s_speed, speed, parameterDamping, Time.deltaTime);

            // Zwischen den Schwellen mischt der Blend Tree Walk und Run. Das Abspieltempo wird nach
            // demselben Anteil gemischt, damit es zur sichtbaren Pose passt.
            float runBlend = Mathf.InverseLerp(WalkBlendThreshold, RunBlendThreshold, animator.GetFloat(s_speed));
            // runBlend comes from the damped Speed read back from the animator, not the raw speed.
            // For example, Speed 0.75 gives runBlend 0.5 and a clip ground speed of (3.5 + 6.8) /
            // 2 = 5.15 m/s.
            float clipGroundSpeed = Mathf.Lerp(walkClipGroundSpeed, runClipGroundSpeed, runBlend);
            // Uses the undamped ground speed: 4 m/s against 5.15 m/s plays the clip at about
            // 0.78x, and maxMoveAnimSpeed caps faster motion.
            float moveAnimSpeed = Mathf.Min(localVelocity.magnitude / clipGroundSpeed, maxMoveAnimSpeed);
            animator.SetFloat(s_moveAnimSpeed, moveAnimSpeed, parameterDamping, Time.deltaTime);

            // These debug rays compare facing with movement direction and are drawn only in the
            // editor.
            Debug.DrawRay(transform.position, transform.forward * 2, Color.blue); // Forward
            Debug.DrawRay(transform.position, worldVelocity.normalized * 2, Color.red); // Velocity
        }

        public void DoMeleeHit()
        {
            // The trigger stays set until an animator transition consumes it.
            animator.SetTrigger(s_punch);
        }
    }
}
