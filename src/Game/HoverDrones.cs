/*
 * Flies a fixed set of scene transforms around a box in this object's local space. Each drone
 * picks a random target, accelerates toward it up to its own cruise speed, brakes as it nears,
 * hovers for a random time and then picks a new target. Awake builds the per-drone state once, so
 * only the transforms assigned at that point are flown. Update then advances every drone's
 * simulated local position and writes it back, with a bobbing offset and a tilt, to its transform.
 * Child renderers with one fixed name blink on a per-drone phase, and one System.Random feeds all
 * the random choices.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Elbevo.Game
{
    // Schwebende Drohnen im Hintergrund. Reine Deko.
    public class HoverDrones : MonoBehaviour
    {
        /// <summary>
        /// Only child renderers whose name matches this exactly are collected as blinking lights.
        /// </summary>
        private const string BlinkLightName = "Positionslicht";

        [Header("Drohnen")]
        [SerializeField] private Transform[] drones = new Transform[0];

        [Header("Flugraum (lokal)")]
        [Tooltip("Untergrenze. Die Hoehe bleibt unter der Spielkamera (~16 ueber dem Hellmet), sonst flogen Drohnen durchs Bild vor die Linse.")]
        [SerializeField] private Vector3 areaMin = new Vector3(-6f, 6f, -6f);
        /// <summary>
        /// Corners of the flight box in this object's local coordinates; RandomPoint lerps each
        /// axis between them, so a target always lies between the two values on every axis.
        /// </summary>
        [SerializeField] private Vector3 areaMax = new Vector3(95f, 11f, 95f);

        [Header("Flug")]
        [Tooltip("Reisegeschwindigkeit je Drohne (Meter pro Sekunde, min/max).")]
        [SerializeField] private Vector2 speed = new Vector2(4f, 8f);
        [Tooltip("Beschleunigung (Meter pro Sekunde^2).")]
        [SerializeField] private float acceleration = 3f;
        [Tooltip("Schweben am Ziel (Sekunden, min/max).")]
        [SerializeField] private Vector2 hoverTime = new Vector2(0.5f, 3f);
        [Tooltip("Hoechste Neigung in Flugrichtung (Grad) bei voller Geschwindigkeit.")]
        [SerializeField] private float maxTilt = 14f;
        [Tooltip("Wie schnell sich die Drohne in die Flugrichtung dreht (Grad pro Sekunde).")]
        [SerializeField] private float turnSpeed = 90f;
        [SerializeField] private float bobAmplitude = 0.25f;
        [SerializeField] private float bobFrequency = 0.5f;

        [Header("Positionslichter")]
        [Tooltip("An/Aus-Zyklus in Sekunden.")]
        [SerializeField] private float blinkPeriod = 1.2f;
        [Tooltip("Anteil des Zyklus, in dem das Licht an ist.")]
        [Range(0.05f, 0.95f)]
        [SerializeField] private float blinkDuty = 0.25f;

        private readonly List<Drone> _drones = new List<Drone>();

        private System.Random _random;

        /// <summary>
        /// Per-drone simulation state. Position is local to this object and excludes the bob, so
        /// bobbing never builds up in the flight path.
        /// </summary>
        private sealed class Drone
        {
            public Transform Transform;
            public Vector3 Position;
            public Vector3 Velocity;
            public Vector3 Target;

            public float CruiseSpeed;
            /// <summary>
            /// Time.time until which the wanted velocity is zero; it starts at 0, so drones fly as
            /// soon as Update begins.
            /// </summary>
            public float HoverUntil;
            public float Yaw;
            /// <summary>
            /// A value in [0,1) that shifts both the bob (by up to 10 seconds) and the blink cycle,
            /// so drones do not move or blink in step.
            /// </summary>
            public float Phase;

            public readonly List<Renderer> Lights = new List<Renderer>();
        }

        private void Awake()
        {
            // XOR-ing the instance id with the tick count gives two instances created in the same
            // tick different sequences.
            _random = new System.Random(GetInstanceID() ^ Environment.TickCount);

            foreach (Transform drone in drones)
            {
                // The Unity null check skips empty or destroyed slots in the inspector array.
                if (!drone)
                {
                    continue;
                }

                var d = new Drone
                {
                    Transform = drone,
                    Position = transform.InverseTransformPoint(drone.position),
                    CruiseSpeed = Range(speed),
                    Yaw = drone.localEulerAngles.y,
                    Phase = (float)_random.NextDouble()
                };

                // Passing true also collects lights that are inactive at startup.
                foreach (Renderer r in drone.GetComponentsInChildren<Renderer>(true))
                {
                    if (r.name == BlinkLightName)
                    {
                        d.Lights.Add(r);
                    }
                }

                d.Target = RandomPoint();
                _drones.Add(d);
            }
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            float time = Time.time;

            foreach (Drone d in _drones)
            {
                Fly(d, dt, time);
                Blink(d, time);
            }
        }

        private void Fly(Drone d, float dt, float time)
        {
            Vector3 to = d.Target - d.Position;
            float distance = to.magnitude;

            Vector3 wanted;
            // Three cases: still hovering gives zero wanted velocity; arriving within 1 m starts a
            // hover and draws a new target and speed; otherwise the drone heads for the target.
            if (time < d.HoverUntil)
            {
                wanted = Vector3.zero;
            }
            else if (distance < 1f)
            {
                d.HoverUntil = time + Range(hoverTime);
                d.Target = RandomPoint();
                d.CruiseSpeed = Range(speed);
                wanted = Vector3.zero;
            }
            else
            {
                // abbremsen, bevor das Ziel erreicht ist - v^2 = 2*a*s
                float stopping = Mathf.Sqrt(2f * acceleration * distance);
                // Example: with acceleration 3 and 6 m left, stopping is sqrt(36) = 6, so a drone
                // cruising at 8 m/s is capped at 6 m/s; at 1.5 m the cap is 3 m/s.
                wanted = (to / distance) * Mathf.Min(d.CruiseSpeed, stopping);
            }

            // Velocity changes by at most acceleration*dt per frame (3 m/s² at 0.02 s gives 0.06
            // m/s). Braking uses the same limit, and that is what the stopping-speed cap relies
            // on.
            d.Velocity = Vector3.MoveTowards(d.Velocity, wanted, acceleration * dt);
            d.Position += d.Velocity * dt;

            var horizontal = new Vector3(d.Velocity.x, 0f, d.Velocity.z);
            // Threshold 0.25 on sqrMagnitude means a horizontal speed above 0.5 m/s; below that
            // the yaw is held, so a hovering drone does not spin.
            if (horizontal.sqrMagnitude > 0.25f)
            {
                float heading = Mathf.Atan2(horizontal.x, horizontal.z) * Mathf.Rad2Deg;
                d.Yaw = Mathf.MoveTowardsAngle(d.Yaw, heading, turnSpeed * dt);
            }

            // Tilt scales with horizontal speed over speed.y. Example: 4 m/s with speed.y 8 and
            // maxTilt 14 gives 7 degrees. The Max guard keeps the divisor at or above 0.1.
            float pitch = maxTilt * Mathf.Clamp01(horizontal.magnitude / Mathf.Max(speed.y, 0.1f));
            // With bobFrequency 0.5 one bob takes 2 seconds; Phase*10 offsets each drone by up to
            // 10 seconds.
            float bob = Mathf.Sin((time + d.Phase * 10f) * bobFrequency * Mathf.PI * 2f) * bobAmplitude;

            // Position and rotation are composed with this object's transform, so moving or
            // rotating the parent moves the whole flight box.
            d.Transform.SetPositionAndRotation(
                transform.TransformPoint(d.Position + Vector3.up * bob),
                transform.rotation * Quaternion.Euler(pitch, d.Yaw, 0f));
        }

        private void Blink(Drone d, float time)
        {
            if (d.Lights.Count == 0)
            {
                return;
            }

            // Lights are on for the first blinkDuty fraction of each cycle. Example: period 1.2
            // and duty 0.25 give 0.3 s on per cycle. The period is floored at 0.05 to avoid
            // dividing by zero.
            bool on = Mathf.Repeat(time / Mathf.Max(blinkPeriod, 0.05f) + d.Phase, 1f) < blinkDuty;

            foreach (Renderer r in d.Lights)
            {
                // The renderer is written only when its state changes; the null check skips
                // renderers that were destroyed after Awake.
                if (r && r.enabled != on)
                {
                    r.enabled = on;
                }
            }
        }

        private Vector3 RandomPoint()
        {
            return new Vector3(
                Mathf.Lerp(areaMin.x, areaMax.x, (float)_random.NextDouble()),
                Mathf.Lerp(areaMin.y, areaMax.y, (float)_random.NextDouble()),
                Mathf.Lerp(areaMin.z, areaMax.z, (float)_random.NextDouble()));
        }

        private float Range(Vector2 range)
        {
            // Min and Max order the two values, so a range entered as (8, 4) still picks between 4
            // and 8.
            return Mathf.Lerp(Mathf.Min(range.x, range.y), Mathf.Max(range.x, range.y), (float)_random.NextDouble());
        }

        private void OnDrawGizmosSelected()
        {
            Gizmos.color = new Color(1f, 0.3f, 0.9f);
            Gizmos.matrix = transform.localToWorldMatrix;
            // The gizmo matrix puts the box in local space, matching how RandomPoint interprets
            // areaMin and areaMax.
            Gizmos.DrawWireCube((areaMin + areaMax) * 0.5f, areaMax - areaMin);
        }
    }
}
