/*
 * Turns Input System state into one Intent per CollectInput call. Init binds to a PlayerInput's
 * action asset and subscribes handlers. Button handlers set one-shot flags between calls, and
 * CollectInput reads the continuous values (move, look, fire, jump, vehicle top), packs them with
 * those flags and the world tick, and then clears the flags. As a result, several presses between
 * two calls count as one. On foot, movement and gamepad look are rotated by the camera's yaw,
 * while mouse look is the horizontal direction from the active hellmet to the point under the
 * cursor. Holding SwitchTask opens the build wheel and releasing it puts the chosen order into the
 * next Intent.
 */
using System;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Extensions;
using Elbevo.Core.ECS.Types;
using Elbevo.Game.Utils;
using Elbevo.UI.Screens;
using UnityEngine;
using UnityEngine.InputSystem;
using Plane = UnityEngine.Plane;

namespace Elbevo.Game
{
    public class IntentBuilder
    {
        const float WheelMouseDeadZone = 40f;   // ab wie viel Pixel Abstand die Maus den Wheel bedient
        const float WheelStickDeadZone = 0.5f;  // wie weit der Stick muss

        /// <summary>
        /// Track the right stick's magnitude per frame so GetLook can tell when the stick is
        /// springing back to center and suppress look during that return.
        /// </summary>
        private float _lastLookMagnitude;
        private float _lastLookTime;
        private float _lookReleaseUntil;
        private int _lastLookFrame = -1;
        const float LookReleaseRate = 5f;   // 1/s
        const float LookReleaseHold = 0.12f; // s
        const float LookRiseRate = 1f;      // 1/s

        private PlayerInput _input;
        private InputActionAsset _actions;
        private int _localPlayerId;
        private IBuildWheel _buildWheel;
        /// <summary>
        /// Cursor position when the wheel opened; ReadWheelDirection measures the mouse offset from
        /// here.
        /// </summary>
        private Vector2 _wheelAnchor;

        /// <summary>
        /// One-shot flags set by action callbacks and reset by ClearOneShots after every
        /// CollectInput, locked or not.
        /// </summary>
        private bool _switchHellmetPerformed;
        private bool _carryPerformed;
        private bool _destroyPerformed;
        private bool _actionPerformed;
        private bool _switchTaskPerformed;

        /// <summary>
        /// Set only when the wheel closes with a choice, and reset to 0 after each collect.
        /// </summary>
        private BoxBuildType _selectedBuildOrder;

        private const float AimPlaneHeight = 1f; // approximate gun height

        public void Init(PlayerInput input, int localPlayerId, IBuildWheel buildWheel)
        {
            _input = input;
            _actions = input.actions;
            _localPlayerId = localPlayerId;
            _buildWheel = buildWheel;
            _actions.FindActionMap("Player").Enable();

            // Removing before adding means a repeated Init on the same asset does not attach each
            // handler twice.
            UnregisterEvents();

            _actions["Destroy"].performed += DestroyPerformed;
            _actions["Carry"].performed += CarryPerformed;
            _actions["SwitchHellmet"].performed += SwitchHellmetPerformed;
            _actions["Action"].performed += ActionPerformed;
            // SwitchTask uses started and canceled rather than performed: pressing opens the wheel
            // and releasing selects from it.
            _actions["SwitchTask"].started += SwitchTaskStarted;
            _actions["SwitchTask"].canceled += SwitchTaskReleased;
            _actions["RotateCamRight"].performed += RotateCamRight;
            _actions["RotateCamLeft"].performed += RotateCamLeft;
            _actions["Menu"].performed += MenuPerformed;
        }

        public event Action MenuPressed;

        public event Action SwitchHellmetPressed;

        /// <summary>
        /// While true, CollectInput returns a zeroed intent and closes any open wheel without a
        /// choice, and camera rotation and wheel opening are ignored.
        /// </summary>
        public bool InputLocked { get; set; }

        public bool SwitchHellmetLocked { get; set; }

        public void UnregisterEvents()
        {
            // Before Init there is no asset, so there is nothing to remove.
            if (_actions == null)
            {
                return;
            }

            _actions["Destroy"].performed -= DestroyPerformed;
            _actions["Carry"].performed -= CarryPerformed;
            _actions["SwitchHellmet"].performed -= SwitchHellmetPerformed;
            _actions["Action"].performed -= ActionPerformed;
            _actions["SwitchTask"].started -= SwitchTaskStarted;
            _actions["SwitchTask"].canceled -= SwitchTaskReleased;
            _actions["RotateCamRight"].performed -= RotateCamRight;
            _actions["RotateCamLeft"].performed -= RotateCamLeft;
            _actions["Menu"].performed -= MenuPerformed;
        }

        public Intent CollectInput(Core.ECS.Entities.World world, Camera cam)
        {
            if (InputLocked)
            {
                // The wheel closes and its choice is discarded, and presses made while locked are
                // dropped so they do not fire once input unlocks.
                if (_buildWheel is { IsOpen: true })
                {
                    _buildWheel.Close(out _);
                }

                ClearOneShots();
                // Every input is zero or false, but the world tick is still stamped.
                return new Intent(world._tick, System.Numerics.Vector2.Zero, System.Numerics.Vector2.Zero, System.Numerics.Vector2.Zero, false, false, false, false, false, false, false, 0);
            }

            if (_buildWheel is { IsOpen: true })
            {
                // While open, the wheel is re-aimed on every collect from the mouse offset or the
                // stick.
                _buildWheel.Aim(ReadWheelDirection());
            }

            Vector2 stick = _input.actions["Move"].ReadValue<Vector2>();
            BaseState baseState = default;
            world.GetBaseById((byte)_localPlayerId, ref baseState);

            System.Numerics.Vector2 look = System.Numerics.Vector2.Zero;
            bool inVehicle = false;
            // An index of -1 means no active hellmet, so look stays zero and the player counts as
            // not in a vehicle.
            if (baseState._activeHellmetIndex != -1)
            {
                byte hellmetId = baseState._hellmetIds[baseState._activeHellmetIndex];
                HellmetState hellmet = default;
                world.GetHellmetById(hellmetId, ref hellmet);

                look = GetLook(world, hellmet, cam);

                // A vehicle id of 0 means the hellmet is on foot.
                inVehicle = hellmet._vehicleId != 0;
            }

            // Unter dem Deadzone-Threshold des neuen Systems muessen wir hier die Null-Eingabe
            // explizit durchreichen, sonst blieben die Bewegungswerte voriger Frames haengen.
            if (stick.sqrMagnitude < 1e-12f)
            {
                stick = Vector2.zero;
            }

            // In a vehicle the raw stick is passed through. On foot the stick is rotated by the
            // camera yaw so that stick-up means camera-forward, then y is dropped and the length
            // is clamped to 1. Example: yaw 90 with stick (0,1) gives (1,0).
            var moveInput = inVehicle
                ? new System.Numerics.Vector2(stick.x, stick.y)
                : new System.Numerics.Vector2(Vector3.Scale(
                        Quaternion.Euler(0, cam.transform.eulerAngles.y, 0) * new Vector3(stick.x, 0, stick.y),
                        new Vector3(1, 0, 1)
                    ).x,
                    Vector3.Scale(
                        Quaternion.Euler(0, cam.transform.eulerAngles.y, 0) * new Vector3(stick.x, 0, stick.y),
                        new Vector3(1, 0, 1)
                    ).z).ClampMagnitude(1f);

            float fire = _input.actions["Attack"].ReadValue<float>();
            // Analog values above 0.5 count as pressed, which turns triggers into booleans.
            var firePressed = fire > 0.5f;
            float jump = _input.actions["Jump"].ReadValue<float>();
            var jumpPressed = jump > 0.5f;

            System.Numerics.Vector2 vehicleTop = new System.Numerics.Vector2(
                _input.actions["RotateVehicleTop"].ReadValue<float>(),
                _input.actions["AimVehicleTop"].ReadValue<float>());

            var intent = new Intent(
                world._tick,
                moveInput,
                look,
                vehicleTop,
                jumpPressed,
                _carryPerformed,
                firePressed,
                _switchHellmetPerformed,
                _destroyPerformed,
                _actionPerformed,
                _switchTaskPerformed,
                _selectedBuildOrder
            );

            // Flags are cleared only after they are copied into the intent, so each press reaches
            // exactly one Intent.
            ClearOneShots();
            return intent;
        }

        private void ClearOneShots()
        {
            _switchHellmetPerformed = false;
            _carryPerformed = false;
            _destroyPerformed = false;
            _actionPerformed = false;
            _switchTaskPerformed = false;
            _selectedBuildOrder = 0;
        }


        private System.Numerics.Vector2 GetLook(Core.ECS.Entities.World world, HellmetState hellmet, Camera cam)
        {
            bool isMouse = _input.currentControlScheme == "Keyboard&Mouse";
            
            if (isMouse)
            {
                System.Numerics.Vector2 aimDir = GetMouseAimDirection(cam.ScreenPointToRay(Mouse.current.position.ReadValue()),
                    new Vector3(hellmet._position.X, hellmet._position.Y, hellmet._position.Z));
                
                // When the cursor is almost over the hellmet, zero is returned instead of
                // normalizing a near-zero vector.
                return aimDir.LengthSquared() < 1e-6f ? System.Numerics.Vector2.Zero : aimDir.Normalized();
            }
            
            Vector2 rightStick = _input.actions["Look"].ReadValue<Vector2>();

            // Der Pad-Stick geht beim Loslassen erst durch seine Dead-Zone, bevor er herunterlaeuft.
            // Also erkennen, wann der Stick zurueckkommt, und ihn dann herabfahren.
            float mag = rightStick.magnitude;
            float now = Time.unscaledTime;
            // The frame check keeps a second call in the same frame from computing a rate over a
            // tiny dt.
            if (Time.frameCount != _lastLookFrame)
            {
                float dt = Mathf.Max(now - _lastLookTime, 0.0001f);
                // Example: magnitude falling from 1.0 to 0.8 in 0.016 s gives a rate of -12.5 per
                // second, below -5, so look reads zero for the next 0.12 s; a rise faster than 1
                // per second cancels the hold.
                float rate = (mag - _lastLookMagnitude) / dt; // Aenderung in Eingaben pro Sekunde
                if (rate < -LookReleaseRate) _lookReleaseUntil = now + LookReleaseHold;       // Stick wird gerade losgelassen
                else if (rate > LookRiseRate) _lookReleaseUntil = 0f;      // drueckt wieder, Haltezeit abbrechen
                _lastLookMagnitude = mag;
                _lastLookTime = now;
                _lastLookFrame = Time.frameCount;
            }

            if (now < _lookReleaseUntil || rightStick.sqrMagnitude < 1e-12f)
            {
                return System.Numerics.Vector2.Zero;
            }

            // Gamepad look is rotated by the camera yaw just like movement and is not normalized,
            // so a partial tilt gives a shorter vector.
            Vector3 camRelative = Quaternion.Euler(0, cam.transform.eulerAngles.y, 0) * new Vector3(rightStick.x, 0, rightStick.y);
            return new System.Numerics.Vector2(camRelative.x, camRelative.z);
        }

        private void DestroyPerformed(InputAction.CallbackContext context)
        {
            _destroyPerformed = true;
        }

        private void CarryPerformed(InputAction.CallbackContext context)
        {
            _carryPerformed = true;
        }

        private void SwitchHellmetPerformed(InputAction.CallbackContext context)
        {
            if (SwitchHellmetLocked)
            {
                return;
            }

            _switchHellmetPerformed = true;

            // When locked, the flag is still set but the event is not raised, and the locked
            // collect then clears the flag.
            if (InputLocked)
            {
                return;
            }

            SwitchHellmetPressed?.Invoke();
        }

        private void ActionPerformed(InputAction.CallbackContext context)
        {
            _actionPerformed = true;
        }

        private void SwitchTaskStarted(InputAction.CallbackContext context)
        {
            if (InputLocked || _buildWheel == null)
            {
                return;
            }

            // With the mouse the wheel is centered on the cursor; on a pad null is passed for the
            // center.
            if (UsesMouse && Mouse.current != null)
            {
                _wheelAnchor = Mouse.current.position.ReadValue();
                _buildWheel.Open(_wheelAnchor);
            }
            else
            {
                _buildWheel.Open(null);
            }
        }

        public bool UsesMouse => _input.currentControlScheme == "Keyboard&Mouse";

        private void SwitchTaskReleased(InputAction.CallbackContext context)
        {
            if (_buildWheel == null || !_buildWheel.IsOpen)
            {
                return;
            }

            // Close returning false means no choice was made, so no task switch is queued.
            if (!_buildWheel.Close(out var choice))
            {
                return;
            }

            _selectedBuildOrder = choice;
            _switchTaskPerformed = true;
        }

        // Richtung fuer das Wahlmenu: Maus relativ zum Anker oder Stick (Pad).
        private Vector2 ReadWheelDirection()
        {
            if (UsesMouse)
            {
                if (Mouse.current == null)
                {
                    return Vector2.zero;
                }

                Vector2 delta = (Mouse.current.position.ReadValue() - _wheelAnchor);
                // The mouse must move 40 pixels from the anchor, and the raw pixel offset is
                // returned, not normalized.
                return delta.magnitude < WheelMouseDeadZone ? Vector2.zero : delta;
            }

            Vector2 stick = _input.actions["Look"].ReadValue<Vector2>();
            // The stick must be pushed past half its range before the wheel is aimed.
            return stick.magnitude < WheelStickDeadZone ? Vector2.zero : stick;
        }


        private void MenuPerformed(InputAction.CallbackContext context)
        {
            MenuPressed?.Invoke();
        }

        private void RotateCamRight(InputAction.CallbackContext context)
        {
            if (InputLocked)
            {
                return;
            }
            
            // Rotation goes straight to the CameraManager singleton instead of through the Intent.
            CameraManager.Instance.RotateRight();
        }

        private void RotateCamLeft(InputAction.CallbackContext context)
        {
            if (InputLocked)
            {
                return;
            }
            
            CameraManager.Instance.RotateLeft();
        }
        
        private static System.Numerics.Vector2 GetMouseAimDirection(Ray ray, Vector3 feet)
        {
            // A horizontal plane 1 unit above the hellmet's y; only the point's height matters for
            // an upward normal.
            var aimPlane = new Plane(Vector3.up, new Vector3(0, feet.y + AimPlaneHeight, 0));

            if (!aimPlane.Raycast(ray, out var enter))
            {
                // Ray parallel to or pointing away from the aim plane
                return new System.Numerics.Vector2(ray.direction.x, ray.direction.z);
            }
            Vector3 aimPoint = ray.GetPoint(enter);
            // The offset from the hellmet to the hit point in XZ. Example: hellmet at (2,0,3) and
            // hit at (5,1,7) give (3,4), which GetLook then normalizes.
            return new System.Numerics.Vector2(aimPoint.x - feet.x, aimPoint.z - feet.z);
        }
        
        public bool IsBuildWheelOpen => _buildWheel is { IsOpen: true };
    }
}
