// Stand-in for the Input System's UI input module (no Unity counterpart by this name): after each input update it
// reads the UI map of the first player's actions, as a PlayerInput linked to the UI input module hands them on, and
// sends UI Toolkit's navigation events through the driver to the focused element (the panel without focus):
// a move on a press of Navigate and again while it is held (after 0.5 s, every 0.1 s), Submit and Cancel on a press.
using UnityEngine.UIElements;

namespace UnityEngine.InputSystem
{
    internal static class UIInput
    {
        private const float RepeatDelay = 0.5f;
        private const float RepeatRate = 0.1f;

        private static NavigationMoveEvent.Direction? s_held;
        private static float s_nextMove;

        internal static void Update()
        {
            InputActionMap map = PlayerInput.all.Count > 0 ? PlayerInput.all[0].actions?.FindActionMap("UI") : null;
            if (map == null || !map.enabled)
            {
                // The module enables its actions; what is held at that moment is no press.
                map?.Enable();
                s_held = null;
                return;
            }

            Vector2 move = map["Navigate"].ReadValue<Vector2>();
            NavigationMoveEvent.Direction? direction = move.magnitude < 0.5f ? null
                : Mathf.Abs(move.x) > Mathf.Abs(move.y)
                    ? (move.x > 0f ? NavigationMoveEvent.Direction.Right : NavigationMoveEvent.Direction.Left)
                    : (move.y > 0f ? NavigationMoveEvent.Direction.Up : NavigationMoveEvent.Direction.Down);
            if (direction != s_held)
            {
                s_held = direction;
                s_nextMove = Time.unscaledTime + RepeatDelay;
                if (direction != null) Driver.Navigate(direction.Value);
            }
            else if (direction != null && Time.unscaledTime >= s_nextMove)
            {
                s_nextMove += RepeatRate;
                Driver.Navigate(direction.Value);
            }

            if (map["Submit"].WasPressedThisFrame()) Driver.Submit();
            if (map["Cancel"].WasPressedThisFrame()) Driver.Cancel();
        }
    }
}
