/*
 * Lets a child briefly keep its world rotation when the parent turns, then eases it back to
 * identity local rotation. Each frame the parent's change of rotation is undone on a stored
 * offset, which is then slerped toward identity. A parent move beyond teleportThreshold drops the
 * offset, so the child snaps. Switching smoothing off restores identity at once.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Elbevo.Game.Utils
{
    /// <summary>
    /// Glaettet die Drehung eines Kindobjekts gegenueber seinem Elternobjekt.
    /// </summary>
    public class RotationSmoother : MonoBehaviour
    {
        [SerializeField] float rotationSmoothSpeed = 15f;
        [SerializeField] private float teleportThreshold = 5f;

        [Header("Smoothing")]
        [SerializeField] private bool smoothRotation = false;

        private Quaternion _visualRotationOffset = Quaternion.identity;
        private bool _isSmoothingRotation = false;

        private Transform _parentTransform;
        private Vector3 _lastParentPosition;
        private Quaternion _lastParentRotation;

        void Awake()
        {
            _parentTransform = transform.parent;
            // Smoothing switched on in the inspector runs from the start.
            if (smoothRotation)
                SetSmoothRotation(true);
        }

        public void SetSmoothRotation(bool value)
        {
            _isSmoothingRotation = value;

            if (_isSmoothingRotation)
            {
                // Records a starting parent rotation, so the first Update measures only the turn
                // made since smoothing was enabled.
                _lastParentRotation = _parentTransform.rotation;
            }
            else
            {
                // Without smoothing the child follows its parent fully again.
                _visualRotationOffset = Quaternion.identity;
                transform.localRotation = _visualRotationOffset;
            }
        }

        public bool IsSmoothingRotation => _isSmoothingRotation;

        void Update()
        {
            if (!_isSmoothingRotation)
                return;

            Vector3 positionDelta = _parentTransform.position - _lastParentPosition;
            Quaternion deltaRotation = Quaternion.Inverse(_lastParentRotation) * _parentTransform.rotation;

            if (positionDelta.magnitude > teleportThreshold)
            {
                _visualRotationOffset = Quaternion.identity;
            }
            else
            {
                // Applying the inverse of the parent's turn keeps the child's world rotation where
                // it was before that turn.
                _visualRotationOffset = Quaternion.Inverse(deltaRotation) * _visualRotationOffset;
            }

            // The factor is linear in frame time; speed 15 at 60 fps gives 0.25 per frame. Slerp
            // clamps the factor, so at 15 fps or slower the offset is cleared in one frame.
            _visualRotationOffset = Quaternion.Slerp(
                _visualRotationOffset,
                Quaternion.identity,
                Time.deltaTime * rotationSmoothSpeed);

            transform.localRotation = _visualRotationOffset;

            _lastParentRotation = _parentTransform.rotation;
            _lastParentPosition = _parentTransform.position;
        }
    }
}
