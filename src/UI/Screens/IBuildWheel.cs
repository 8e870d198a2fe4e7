using Elbevo.Core.ECS.Types;
using UnityEngine;

namespace Elbevo.UI.Screens
{
    /// <summary>
    /// The radial build-order menu. Only a successful Close yields a choice.
    /// </summary>
    public interface IBuildWheel
    {
        bool IsOpen { get; }
        /// <summary>Opens around a screen point, or the screen centre for null (gamepad).</summary>
        void Open(Vector2? screenAnchor);
        void Aim(Vector2 direction);
        bool Close(out BoxBuildType selection);
    }
}
