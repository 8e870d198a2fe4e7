/*
 * Drives one hand-posed Cinemachine camera that follows the observed Hellmet. Each LateUpdate
 * computes a single pose, writes it to the rig camera, has the brain render that pose manually,
 * and then moves the audio listener. The pose blends between two views. The far on-foot view
 * orbits at a yaw the player steps with Rotate calls. The close vehicle view sits low behind the
 * turret and follows the yaw of the Hellmet attach point. A change of target through
 * SetObservingHellmet, or a sudden jump of the target itself, becomes a timed eased travel from
 * the current focus instead of a damped pull. Shake goes through a Cinemachine impulse source and
 * listener, which Awake adds when they are absent. All timing uses unscaled time, so the camera
 * keeps moving when the time scale is zero.
 */
using Unity.Cinemachine;
using Elbevo.Game.Gameplay.Hellmet;
using Elbevo.Game.Gameplay;
using Reflex.Attributes;
using Reflex.Core;
using UnityEngine.Serialization;
using UnityEngine.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using Elbevo.Services.Interfaces;

namespace Elbevo.Game.Utils
{
    /// <summary>
    /// A higher execution order runs this LateUpdate after scripts with the default order, so
    /// targets have already moved for the frame when the pose is computed.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public class CameraManager : MonoBehaviour
    {
        /// <summary>
        /// Set by the first instance to Awake and cleared in OnDestroy; any later instance destroys
        /// its own GameObject.
        /// </summary>
        public static CameraManager Instance { get; set; }

        [Header("Ansicht zu Fuss")]
        [Tooltip("Neigung nach unten in Grad.")]
        [FormerlySerializedAs("cameraUpAngle")]
        [SerializeField] private float farPitch = 55f;
        [Tooltip("Abstand der Kamera zum Hellmet in Metern.")]
        [SerializeField] private float farDistance = 20f;
        [Tooltip("Nachlauf beim Folgen in Sekunden -- nach dieser Zeit ist der Rest vernachlaessigbar (dieselbe Bedeutung wie Cinemachines Damping).")]
        [SerializeField] private float farFollowDamping = 0.5f;
        [Tooltip("Um so viel Grad dreht Q/E (bzw. die Schultertasten) die Ansicht.")]
        [SerializeField] private float rotationStep = 45f;
        [Tooltip("Wie schnell die Drehung auf Q/E nachzieht. Hoeher = schneller.")]
        [SerializeField] private float rotationSharpness = 5f;

        [Header("Ansicht im Panzer")]
        [Tooltip("Neigung nach unten in Grad.")]
        [SerializeField] private float vehiclePitch = 20f;
        [Tooltip("Abstand der Kamera zum Blickpunkt in Metern.")]
        [SerializeField] private float vehicleDistance = 8f;
        [Tooltip("Blickpunkt so viele Meter ueber dem Hellmet. Zusammen mit Neigung und Abstand entsteht der Blick schraeg von hinten, der Panzer im unteren Bilddrittel.")]
        [SerializeField] private float vehicleFocusHeight = 1.6f;
        [Tooltip("Nachlauf beim Folgen in Sekunden.")]
        [SerializeField] private float vehicleFollowDamping = 0.3f;
        [Tooltip("Nachlauf der Drehung hinter dem Turm her in Sekunden.")]
        [SerializeField] private float vehicleYawDamping = 0.25f;

        [Header("Uebergaenge")]
        [Tooltip("Dauer des Wechsels zwischen der Ansicht zu Fuss und der im Panzer.")]
        [SerializeField] private float modeBlendTime = 0.8f;
        [Tooltip("Kuerzeste Dauer einer Fahrt zu einem anderen Hellmet (Tab, Zuschauen, Respawn).")]
        [SerializeField] private float switchTimeMin = 0.35f;
        [Tooltip("Laengste Dauer einer solchen Fahrt.")]
        [SerializeField] private float switchTimeMax = 0.8f;
        [Tooltip("Zusatzdauer pro Meter Entfernung, zwischen Min und Max begrenzt.")]
        [SerializeField] private float switchTimePerMeter = 0.006f;
        [Tooltip("Springt das beobachtete Ziel innerhalb eines Bildes weiter als so viele Meter (Respawn, Teleport), faehrt die Kamera wie bei einem Zielwechsel hin, statt zu ziehen.")]
        [SerializeField] private float teleportDistance = 8f;

        [Tooltip("Die EINE virtuelle Kamera, deren Pose dieses Skript setzt. Sie darf keine Cinemachine-Komponenten fuer Position oder Ausrichtung tragen.")]
        [FormerlySerializedAs("farCam")]
        [SerializeField] private CinemachineCamera rigCamera;
        [Tooltip("Eigenes GameObject mit der AudioListener-Komponente -- ausdruecklich NICHT das Kamera-Objekt. Bleibt das Feld leer, bleibt alles beim Alten.")]
        [SerializeField] private Transform audioListener;
        [Tooltip("Die echte Kamera mit dem CinemachineBrain. Gibt dem Listener die Blickrichtung und wird von hier aus gerendert (ManualUpdate).")]
        [SerializeField] private Transform brainCamera;
        [Tooltip("Optional -- fehlt die Referenz, wird beim Start eine mit Standardwerten geholt/angelegt (siehe EnsureImpulseSource). Feineinstellung (Kurvenform, Grunddauer) laeuft ueber ImpulseDefinition am Komponente selbst.")]
        [SerializeField] private CinemachineImpulseSource impulseSource;

        private CinemachineBrain _brain;

        // Blickobjekt und Modus.
        private byte? _currentId;
        private bool _isClose;

        // Pose -- nur LateUpdate schreibt sie auf den Rig.
        private bool _hasPose;
        private Vector3 _focus;            // die gefolgte Stelle
        private float _cameraAngle;        // Ziel-Winkel der manuellen Drehung (Grad)
        private float _farYaw;             // Blickrichtung zu Fuss
        private float _vehicleYaw;         // Blickrichtung im Panzer
        /// <summary>
        /// While false, _vehicleYaw simply mirrors _farYaw, so blending into the vehicle view
        /// causes no turn.
        /// </summary>
        private bool _vehicleYawValid;
        private float _modeProgress;       // 0 = zu Fuss, 1 = Panzer
        /// <summary>
        /// Offset of the vehicle yaw from the far yaw; the final yaw is _farYaw plus this offset
        /// scaled by the blend factor.
        /// </summary>
        private float _yawDelta;           // Abstand beider Richtungen

        // Zielwechsel als Fahrt: die Absicht wartet bis zum naechsten LateUpdate.
        private bool _switchPending;
        private bool _switching;
        private Vector3 _switchFrom;       // Der Blickpunkt am Fahrtbeginn -- von hier aus faehrt die Kamera.
        private float _switchElapsed;
        private float _switchDuration;
        private float _switchVehicleYawFrom;

        // Erkennung von Spruengen direkt am Ziel -- etwa ein Respawn auf einem anderen Spawnpunkt.
        private Vector3 _lastTargetPosition;
        private bool _hasLastTargetPosition;

        private void Awake()
        {
            if (Instance && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;

            // Runs before the rig check, so Shake still has a source even when no rig camera is
            // assigned.
            EnsureImpulseSource();

            if (!rigCamera)
            {
                Debug.LogError("[CameraManager] Keine Rig-Kamera zugewiesen -- die Spielkamera bleibt stehen.", this);
                return;
            }

            // Cinemachine-Komponenten an der Rig-Kamera wuerden die gesetzte Pose ueberschreiben.
            foreach (var c in rigCamera.GetComponents<CinemachineComponentBase>())
            {
                Debug.LogWarning($"[CameraManager] {c.GetType().Name} an der Rig-Kamera wird abgeschaltet -- die Pose setzt der CameraManager selbst.", c);
                c.enabled = false;
            }

            EnsureImpulseListener(rigCamera);

            rigCamera.BlendHint = 0;
            rigCamera.enabled = true;

            if (brainCamera && brainCamera.TryGetComponent(out _brain))
            {
                // In manual mode the brain only processes when LateUpdate calls it, which is after
                // the pose has been written; ignoring time scale matches the unscaled delta used
                // for the pose.
                _brain.UpdateMethod = CinemachineBrain.UpdateMethods.ManualUpdate;
                _brain.IgnoreTimeScale = true;
            }
            else
            {
                Debug.LogError("[CameraManager] Kein CinemachineBrain an brainCamera -- die Kamera wuerde nie gerendert.", this);
            }
        }

        private void LateUpdate()
        {
            if (!rigCamera)
            {
                return;
            }

            // Unscaled delta lets the camera keep following and blending while the game runs at
            // time scale zero.
            UpdateRig(Time.unscaledDeltaTime);

            // Reihenfolge: Pose zuerst, dann rendern, dann der Listener.
            if (_brain)
            {
                _brain.ManualUpdate();
            }

            UpdateAudioListener();
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }

            if (_brain)
            {
                // Hands the brain back to its automatic update mode, so it keeps rendering without
                // this manager.
                _brain.UpdateMethod = CinemachineBrain.UpdateMethods.SmartUpdate;
            }
        }

        public void SetObservingHellmet(byte? id, bool isClose = false)
        {
            // Returns early when neither the target nor the effective mode changes; with a null id
            // the isClose argument is ignored, so the close flag always reads false then.
            if (id == _currentId && _isClose == (id != null && isClose))
            {
                return;
            }

            // Wechsel auf ein anderes Hellmet: Die Kamera FAEHRT von der jetzigen Stelle zum neuen Blickpunkt.
            // Die Fahrt beginnt erst im naechsten LateUpdate.
            if (id != null && id != _currentId && _hasPose)
            {
                _switchPending = true;
            }

            _currentId = id;
            _isClose = id != null && isClose;
        }

        public void ClearObservingObject()
        {
            SetObservingHellmet(null);
        }

        public Camera GameCamera => brainCamera ? brainCamera.GetComponent<Camera>() : null;

        /// <summary>
        /// Only the target angle changes here; UpdateRig eases _farYaw toward it over the next
        /// frames, and the angle is never wrapped.
        /// </summary>
        public void RotateRight()
        {
            // Im Panzer bestimmt der Turm die Ansicht.
            if (!_isClose)
            {
                _cameraAngle += rotationStep;
            }
        }

        public void RotateLeft()
        {
            if (!_isClose)
            {
                _cameraAngle -= rotationStep;
            }
        }

        /// <summary>
        /// Reports the visual object's position, which is the same point the camera follows.
        /// </summary>
        public bool TryGetObservedPosition(out Vector3 position)
        {
            position = default;
            if (!TryGetTarget(out var target))
            {
                return false;
            }

            position = target.position;
            return true;
        }

        /// <summary>
        /// Erschuetterung auf dem Cinemachine-Weg. Dauer &lt;= 0 behaelt die am Komponente eingestellte.
        /// </summary>
        public void Shake(float amplitude = 1f, float duration = -1f)
        {
            if (!impulseSource)
            {
                return;
            }

            // A positive duration is written into the impulse definition and stays there for later
            // calls that leave duration at its default.
            if (duration > 0f)
            {
                impulseSource.ImpulseDefinition.ImpulseDuration = duration;
            }

            impulseSource.GenerateImpulseWithForce(amplitude);
        }

        private void UpdateRig(float deltaTime)
        {
            bool hasTarget = TryGetTarget(out Transform target);
            // Without a target the focus stays where it last was, so the camera holds still.
            Vector3 targetPosition = hasTarget ? target.position : _focus;

            // Erster Schritt: alles auf die Ausgangswerte einrasten.
            if (!_hasPose)
            {
                if (!hasTarget)
                {
                    return;
                }

                _focus = targetPosition;
                _farYaw = _cameraAngle;
                _modeProgress = _isClose ? 1f : 0f;
                _vehicleYawValid = _isClose && TryGetVehicleYaw(target, out _vehicleYaw);
                _yawDelta = _vehicleYawValid ? Mathf.DeltaAngle(_farYaw, _vehicleYaw) : 0f;
                _switchPending = false;
                _hasPose = true;
            }

            if (hasTarget)
            {
                // Springt das Ziel schlagartig, wird wie bei einem Zielwechsel hingefahren.
                bool teleported = _hasLastTargetPosition && (targetPosition - _lastTargetPosition).sqrMagnitude > teleportDistance * teleportDistance;

                // A jump during a travel that is already running does not restart it, since that
                // travel is already heading toward the moving target.
                if (_switchPending || (teleported && !_switching))
                {
                    BeginSwitch(targetPosition);
                }

                _lastTargetPosition = targetPosition;
                _hasLastTargetPosition = true;
            }
            else
            {
                // Losing the target ends any travel, and the focus stays where it is.
                _switching = false;
            }

            bool close = hasTarget && _isClose;
            // The blend advances by 1 / modeBlendTime per second, so 0.8 s gives a full change of
            // view in 0.8 s; the 0.01 floor avoids dividing by zero.
            _modeProgress = Mathf.MoveTowards(_modeProgress, close ? 1f : 0f, deltaTime / Mathf.Max(0.01f, modeBlendTime));
            // Once the view is fully on foot, the vehicle yaw is forgotten, so the next entry into
            // a vehicle starts from the turret's current direction.
            if (!close && _modeProgress <= 0f)
            {
                _vehicleYawValid = false;
            }

            // Exponential easing toward the stepped angle; with sharpness 5 at 60 fps, each frame
            // covers about 8% of the remaining gap.
            _farYaw += (_cameraAngle - _farYaw) * (1f - Mathf.Exp(-rotationSharpness * deltaTime));
            // The first reading is taken directly. During a travel the yaw is eased along the
            // shortest arc from the yaw at the travel's start. Otherwise it is damped toward the
            // turret.
            if (close && TryGetVehicleYaw(target, out float vehicleYawTarget))
            {
                if (!_vehicleYawValid)
                {
                    _vehicleYaw = vehicleYawTarget;
                    _vehicleYawValid = true;
                }
                else if (_switching)
                {
                    // Beim Zielwechsel auf dem kurzen Bogen von der bisherigen Richtung zur neuen.
                    _vehicleYaw = _switchVehicleYawFrom + Mathf.DeltaAngle(_switchVehicleYawFrom, vehicleYawTarget) * SwitchEase();
                }
                else
                {
                    _vehicleYaw += Mathf.DeltaAngle(_vehicleYaw, vehicleYawTarget) * DampFactor(vehicleYawDamping, deltaTime);
                }
            }

            if (!_vehicleYawValid)
            {
                // Solange es keine eigene Panzer-Richtung gibt, traegt die Panzer-Haelfte die zu Fuss-Richtung.
                _vehicleYaw = _farYaw;
            }

            // Shortest signed angle from the far yaw to the vehicle yaw, in the range -180 to 180.
            float targetDelta = Mathf.DeltaAngle(_farYaw, _vehicleYaw);
            if (_modeProgress <= 0f || _modeProgress >= 1f)
            {
                // At either end of the blend the offset is set directly, which also brings it back
                // into the -180 to 180 range.
                _yawDelta = targetDelta;
            }
            else
            {
                // Waehrend der Blende stetig nachfuehren, ohne Sprung ueber die 180-Grad-Grenze.
                _yawDelta += Mathf.DeltaAngle(_yawDelta, targetDelta);
            }

            // Smoothstep gives the mode blend a soft start and end.
            float t = Mathf.SmoothStep(0f, 1f, _modeProgress);
            if (_switching)
            {
                _switchElapsed += deltaTime;
                // The end point is the target's current position, so a travel lands on a target
                // that moves while the camera is under way.
                _focus = Vector3.LerpUnclamped(_switchFrom, targetPosition, SwitchEase());
                if (_switchElapsed >= _switchDuration)
                {
                    _switching = false;
                }
            }
            else if (hasTarget)
            {
                // Follow damping moves from the on-foot value toward the vehicle value as the
                // blend proceeds.
                float follow = Mathf.Lerp(farFollowDamping, vehicleFollowDamping, t);
                _focus = Vector3.Lerp(_focus, targetPosition, DampFactor(follow, deltaTime));
            }

            float yaw = _farYaw + _yawDelta * t;
            float pitch = Mathf.Lerp(farPitch, vehiclePitch, t);
            float distance = Mathf.Lerp(farDistance, vehicleDistance, t);
            float focusHeight = vehicleFocusHeight * t;

            Quaternion rotation = Quaternion.Euler(pitch, yaw, 0f);
            Vector3 focus = _focus + Vector3.up * focusHeight;
            // The camera sits distance metres back along its viewing direction; at t = 0 with
            // pitch 55 and distance 20 it is about 16.4 m above the focus.
            Vector3 position = focus - rotation * Vector3.forward * distance;
            rigCamera.transform.SetPositionAndRotation(position, rotation);
        }

        /// <summary>Beginnt einen neuen Zielwechsel: von der aktuellen Stelle zum neuen Blickpunkt.</summary>
        private void BeginSwitch(Vector3 targetPosition)
        {
            _switchFrom = _focus;
            _switchVehicleYawFrom = _vehicleYaw;
            _switchElapsed = 0f;
            float distance = Vector3.Distance(_focus, targetPosition);
            // Duration grows with distance between the limits; for example 100 m gives 0.35 + 0.6
            // = 0.95 s, clamped to 0.8 s. Max keeps the upper limit from falling below the lower
            // one.
            _switchDuration = Mathf.Clamp(switchTimeMin + distance * switchTimePerMeter, switchTimeMin, Mathf.Max(switchTimeMin, switchTimeMax));
            _switching = true;
            _switchPending = false;
        }

        /// <summary>Weiche 0-1-Kurve (Smoothstep) ueber die Dauer des Zielwechsels.</summary>
        private float SwitchEase()
        {
            // A zero duration yields 1 at once; otherwise the progress is clamped to 0 to 1 and
            // shaped as 3p² - 2p³.
            float p = _switchDuration > 0f ? Mathf.Clamp01(_switchElapsed / _switchDuration) : 1f;
            return p * p * (3f - 2f * p);
        }

        /// <summary>Frame-rateunabhaengige Verfolgung: nach <paramref name="damping"/> Sekunden ist der Rest
        /// vernachlaessigbar (dieselbe Konvention wie Cinemachines Damping).</summary>
        private static float DampFactor(float damping, float deltaTime)
        {
            if (damping <= 0f)
            {
                return 1f;
            }

            // Since 4.6 is about ln 100, about 1% of the gap is left after damping seconds at any
            // frame rate; a damping of zero or less snaps immediately.
            return 1f - Mathf.Exp(-4.6f * deltaTime / damping);
        }

        private bool TryGetTarget(out Transform target)
        {
            target = null;
            // No id, no pool, an unknown id, or an inactive Hellmet all count as having no target.
            if (!_currentId.HasValue || !ObjectPool.Instance)
            {
                return false;
            }

            if (!ObjectPool.Instance.HellmetPool.TryGetById(_currentId.Value, out var hellmet) || !hellmet || !hellmet.gameObject.activeInHierarchy)
            {
                return false;
            }

            target = hellmet.VisualObject.transform;
            return true;
        }

        /// <summary>Blickrichtung des Panzers (Vorwaerts des Anbaupunkts, horizontal) in Grad. False ohne Panzer.</summary>
        private static bool TryGetVehicleYaw(Transform target, out float yaw)
        {
            yaw = 0f;

            // Finds a vehicle only when the target sits somewhere below a VehicleScript in the
            // hierarchy.
            var vehicle = target.GetComponentInParent<VehicleScript>();
            if (!vehicle || !vehicle.VisualObject || !vehicle.VisualObject.HellmetAttachPoint)
            {
                return false;
            }

            var forward = vehicle.VisualObject.HellmetAttachPoint.transform.forward;
            forward.y = 0f;
            // An attach point that faces almost straight up or down has no usable horizontal
            // direction.
            if (forward.sqrMagnitude < 0.0001f)
            {
                return false;
            }

            // Atan2(x, z) gives Unity's yaw convention: 0 along +Z and 90 along +X.
            yaw = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
            return true;
        }

        private void UpdateAudioListener()
        {
            if (!audioListener || !brainCamera)
            {
                return;
            }

            // Listens from the observed Hellmet's position while keeping the camera's orientation,
            // and falls back to the camera's own position when nothing is observed.
            Vector3 position = TryGetObservedPosition(out Vector3 observed) ? observed : brainCamera.position;
            audioListener.SetPositionAndRotation(position, brainCamera.rotation);
        }

        /// <summary>Sorgt fuer den Impuls-Erzeuger am selben Objekt.</summary>
        private void EnsureImpulseSource()
        {
            if (impulseSource)
            {
                return;
            }

            // Uses the serialized reference first, then a source on the same object, and adds a
            // new source only when neither exists.
            if (!TryGetComponent(out impulseSource))
            {
                impulseSource = gameObject.AddComponent<CinemachineImpulseSource>();
            }
        }

        /// <summary>Haengt den Impuls-Empfaenger an die rigCamera, falls dort noch keiner ist.</summary>
        private static void EnsureImpulseListener(CinemachineCamera cam)
        {
            if (!cam)
            {
                return;
            }

            // An existing listener is kept with its own settings; the values below apply only to
            // one created here.
            if (cam.TryGetComponent(out CinemachineImpulseListener _))
            {
                return;
            }

            var listener = cam.gameObject.AddComponent<CinemachineImpulseListener>();
            listener.ApplyAfter = CinemachineCore.Stage.Noise;
            listener.ChannelMask = 1;
            listener.Gain = 1f;
            listener.UseCameraSpace = true;
            listener.SignalCombinationMode = CinemachineImpulseListener.SignalCombinationModes.Additive;
            listener.ReactionSettings = new CinemachineImpulseListener.ImpulseReaction { AmplitudeGain = 1f, FrequencyGain = 1f, Duration = 1f };
        }
    }
}
