/*
 * Mirrors a pooled BoxState onto a box object. SetState scales each axis to 1 or 2 units and spins
 * the box while it is thrown. It also moves the box between the world and a carrying hellmet's
 * visual object. Position follows the state only while the box has no parent, and the same sound
 * plays on pickup and on drop.
 */
using Elbevo.Core.ECS.Entities;
using Elbevo.Game.Utils;
using Elbevo.Services;
using Elbevo.Services.Interfaces;
using Reflex.Attributes;
using UnityEngine;
using UnityEngine.Audio;

namespace Elbevo.Game.Gameplay
{
    public class BoxScript : MonoBehaviour, IPoolObject<BoxState>
    {
        [Inject] private IAudioManager _audioManager;

        [SerializeField] private PositionSmoother visualObject;
        public PositionSmoother VisualObject => visualObject;
        [SerializeField] private BoxRotator boxRotator;

        [SerializeField] private AudioResource pickupDropBoxSound;

        public void Reset()
        {
            transform.position = Vector3.zero;
            transform.rotation = Quaternion.identity;
            transform.localScale = Vector3.one;
            transform.SetParent(null);
            gameObject.SetActive(false);
            VisualObject.SetSmoothPosition(false);
            boxRotator.StopRotation(true);
        }

        public void Init(BoxState state, World world) => transform.position = state._position.FromVec3();

        public void SetState(BoxState state)
        {
            var hellmetId = state._hellmetId;
            transform.localScale = new Vector3(state._sizeX ? 2 : 1, state._sizeY ? 2 : 1, state._sizeZ ? 2 : 1);
            var isWinBox = state._baseId != 0;
            // A spin starts only for an ungrounded, uncarried, non-win box that is moving upward.
            // IsRotating keeps later updates from restarting it during the same flight.
            if (!boxRotator.IsRotating && !isWinBox && !state._isGrounded && state._linearVelocity.Y > 0f &&
                state._hellmetId == 0)
                boxRotator.Rotate(180f, 360f);

            if (boxRotator.IsRotating)
                if (state._isGrounded || state._hellmetId != 0 || isWinBox)
                    boxRotator.StopRotation(true);

            // This branch always returns, so while a hellmet id is set and the box has no parent,
            // the position sync at the end is skipped.
            if (hellmetId != 0 && !transform.parent)
            {
                ObjectPool.Instance.HellmetPool.TryGetById(hellmetId, out var hellmetController);
                if (hellmetController && transform.parent != hellmetController.transform)
                {
                    _audioManager.PlaySFX(pickupDropBoxSound, transform.position, 1f);
                    transform.SetParent(hellmetController.VisualObject.transform, false);
                    // Places the box 1.5 units up and 1 unit forward in the carrier's local space.
                    transform.localPosition = new Vector3(0f, 1.5f, 1f);
                    transform.localRotation = Quaternion.identity;
                    VisualObject.SetSmoothPosition(false);
                }

                return;
            }

            if (hellmetId == 0 && transform.parent)
            {
                _audioManager.PlaySFX(pickupDropBoxSound, transform.position, 1f);
                // Keeps the world position at the moment of the drop; the sync below then moves
                // the box to the state's position.
                transform.SetParent(null, true);
                transform.localRotation = Quaternion.identity;
            }

            if (!transform.parent)
                transform.position = state._position.FromVec3();
        }
    }
}
