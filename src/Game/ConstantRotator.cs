/*
 * Turns its object about a local axis at a fixed number of degrees per second, independent of
 * frame rate.
 */
using UnityEngine;

namespace Elbevo.Game
{
    public class ConstantRotator : MonoBehaviour
    {
        [SerializeField] private Vector3 axis = Vector3.up;

        [Tooltip("Grad pro Sekunde.")]
        [SerializeField] private float speedDegreesPerSecond = 90.0f;

        private void Update()
        {
            transform.Rotate(axis, speedDegreesPerSecond * Time.deltaTime, Space.Self);
        }
    }
}
