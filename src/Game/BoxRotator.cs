namespace Elbevo.Game {
    using UnityEngine;

    /// <summary>
    /// Allow a mesh/box to rotate with a random axis (local space continuous rotation).
    /// </summary>
    public class BoxRotator : MonoBehaviour {
        #region Fields

        Vector3 _angularVelocity = Vector3.zero; // degrees per second

        #endregion

        #region Updating

        // Update is called once per frame
        void Update() {
            if (_angularVelocity != Vector3.zero) {
                transform.Rotate(_angularVelocity * Time.deltaTime, Space.Self);
            }
        }

        #endregion

        /// <summary>
        /// Picks a new random axis and speed (degrees per second) on each call, replacing any
        /// current spin. If both bounds are zero, the box stays still and IsRotating is false.
        /// </summary>
        public void Rotate(float minSpeed = 180f, float maxSpeed = 360f) {
            // draw uniform random unit vector
            Vector3 dir = Random.onUnitSphere; // uniform direction on unit sphere

            // choose random angular speed
            float speed = Random.Range(minSpeed, maxSpeed);
            _angularVelocity = dir * speed;
        }

        /// <summary>
        /// Keeps the current orientation unless a reset to identity is requested.
        /// </summary>
        public void StopRotation(bool resetToLocalZero = false) {
            _angularVelocity = Vector3.zero;
            if (resetToLocalZero) {
                transform.localRotation = Quaternion.identity;
            }
        }

        #region Utility

        public bool IsRotating {
            get { return _angularVelocity != Vector3.zero; }
        }

        #endregion
    }
}
