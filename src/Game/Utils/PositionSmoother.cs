/*
 * Lets a visual child lag behind sudden moves of its parent and then ease back. Each frame the
 * parent's movement is subtracted from a world-space offset, which then decays exponentially
 * toward zero. SetSmoothPosition reads the parent, so it requires Awake to have run first.
 */
using UnityEngine;

namespace Elbevo.Game.Utils
{
    public class PositionSmoother : MonoBehaviour
    {
        [SerializeField] float positionSmoothSpeed = 15f;
        [SerializeField] private float teleportThreshold = 5f;

        private Transform _parentTransform;
        private Vector3 _lastParentPosition;
        private Vector3 _visualPositionOffset;
        public bool IsSmoothingPosition { get; private set; }

        public void SetSmoothPosition(bool value)
        {
            IsSmoothingPosition = value;
            _visualPositionOffset = Vector3.zero;
            transform.localPosition = Vector3.zero;
            _lastParentPosition = _parentTransform.position;
        }

        void Awake()
        {
            _parentTransform = transform.parent;
        }

        void Update()
        {
            if (!IsSmoothingPosition)
            {
                return;
            }

            Vector3 positionDelta = _parentTransform.position - _lastParentPosition;
            // A parent move longer than the threshold in a single frame drops the lag, so the
            // child snaps along.
            if (positionDelta.magnitude > teleportThreshold)
            {
                _visualPositionOffset = Vector3.zero;
            }
            else
            {
                _visualPositionOffset -= positionDelta;
            }

            // Frame-rate-independent decay; speed 15 at 60 fps removes about 22% of the offset per
            // frame.
            float t = 1f - Mathf.Exp(-positionSmoothSpeed * Time.deltaTime);
            _visualPositionOffset = Vector3.Lerp(_visualPositionOffset, Vector3.zero, t);

            // The offset is kept in world space and converted to the parent's local axes when
            // applied.
            transform.localPosition = _parentTransform.InverseTransformDirection(_visualPositionOffset);

            _lastParentPosition = _parentTransform.position;
        }
    }
}
