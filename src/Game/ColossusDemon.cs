/*
 * Builds and drives a rigged boss character at runtime. Build collects the model's bones by name,
 * gives the model a generic-avatar Animator running the idle controller, and adds a Rig layer
 * whose aim constraint turns the head toward a moving look source. The public calls Punch,
 * PrepareHammer, WalkTo, LookAt and Place set per-arm goals, gait fields or look targets, mostly
 * through coroutines. Update chooses where to look and lets idle hands drift. LateUpdate runs
 * after the animator has posed the skeleton: it carries goals with the body, damps clip motion
 * while punching, layers gait and torso twist, then solves both arms with a two-bone IK and blends
 * finger curl.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Animations.Rigging;

namespace Elbevo.Game
{
    /// <summary>
    /// Riesiger Boss-Daemon, der mit der Hammerfaust auf die Plattform schlaegt.
    /// Baut zur Laufzeit Animator und Rig ueber sein Skelett auf. Die Arme fuehrt ein
    /// eigenes Zwei-Knochen-IK, den Kopf ein Aim-Constraint, der Gang wird prozedural
    /// ueber Huefte und Beine gelegt.
    /// </summary>
    public partial class ColossusDemon : MonoBehaviour
    {
        /// <summary>
        /// Build returns at once when this is unset. Bones are found by the names of its
        /// descendants, so a renamed bone disables whatever needs it, and a missing Root or Head
        /// aborts the build with an error.
        /// </summary>
        [Header("Modell")]
        [Tooltip("Wurzel des instanziierten Modells (enthaelt Skeleton_Demon). " +
                 "Hier landet auch der Animator.")]
        [SerializeField] private Transform model;
        /// <summary>
        /// Assigned to the Animator in Build. LateUpdate also checks whether it is set, to choose
        /// between fading clip motion and forcing the calm bones and spine back to rest.
        /// </summary>
        [Header("Leerlauf")]
        [Tooltip("Idle-Animation (Atmen, Wiegen) als Grundpose. Die Arme fuehrt das IK, den Kopf das Aim.")]
        [SerializeField] private RuntimeAnimatorController idleController;
        /// <summary>
        /// Amplitude of three slow sines in UpdateIdleArm. The x and z offsets use the full value;
        /// y is scaled by 0.6, so at the default the hand rises and falls by up to 0.72 m.
        /// </summary>
        [Tooltip("So weit treiben die Haende im Leerlauf (Meter).")]
        [SerializeField] private float handDrift = 1.2f;
        /// <summary>
        /// Centre of the idle fist value, which UpdateIdleArm wobbles by ±0.12. It is also the end
        /// value of the return move after a punch.
        /// </summary>
        [Tooltip("Lockere, halb geschlossene Hand im Leerlauf (0 = offen, 1 = Faust).")]
        [SerializeField] private float idleFist = 0.3f;
        /// <summary>
        /// x and y are the lower and upper bounds passed to Random.Range in PickGaze to schedule
        /// the next gaze point.
        /// </summary>
        [Tooltip("Ohne Blickziel sieht er sich um: neuer Blickpunkt alle x..y Sekunden.")]
        [SerializeField] private Vector2 gazeInterval = new Vector2(2.5f, 6f);
        /// <summary>
        /// Aim weight targeted while looking around freely. A LookAt target uses 1 and the punch
        /// focus uses 0.7.
        /// </summary>
        [SerializeField] private float gazeWeight = 0.75f;
        /// <summary>
        /// PickGaze places the point x..y metres along the heading and up to ±z metres sideways, at
        /// the height gazeFloor.
        /// </summary>
        [Tooltip("Blickpunkte vor dem Daemon: Abstand min, Abstand max, seitlich +-, Meter.")]
        [SerializeField] private Vector3 gazeArea = new Vector3(14f, 34f, 16f);
        /// <summary>
        /// PickGaze replaces the model's y with this value, so gaze points ignore the idle bob of
        /// the model.
        /// </summary>
        [Tooltip("Welthoehe der Spielflaeche -- dorthin schaut er beim Umsehen.")]
        [SerializeField] private float gazeFloor;
        [Header("Blick")]
        [SerializeField] private float lookWeightSpeed = 2f;
        /// <summary>
        /// Read only in BuildAim as the symmetric limits of the head constraint, so changes after
        /// Build have no effect.
        /// </summary>
        [Tooltip("So weit darf der Kopf vom Ruhezustand abweichen (Grad)."),
         SerializeField] private float headLimit = 75f;
        /// <summary>
        /// Update lowers the look point so that the line from the head to it never drops more than
        /// this angle below horizontal.
        /// </summary>
        [Tooltip("Hoechstens so weit schaut er unter die Waagrechte (Grad) -- steiler wirkte " +
                 "wie Smartphone-Nacken. Seitlich bleibt der Blick frei."),
         SerializeField] private float maxLookDown = 15f;
        /// <summary>
        /// Speed used with MoveTowards for _lookPoint: a jump of 28 m to a new target takes 2 s at
        /// the default.
        /// </summary>
        [Tooltip("Wie schnell das Blickziel zum neuen Ziel gleitet (m/s)."),
         SerializeField] private float lookFollowSpeed = 14f;
        /// <summary>
        /// Curled writes these angles as the absolute X euler of the rest rotation of non-thumb
        /// joints: x for the first segment, y for the second.
        /// </summary>
        [Header("Finger")]
        [Tooltip("Geschlossene Faust: Beugung der Fingerglieder um X (Grad, absolut): Grundglied, " +
                 "Mittelglied. Die Ruhepose ist je Finger und Hand verschieden stark vorgebeugt " +
                 "(rechts mehr) -- absolut werden beide Faeuste gleich.")]
        [SerializeField] private Vector2 fistCurl = new Vector2(88f, 95f);
        /// <summary>
        /// For the thumb, Curled adds these degrees to the rest X euler instead of replacing it.
        /// </summary>
        [Tooltip("Daumen bei geschlossener Faust: zusaetzliche Beugung um X (Grad), Grund- und " +
                 "Endglied.")]
        [SerializeField] private Vector2 thumbCurl = new Vector2(20f, 35f);
        /// <summary>
        /// PunchRoutine adds this straight up to the planned impact wrist position to get the
        /// windup point.
        /// </summary>
        [Header("Schlag")]
        [Tooltip("Ausholen: so weit hebt sich das Handgelenk ueber seine Aufschlagstelle (Meter) " +
                 "-- der Arm geht nur nach vorn etwas hoch, in derselben Armebene wie beim Schlag. " +
                 "Mit 8 m stand die Faust vor dem Gesicht.")]
        [SerializeField] private float windupLift = 5.5f;
        /// <summary>
        /// Subtracted along the flat direction from the shoulder to the hit. At the default of zero
        /// the windup point lies directly above the impact wrist.
        /// </summary>
        [Tooltip("Ausholen: so weit nimmt er die Faust dabei zum Koerper zurueck (Meter, waagrecht).")]
        [SerializeField] private float windupBack;
        /// <summary>
        /// Together with strikeTime this gives StrikeLead, which Punch also uses to size the window
        /// in which the head looks at the hit.
        /// </summary>
        [SerializeField] private float windupTime = 1.1f;
        [SerializeField] private float strikeTime = 0.16f;
        /// <summary>
        /// Pause after Impacted fires, before the arm returns. It also extends the head-focus
        /// window in Punch.
        /// </summary>
        [SerializeField] private float holdTime = 0.35f;
        /// <summary>
        /// Duration of the ease-out move back to the idle goal, during which the fist opens to
        /// idleFist and the elbow pole returns to rest.
        /// </summary>
        [SerializeField] private float returnTime = 1.3f;
        /// <summary>
        /// Used in Solve inside PlanHammer: the wrist is offset by this distance against the
        /// downward direction perpendicular to the forearm.
        /// </summary>
        [Header("Hammerfaust")]
        [Tooltip("Geschlagen wird mit der Kleinfingerseite (Daumen oben), Handgelenk gerade. " +
                 "Abstand Faustachse -> Kleinfingerkante (Meter): so weit liegt das Handgelenk " +
                 "ueber der Platte.")]
        [SerializeField] private float hammerDrop = 4.6f;
        /// <summary>
        /// Used in Solve: the wrist lies this far back from the contact point along the forearm
        /// direction.
        /// </summary>
        [Tooltip("So weit liegt die Faustmitte vor dem Handgelenk entlang des Unterarms (Meter).")]
        [SerializeField] private float hammerReach = 3.5f;
        /// <summary>
        /// Mirror flips y and z for the left arm (Side -1). The value is stored in arm.Torso;
        /// Update sums both arms' torso values into _twist.
        /// </summary>
        [Header("Oberkoerper beim Schlag")]
        [Tooltip("Ausholen, Grad im Modellraum, fuer die rechte Hand (links gespiegelt): x < 0 " +
                 "zuruecklehnen, y Schlagschulter nach hinten drehen, z Schlagschulter heben.")]
        [SerializeField] private Vector3 torsoWindup = new Vector3(-4f, 5f, 5f);
        /// <summary>
        /// Also read by ImpactShoulder to predict where the shoulder will be at impact before the
        /// lean has happened.
        /// </summary>
        [Tooltip("Zuschlagen: x > 0 vorbeugen, y < 0 Schlagschulter nach vorn, z < 0 Schlagschulter senken.")]
        [SerializeField] private Vector3 torsoStrike = new Vector3(8f, -8f, -4f);
        /// <summary>
        /// Slerp factor toward the walking direction. It is multiplied by _gait, so it applies only
        /// in full mid-walk and fades at start and end.
        /// </summary>
        [Header("Gehen")]
        [Tooltip("Beim Gehen dreht er sich so weit in Laufrichtung (0 = Gesicht zur Plattform, " +
                 "1 = ganz in Laufrichtung).")]
        [SerializeField] private float walkFacing = 0.4f;
        /// <summary>
        /// Added to the path radius as walkBulge * sin(pi * shape): zero at both stations, the full
        /// value halfway.
        /// </summary>
        [Tooltip("Der Weg buchtet zwischen den Stationen so weit nach aussen (Meter) -- " +
                 "an den Plattformecken kaemen Brust und innere Hand sonst ueber die Spielflaeche.")]
        [SerializeField] private float walkBulge = 4f;
        /// <summary>
        /// Scaled by _gait and by 1 - |cos(phase)|, so the drop is deepest each time the cosine of
        /// the gait phase crosses zero.
        /// </summary>
        [Tooltip("So weit sackt die Huefte beim Auftreten ab (Meter).")]
        [SerializeField] private float stepDrop = 0.7f;
        /// <summary>
        /// Scaled by _gait * cos(phase) along the model's flat right axis, swinging from one side
        /// to the other once per gait cycle.
        /// </summary>
        [Tooltip("So weit schwingt die Huefte zum Standbein (Meter).")]
        [SerializeField] private float stepSway = 0.9f;
        /// <summary>
        /// ApplyGait rotates the thigh by -x * sine and bends the shin by y only while its cosine
        /// term is positive.
        /// </summary>
        [Tooltip("Oberschenkel schwingen +- x Grad, das Knie beugt sich beim Vorschwingen um y Grad.")]
        [SerializeField] private Vector2 legSwing = new Vector2(20f, 35f);
        /// <summary>
        /// ApplyGait turns the hips by this times sine about world up and turns the chest, when
        /// found, by -1.5 times it.
        /// </summary>
        [Tooltip("Die Huefte dreht mit dem Schritt (Grad), der Oberkoerper dreht zur Haelfte zurueck.")]
        [SerializeField] private float hipTurn = 6f;
        /// <summary>
        /// UpdateIdleArm offsets the hands along the flat forward axis by this value times _gait
        /// and the gait sine, with opposite sign per side.
        /// </summary>
        [Tooltip("Die Arme pendeln gegen die Beine (Meter).")]
        [SerializeField] private float armSwing = 2.5f;

        /// <summary>
        /// Name to transform for every descendant of the model, including inactive ones. When names
        /// repeat, the last one visited wins.
        /// </summary>
        private readonly Dictionary<string, Transform> _bones = new Dictionary<string, Transform>();
        private Arm _left;
        private Arm _right;
        private Transform _head;
        private Transform _spine;
        private Transform _chest;
        private Quaternion _spineRest;
        private Transform _hips;
        private Vector3 _hipsRest;
        /// <summary>
        /// World-space rotation rebuilt each Update from both arms' torso eulers. LateUpdate
        /// applies it to the spine, and ImpactShoulder removes it from the current shoulder offset.
        /// </summary>
        private Quaternion _twist = Quaternion.identity;
        // Knochen, deren Clip-Bewegung beim Schlagen zur Ruhepose ausgeblendet wird.
        private static readonly string[] CalmBones =
            { "Hips", "Spine", "Spine1", "LeftShoulder", "RightShoulder" };
        /// <summary>
        /// The order is relied on elsewhere: indices 0 and 1 are the left thigh and shin, 2 and 3
        /// the right ones. WalkRoutine and ApplyGait use these indices.
        /// </summary>
        private static readonly string[] LegBones =
            { "LeftUpLeg", "LeftLeg", "RightUpLeg", "RightLeg" };
        /// <summary>
        /// Parallel to _calmRest: a missing name adds to neither list, so index i in both lists
        /// refers to the same bone.
        /// </summary>
        private readonly List<Transform> _calmBones = new List<Transform>();
        private readonly List<Quaternion> _calmRest = new List<Quaternion>();
        /// <summary>
        /// Blend from 0 to 1 between the animated pose and the rest pose of the calm bones and hips
        /// position.
        /// </summary>
        private float _calm;
        private MultiAimConstraint _aim;
        private Transform _lookSource;
        /// <summary>
        /// Smoothed look position that _lookSource follows. It moves toward the wanted point at
        /// lookFollowSpeed.
        /// </summary>
        private Vector3 _lookPoint;
        private Transform _lookTarget;
        private float _lookWeight;
        private Vector3 _gazePoint;
        /// <summary>
        /// Time of the next random gaze pick. Setting it to 0 forces a new pick on the next Update
        /// that has no target or focus.
        /// </summary>
        private float _nextGaze;
        private Vector3 _focus;
        /// <summary>
        /// End time of the punch focus. The initial -1 lies before any Time.time, so there is no
        /// focus until Punch sets it.
        /// </summary>
        private float _focusUntil = -1f;
        private readonly Transform[] _legs = new Transform[4];
        private readonly Quaternion[] _legRest = new Quaternion[4];
        /// <summary>
        /// Set only at the end of a successful Build and cleared in OnDestroy. Update, LateUpdate,
        /// WalkTo and PrepareHammer check it.
        /// </summary>
        private bool _ready;
        private Vector3 _moveDir = Vector3.forward;
        private Coroutine _walk;
        private Vector3 _walkCenter;
        /// <summary>
        /// _gait is 0 when standing and 1 at full walk. _gaitPhase counts gait cycles; one cycle
        /// covers two steps.
        /// </summary>
        private float _gait;
        private float _gaitPhase;
        /// <summary>
        /// Body pose seen by the previous Carry, so that a move or turn of the transform can be
        /// applied to the hand goals.
        /// </summary>
        private Vector3 _lastPosition;
        private Quaternion _lastRotation = Quaternion.identity;

        /// <summary>
        /// Parallel to AxisNames. Each pair (0,1), (2,3), (4,5) is one axis with both signs, so i /
        /// 2 identifies the axis.
        /// </summary>
        private static readonly Vector3[] Axes =
            { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };

        private static readonly MultiAimConstraintData.Axis[] AxisNames =
            { MultiAimConstraintData.Axis.X, MultiAimConstraintData.Axis.X_NEG,
              MultiAimConstraintData.Axis.Y, MultiAimConstraintData.Axis.Y_NEG,
              MultiAimConstraintData.Axis.Z, MultiAimConstraintData.Axis.Z_NEG };

        /// <summary>Ein Arm: die IK-Ziele, die Startsuche, die Eigenposen.</summary>
        private sealed class Arm
        {
            /// <summary>
            /// Set only when the upper arm, forearm, hand, middle, index and pinky bones are all
            /// found. Invalid arms are skipped by the IK, idle and punch code.
            /// </summary>
            public bool Valid;
            public Transform Upper;
            public Transform Lower;
            public Transform Hand;
            public float UpperLength;
            public float LowerLength;
            /// <summary>
            /// Inverse of the bone's rest frame expressed in its own local space.
            /// LookRotation(worldDirection, worldBend) * UpperFrame gives a world rotation whose
            /// bone points along worldDirection.
            /// </summary>
            public Quaternion UpperFrame;
            public Quaternion LowerFrame;
            /// <summary>
            /// Rest elbow direction in ChestFrame space, so a return to rest follows the chest as
            /// it moves.
            /// </summary>
            public Vector3 RestPole;
            public Vector3 RestHand;
            public Vector3 RestShoulder;
            /// <summary>
            /// Side is +1 for the right arm and -1 for the left; it mirrors torso lean and arm
            /// swing. Phase offsets the idle sines.
            /// </summary>
            public float Side;
            public float Phase;
            // Was aktuell geloest wird.
            public Vector3 Desired;
            /// <summary>
            /// The pole blends from PoleFrom to either PoleTo or the rest pole, depending on
            /// PoleToRest, by PoleT; CurrentPole computes the blend.
            /// </summary>
            public Vector3 PoleFrom;
            public Vector3 PoleTo;
            /// <summary>
            /// Elbow side from the last solve. It stays zero until the first SolveArm, which
            /// disables the fallback for goals on the shoulder line.
            /// </summary>
            public Vector3 LastSide;
            /// <summary>
            /// Torso lean in model-space euler degrees contributed by this arm's punch.
            /// </summary>
            public Vector3 Torso;
            /// <summary>
            /// 0 gives the rest finger pose and 1 the fist. ApplyFingers uses it as the Slerp
            /// factor.
            /// </summary>
            public float Fist;
            /// <summary>
            /// Non-null while a punch runs on this arm. It pauses idle updates and makes LateUpdate
            /// fade out the clip motion.
            /// </summary>
            public Coroutine Routine;
            public Transform Middle1;
            /// <summary>
            /// Unit direction from the wrist to the middle finger base, and from index base to
            /// pinky base, both in hand space. PlanHammer uses them to orient the fist.
            /// </summary>
            public Vector3 FingerLocal;
            public Vector3 AcrossLocal;
            /// <summary>
            /// Hand rotation relative to the forearm, applied after the forearm in every SolveArm.
            /// </summary>
            public Quaternion HandLocal = Quaternion.identity;
            public bool PoleToRest = true;
            public float PoleT = 1f;
            /// <summary>
            /// The four lists are parallel: one entry per finger whose first and second segments
            /// were both found, in the order Index, Middle, Pinky, Thumb.
            /// </summary>
            public readonly List<Transform> Fingers1 = new List<Transform>();
            public readonly List<Transform> Fingers2 = new List<Transform>();
            public readonly List<Quaternion> Rest1 = new List<Quaternion>();
            public readonly List<Quaternion> Rest2 = new List<Quaternion>();
            public readonly List<Quaternion> Fist1 = new List<Quaternion>();
            public readonly List<Quaternion> Fist2 = new List<Quaternion>();
        }

        /// <summary>Die Faust schlaegt auf (Aufschlagpunkt, rechte Hand).</summary>
        public event Action<Vector3, bool> Impacted;
        /// <summary>Auftritt: der Boden unter dem Fuss antwortet mit Staub.</summary>
        public event Action<Vector3, float> Stepped;

        public bool IsReady => _ready;
        /// <summary>Zeit vom Schlagbeginn bis zum Aufschlag: Ausholen + Zuschlagen.</summary>
        public float StrikeLead => windupTime + strikeTime;
        /// <summary>
        /// True while WalkRoutine runs; WalkRoutine clears _walk when it reaches the target.
        /// </summary>
        public bool IsWalking => _walk != null;
        /// <summary>Die rechte Seite des Modells.</summary>
        public Vector3 Right => model ? model.right : transform.right;

        private void Awake()
        {
            // Building in Awake means the rig exists before other components' Start calls.
            Build();
        }

        private void Build()
        {
            // An early return leaves _ready false, so Update and LateUpdate do nothing and WalkTo
            // just places the body.
            if (!model)
            {
                return;
            }

            // The loop variable shadows the component's transform property inside this loop only;
            // after the loop, transform again means this object.
            foreach (var transform in model.GetComponentsInChildren<Transform>(true))
            {
                _bones[transform.name] = transform;
            }

            // Root is needed for the avatar and Head for the aim constraint. The other bones are
            // optional, and each feature that needs one checks for it.
            if (!_bones.TryGetValue("Root", out var root) ||
                !_bones.TryGetValue("Head", out _head))
            {
                Debug.LogError("[ColossusDemon] Skelett nicht gefunden (Root/Head).", this);
                return;
            }

            // _spineRest is used by LateUpdate when no idle controller is set, to reset the spine
            // before adding the twist.
            if (_bones.TryGetValue("Spine", out _spine))
            {
                _spineRest = _spine.localRotation;
            }

            _bones.TryGetValue("Spine1", out _chest);

            // Rest rotations are taken here, before the Animator is added, so they come from the
            // model's pose as loaded.
            foreach (var name in CalmBones)
            {
                if (_bones.TryGetValue(name, out var bone))
                {
                    _calmBones.Add(bone);
                    _calmRest.Add(bone.localRotation);
                }
            }

            if (_bones.TryGetValue("Hips", out _hips))
            {
                _hipsRest = _hips.localPosition;
            }

            // A missing leg bone leaves its slot null; WalkRoutine and ApplyGait check each slot
            // before use.
            for (var i = 0; i < LegBones.Length; i++)
            {
                if (_bones.TryGetValue(LegBones[i], out _legs[i]))
                {
                    _legRest[i] = _legs[i].localRotation;
                }
            }

            // Seeding the previous pose keeps the first Carry from moving the hand goals.
            _lastPosition = transform.position;
            _lastRotation = transform.rotation;

            // Phases 0 and 2.1 keep the two hands' idle drift and fist wobble out of step.
            _left = BuildArm("Left", -1f, 0f);
            _right = BuildArm("Right", 1f, 2.1f);

            // The avatar is generated from the Root bone. Root motion is off so the clip cannot
            // move the transform that WalkTo and Place set, and AlwaysAnimate keeps posing the
            // skeleton when it is off screen.
            var animator = model.GetComponent<Animator>();
            if (!animator)
            {
                animator = model.gameObject.AddComponent<Animator>();
            }

            animator.avatar = AvatarBuilder.BuildGenericAvatar(model.gameObject, root.name);
            animator.applyRootMotion = false;
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            animator.runtimeAnimatorController = idleController;

            // The rig holds only the head aim. Arms, legs and spine are posed by hand in
            // LateUpdate.
            var rigObject = new GameObject("Rig");
            rigObject.transform.SetParent(model, false);
            var rig = rigObject.AddComponent<Rig>();
            BuildAim(rigObject.transform);

            var rigBuilder = model.gameObject.AddComponent<RigBuilder>();
            rigBuilder.layers.Add(new RigLayer(rig, true));
            // Build is called explicitly because the RigBuilder and layer are added at runtime.
            rigBuilder.Build();
            _ready = true;
        }

        // MARK: Arm

        private Arm BuildArm(string side, float sign, float phase)
        {
            // Returned arms with Valid false are still non-null, so callers test Valid rather than
            // null.
            var arm = new Arm { Side = sign, Phase = phase };
            if (!_bones.TryGetValue(side + "Arm", out arm.Upper) ||
                !_bones.TryGetValue(side + "Forearm", out arm.Lower) ||
                !_bones.TryGetValue(side + "Hand", out arm.Hand))
            {
                return arm;
            }

            // A finger is used only when both of its segments exist, and the fist rotations are
            // fixed here from the rest pose.
            foreach (var finger in new[] { "Index", "Middle", "Pinky", "Thumb" })
            {
                if (_bones.TryGetValue(side + "Hand" + finger + "1", out var first) &&
                    _bones.TryGetValue(side + "Hand" + finger + "2", out var second))
                {
                    arm.Fingers1.Add(first);
                    arm.Fingers2.Add(second);
                    arm.Rest1.Add(first.localRotation);
                    arm.Rest2.Add(second.localRotation);
                    arm.Fist1.Add(Curled(first.localRotation, finger == "Thumb", thumbCurl.x, fistCurl.x));
                    arm.Fist2.Add(Curled(second.localRotation, finger == "Thumb", thumbCurl.y, fistCurl.y));
                    if (finger == "Middle")
                    {
                        arm.Middle1 = first;
                    }
                }
            }

            // Mittelfingerrichtung und Querachse (Zeigefinger -> Kleinfinger) im Handraum.
            if (!arm.Middle1 ||
                !_bones.TryGetValue(side + "HandIndex1", out var indexFinger) ||
                !_bones.TryGetValue(side + "HandPinky1", out var pinkyFinger))
            {
                return arm;
            }

            // These directions are taken from the rest pose. PlanHammer later lines them up with
            // the forearm and with world down.
            arm.FingerLocal = arm.Hand.InverseTransformPoint(arm.Middle1.position).normalized;
            arm.AcrossLocal = (arm.Hand.InverseTransformPoint(pinkyFinger.position) -
                               arm.Hand.InverseTransformPoint(indexFinger.position)).normalized;

            var shoulder = arm.Upper.position;
            var elbow = arm.Lower.position;
            var wristCentre = arm.Hand.position;
            // Segment lengths come from the rest pose and stay fixed; the IK keeps the elbow at
            // exactly these distances.
            arm.UpperLength = Vector3.Distance(shoulder, elbow);
            arm.LowerLength = Vector3.Distance(elbow, wristCentre);

            // Armebene aus der Ruhepose; liegt der Arm gestreckt, hilft die Modellvorderseite.
            var normal = Vector3.Cross(elbow - shoulder, wristCentre - elbow);
            if (normal.sqrMagnitude < 0.000001f)
            {
                normal = Vector3.Cross(elbow - shoulder, model.forward);
            }

            normal.Normalize();
            // The same normal serves as the up vector for both bones, matching the bend axis that
            // SolveArm later passes to LookRotation.
            arm.UpperFrame = Quaternion.Inverse(Quaternion.LookRotation(
                arm.Upper.InverseTransformDirection(elbow - shoulder),
                arm.Upper.InverseTransformDirection(normal)));
            arm.LowerFrame = Quaternion.Inverse(Quaternion.LookRotation(
                arm.Lower.InverseTransformDirection(wristCentre - elbow),
                arm.Lower.InverseTransformDirection(normal)));

            // Elbow offset projected off the shoulder-to-wrist line: the side the elbow bends
            // toward at rest.
            var elbowPole = elbow - shoulder;
            var reach = (wristCentre - shoulder).normalized;
            var restPole = Vector3.ProjectOnPlane(elbowPole, reach).normalized;
            arm.RestPole = ChestFrame.InverseTransformDirection(restPole);
            arm.RestHand = model.InverseTransformPoint(wristCentre);
            arm.RestShoulder = model.InverseTransformPoint(shoulder);
            // Hand goals start at the rest wrist, so the first solve reproduces the rest pose.
            arm.Desired = wristCentre;
            arm.PoleFrom = arm.PoleTo = restPole;
            arm.Valid = true;

            // Startlage der Hand: ein Probeschlag vor und unter die Schulter.
            var outward = Flat(model.right) * sign;
            var across = Flat(model.forward);
            arm.HandLocal = PlanHammer(arm, shoulder - outward * 3.7f +
                                            Vector3.down * 10f + across * 11.7f,
                shoulder, out _, out _);
            return arm;
        }

        /// <summary>
        /// Falls back to the model root when no Spine1 bone exists.
        /// </summary>
        private Transform ChestFrame => _chest ? _chest : model;

        /// <summary>Spiegelt y und z fuer die linke Hand.</summary>
        private static Vector3 Mirror(Vector3 euler, float side) =>
            new Vector3(euler.x, euler.y * side, euler.z * side);

        /// <summary>Ruhestelle der Hand im Leerlauf, mit der Schulter mitgefuehrt.</summary>
        private Vector3 IdleGoal(Arm arm) => model.TransformPoint(arm.RestHand) +
                                             arm.Upper.position -
                                             model.TransformPoint(arm.RestShoulder);

        /// <summary>
        /// A vertical input projects to zero and stays zero after normalizing, so callers get a
        /// zero vector rather than an error.
        /// </summary>
        private static Vector3 Flat(Vector3 direction) =>
            Vector3.ProjectOnPlane(direction, Vector3.up).normalized;

        /// <summary>
        /// Picks the bone-local signed axis most aligned with a world direction. With skipAxisOf
        /// set, both signs of that axis are skipped; for example, aim index 4 (Z) skips indices 4
        /// and 5.
        /// </summary>
        private static MultiAimConstraintData.Axis BestAxis(Transform bone, Vector3 world, out int index,
            int skipAxisOf = -1)
        {
            index = 0;
            var best = -2f;
            for (var i = 0; i < Axes.Length; i++)
            {
                if (skipAxisOf >= 0 && i / 2 == skipAxisOf / 2)
                {
                    continue;
                }

                var alignment = Vector3.Dot(bone.TransformDirection(Axes[i]).normalized,
                    world.normalized);
                if (alignment > best)
                {
                    best = alignment;
                    index = i;
                }
            }

            return AxisNames[index];
        }

        // MARK: Blick

        /// <summary>Kopf-Aim im Rig: der Kopf folgt _lookSource, hoechstens headLimit Grad.</summary>
        private void BuildAim(Transform rig)
        {
            // The look source is a child of this object, not of the head, so it moves with the
            // body while Update sets its position each frame.
            _lookSource = new GameObject("LookSource").transform;
            _lookSource.SetParent(transform, false);
            _lookPoint = _head.position + model.forward * 20f;
            _lookSource.position = _lookPoint;

            var aimObject = new GameObject("HeadAim");
            aimObject.transform.SetParent(rig, false);
            _aim = aimObject.AddComponent<MultiAimConstraint>();
            _aim.data.constrainedObject = _head;
            // The aim axis is the local head axis closest to model forward; the up axis is the
            // closest one to model up among the other two axes.
            _aim.data.aimAxis = BestAxis(_head, model.forward, out int aimIndex);
            _aim.data.upAxis = BestAxis(_head, model.up, out _, aimIndex);
            var sources = new WeightedTransformArray();
            sources.Add(new WeightedTransform(_lookSource, 1f));
            _aim.data.sourceObjects = sources;
            _aim.data.limits = new Vector2(-headLimit, headLimit);
            // The constraint starts off. Update fades the weight in through _lookWeight.
            _aim.weight = 0f;
        }

        /// <summary>Neues Blickziel (null = frei umsehen).</summary>
        public void LookAt(Transform target)
        {
            // When the head is barely aiming, the look point jumps to 20 m in front of the head,
            // so the new target is approached from straight ahead instead of from an old point.
            _lookTarget = target;
            if (target && _lookWeight < 0.01f)
            {
                _lookPoint = _head.position + model.forward * 20f;
            }
        }

        // MARK: Schlaege

        /// <summary>
        /// Plant die Handlage fuer einen kommenden Schlag schon im Voraus, etwa waehrend
        /// des Gehens.
        /// </summary>
        public void PrepareHammer(Vector3 hitPoint, bool rightHand)
        {
            // Only the hand rotation is planned; wrist and pole are discarded. SolveArm applies
            // HandLocal every frame, so the idle hand turns into the hammer grip before the punch
            // starts.
            var arm = rightHand ? _right : _left;
            if (!_ready || arm == null || !arm.Valid)
            {
                return;
            }

            arm.HandLocal = PlanHammer(arm, hitPoint, ImpactShoulder(arm), out _, out _);
        }

        /// <summary>
        /// Schwerer Schlag mit der Hammerfaust in die Platte: ausholen, zuruecklehnen,
        /// dann auf den Punkt zuschlagen, kurz halten und zurueck in den Leerlauf.
        /// </summary>
        public void Punch(Vector3 hitPoint, bool rightHand)
        {
            // Punch has no _ready check; an unbuilt or invalid arm is stopped later in Run.
            var arm = rightHand ? _right : _left;
            if (arm == null || IsWalking)
            {
                // Die Station waehrend des Ganges ist PrepareHammer vorbehalten.
                return;
            }

            // Blick auf die Schlagstelle, bis der Schlag sitzt.
            _focus = hitPoint + Vector3.up * 8f;
            _focusUntil = Time.time + StrikeLead + holdTime + 0.3f;

            // Run stops any punch already on this arm, so a new call restarts from the current
            // goal.
            Run(arm, PunchRoutine(arm, hitPoint, rightHand));
        }

        /// <summary>Sofortiges Setzen (erste Station / Reset).</summary>
        public void Place(Vector3 position, Quaternion rotation)
        {
            // A jump also moves the hand goals: the next Carry applies the change in position and
            // rotation to them.
            transform.SetPositionAndRotation(position, rotation);
        }

        /// <summary>
        /// Geht auf einem Bogen um die Mitte zur naechsten Station; die Huefte antwortet
        /// mit einem Gang (Absacken, Schwung, Drehung).
        /// </summary>
        public void WalkTo(Vector3 position, Quaternion rotation, float duration,
            float stepTime, Vector3 around)
        {
            // Without a rig the walk degrades to an instant placement.
            if (!_ready)
            {
                Place(position, rotation);
                return;
            }

            if (_walk != null)
            {
                StopCoroutine(_walk);
            }

            // A running walk is replaced, and the new one starts from the current position.
            // Duration and step time are kept at 0.1 s or more, which keeps the divisions below
            // finite.
            _walk = StartCoroutine(WalkRoutine(position, rotation, Mathf.Max(duration, 0.1f),
                Mathf.Max(stepTime, 0.1f), around));
        }

        private void Run(Arm arm, IEnumerator routine)
        {
            if (arm == null || !arm.Valid)
            {
                return;
            }

            if (arm.Routine != null)
            {
                StopCoroutine(arm.Routine);
            }

            arm.Routine = StartCoroutine(routine);
        }

        private IEnumerator WalkRoutine(Vector3 target, Quaternion targetRotation,
            float duration, float stepTime, Vector3 around)
        {
            // Only the ground plane matters for the arc: heights are blended separately from
            // startPosition.y to target.y.
            around.y = 0f;
            _walkCenter = around;
            var startPosition = transform.position;
            var startRotation = transform.rotation;
            // Der Weg laeuft auf einem Bogen um die Mitte, nicht geradeaus zur Ziel-Station.
            var startOffset = startPosition - around;
            var endOffset = target - around;
            var startAngle = Mathf.Atan2(startOffset.z, startOffset.x);
            // DeltaAngle returns the shortest signed difference, so the arc goes the short way
            // round. A start at 0° and a target at 270° give a sweep of -90°.
            var sweep = Mathf.DeltaAngle(startAngle * Mathf.Rad2Deg, Mathf.Atan2(endOffset.z, endOffset.x) * Mathf.Rad2Deg)
                        * Mathf.Deg2Rad;
            float startRadius = new Vector2(startOffset.x, startOffset.z).magnitude;
            float endRadius = new Vector2(endOffset.x, endOffset.z).magnitude;
            // Ausrichtung am Start und am Ziel relativ zum Blick auf die Mitte.
            var startStance = Quaternion.Inverse(FacingCenter(startPosition)) * startRotation;
            var endStance = Quaternion.Inverse(FacingCenter(target)) * targetRotation;
            // Acceleration time: one step, but at most half the duration, so acceleration and
            // deceleration never overlap.
            var ramp = Mathf.Min(stepTime, duration * 0.5f);
            var travelled = startPosition;
            var t = 0f;
            _nextGaze = 0f;
            while (t < duration)
            {
                t = Mathf.Min(t + Time.deltaTime, duration);
                float shape = Progress(t, duration, ramp);
                var angle = startAngle + sweep * shape;
                var radius = Mathf.Lerp(startRadius, endRadius, shape) +
                             walkBulge * Mathf.Sin(Mathf.PI * shape);
                var position = around + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) *
                               radius;
                position.y = Mathf.Lerp(startPosition.y, target.y, shape);
                // Laufrichtung aus dem letzten Schritt.
                var step = position - travelled;
                step.y = 0f;
                if (step.sqrMagnitude > 0.00000001f)
                {
                    _moveDir = step.normalized;
                }

                travelled = position;
                // Gait weight rises over the ramp and falls over the last ramp. With duration 4
                // and stepTime 1 (ramp 1), t = 0.5 gives SmoothStep(0.5) = 0.5.
                _gait = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(Mathf.Min(t, duration - t) / ramp));
                var before = _gaitPhase;
                // One gait cycle per two steps. The -0.25 offset starts the sine at -1 and the
                // cosine at 0 when t is 0.
                _gaitPhase = t / (2f * stepTime) - 0.25f;
                // Auftreffen: der Fuss, der jetzt aufsetzt (Standbein je Halb-Schritt).
                if (Mathf.FloorToInt(before * 2f - 0.5f) !=
                    Mathf.FloorToInt(_gaitPhase * 2f - 0.5f) && t > 0.1f)
                {
                    // The first half of each cycle reports the left shin, the second half the
                    // right. The shin's first child gives the foot position, and _gait gives the
                    // strength.
                    var down = Mathf.Repeat(_gaitPhase, 1f) < 0.5f
                        ? _legs[1] : _legs[3];
                    if (down && down.childCount > 0)
                    {
                        Stepped?.Invoke(down.GetChild(0).position, _gait);
                    }
                }
                // Ausrichtung zur Mitte, zwischen Start- und Zielversatz gemischt.
                var offset = FacingCenter(position) *
                    Quaternion.Slerp(startStance, endStance, shape);
                // Im Gang dreht er sich teilweise in Laufrichtung.
                var walking = Quaternion.LookRotation(_moveDir, Vector3.up);
                // The arc and partial turn are written straight to the transform; Carry then moves
                // the hand goals along in LateUpdate.
                transform.SetPositionAndRotation(position,
                    Quaternion.Slerp(offset, walking, walkFacing * _gait));
                yield return null;
            }

            // The final pose is set exactly. _nextGaze = 0 picks a fresh gaze from the new
            // station, and clearing _walk makes IsWalking false.
            transform.SetPositionAndRotation(target, targetRotation);
            _gait = 0f;
            _nextGaze = 0f;
            _walk = null;
        }

        /// <summary>
        /// When the position lies on the centre, the current rotation is kept, because LookRotation
        /// of a zero vector has no defined direction.
        /// </summary>
        private Quaternion FacingCenter(Vector3 position)
        {
            var toCenter = _walkCenter - position;
            toCenter.y = 0f;
            return toCenter.sqrMagnitude > 0.000001f
                ? Quaternion.LookRotation(toCenter, Vector3.up)
                : transform.rotation;
        }

        /// <summary>
        /// Constant acceleration over ramp, constant speed, then mirrored deceleration; the pieces
        /// meet and end at 1. With duration 4 and ramp 1, cruise is 1/3, so t = 1 gives 1/6, t = 2
        /// gives 0.5 and t = 4 gives 1.
        /// </summary>
        private static float Progress(float t, float duration, float ramp)
        {
            float cruise = 1f / Mathf.Max(duration - ramp, 0.001f);
            if (t < ramp)
            {
                return 0.5f * cruise / ramp * t * t; // Anfahren
            }

            if (t > duration - ramp)
            {
                float remaining = duration - t; // Auslaufen
                return 1f - 0.5f * cruise / ramp * remaining * remaining;
            }

            return 0.5f * cruise * ramp + cruise * (t - ramp);
        }

        /// <summary>
        /// Windup, strike, hold and return run in sequence on one arm. Impacted fires between
        /// strike and hold, and clearing Routine at the end hands the arm back to the idle code.
        /// </summary>
        private IEnumerator PunchRoutine(Arm arm, Vector3 hit, bool right)
        {
            // The windup starts from wherever the idle code last left the goal, so there is no
            // jump.
            var idleGoal = arm.Desired;
            var outward = Flat(model.right) * arm.Side;

            // Ausholen: ueber die Aufschlagstelle heben und etwas zum Koerper zuruecknehmen.
            PlanHammer(arm, hit, ImpactShoulder(arm), out var wristGoal, out var pole);
            var across = Flat(hit - arm.Upper.position);
            var prepared = wristGoal + Vector3.up * windupLift - across * windupBack;
            // Im weiten Bogen ausholen: die Hand schwingt von ihrer Ruhestelle seitlich
            // nach aussen und kommt dann auf die Ausholstelle zu.
            var via = Vector3.Lerp(idleGoal, prepared, 0.5f) + outward * 3f;
            // The fist closes from its current value to 1. The torso blends to the mirrored windup
            // lean, and the pole blends to the planned elbow direction.
            yield return Move(arm, idleGoal, prepared, windupTime, arm.Fist, 1f, true,
                Mirror(torsoWindup, arm.Side), via, pole);

            // Nach dem Ausholen neu planen: die Schulter steht jetzt anders.
            PlanHammer(arm, hit, ImpactShoulder(arm), out var strikeGoal, out pole);
            // This Move uses ease-in (raw squared), so the fist speeds up into the hit; at the
            // defaults it lasts 0.16 s. The torso blends on to the strike lean.
            yield return Move(arm, prepared, strikeGoal, strikeTime, 1f, 1f, false,
                Mirror(torsoStrike, arm.Side), null, pole);
            // Reports the requested hit point, not the contact point that PlanHammer may have
            // shifted along the heading.
            Impacted?.Invoke(hit, right);
            yield return new WaitForSeconds(holdTime);

            // The return targets IdleGoal as of this moment. The fist opens to idleFist, the torso
            // lean goes back to zero, and the pole blends back to the chest-relative rest
            // direction.
            yield return Move(arm, strikeGoal, IdleGoal(arm), returnTime, 1f, idleFist, true,
                Vector3.zero, null, null, true);
            arm.Routine = null;
        }

        /// <summary>Die Schulterlage im Treffermoment (in der lebenden Modellhaltung).</summary>
        private Vector3 ImpactShoulder(Arm arm)
        {
            // Removes the current _twist from the shoulder offset around the spine, then applies
            // the strike lean, converted from model space to world by conjugating with the model
            // rotation. The result is where the shoulder will be at impact.
            var pivot = _spine ? _spine.position : model.position;
            var local = Quaternion.Inverse(_twist) * (arm.Upper.position - pivot);
            var strikeLean = model.rotation * Quaternion.Euler(Mirror(torsoStrike, arm.Side)) *
                         Quaternion.Inverse(model.rotation);
            return pivot + strikeLean * local;
        }

        // MARK: Hammerfaust

        /// <summary>
        /// Handgelenk und Ellenbogenrichtung fuer einen Hammerschlag auf den Punkt; liefert
        /// die Handlage relativ zum Unterarm.
        /// </summary>
        private Quaternion PlanHammer(Arm arm, Vector3 hit, Vector3 shoulder,
            out Vector3 wrist, out Vector3 pole)
        {
            // Den Aufschlagpunkt entlang der Schlagrichtung verschieben, bis der Arm ihn
            // erreicht.
            var heading = Flat(hit - shoulder);
            var contact = hit;
            var angle = -1f;
            // Tries the shifts in order and stops at the first one where some forearm tilt below
            // 40° makes the upper arm fit exactly.
            foreach (var shift in ContactShifts)
            {
                contact = hit + heading * shift;
                angle = WristAngle();
                if (angle >= 0f)
                {
                    break;
                }
            }

            // When no shift works, the tilt between 0 and 30° in 0.5° steps with the smallest
            // upper-arm length error wins, at the unshifted hit point.
            if (angle < 0f)
            {
                // Gar nichts trifft genau: nahest gelegenes als bestes Ergebnis halten.
                contact = hit;
                angle = 0f;
                for (var step = 0f; step <= 30f; step += 0.5f)
                {
                    if (Mathf.Abs(Residual(step)) < Mathf.Abs(Residual(angle)))
                    {
                        angle = step;
                    }
                }
            }

            Solve(angle, out wrist, out var elbow);
            var handVector = wrist - shoulder;
            var handDir = handVector.normalized;
            // Elbow direction is the solved elbow position projected off the shoulder-wrist line.
            pole = Vector3.ProjectOnPlane(elbow - shoulder, handDir);
            // Zeigt der Ellenbogen nicht genug nach unten und zum Koerper, die Ersatzrichtung nehmen.
            var downBack = Vector3.ProjectOnPlane(Vector3.down - heading * 0.5f, handDir);
            var belowDir = downBack.normalized;
            // A dot product below 0.2 means the elbow points more than about 78° away from
            // down-and-back.
            if (pole.sqrMagnitude < 0.0001f ||
                Vector3.Dot(pole.normalized, belowDir) < 0.2f)
            {
                pole = belowDir;
            }
            else
            {
                pole.Normalize();
            }

            // The elbow is re-derived on the IK circle, using the same construction SolveArm uses,
            // so the predicted forearm rotation matches the one applied later.
            var elbowPoint = ElbowOnCircle(shoulder, wrist, arm.UpperLength,
                arm.LowerLength, pole, out var elbowSide);
            var forearm = wrist - elbowPoint;
            var lowerAxis = forearm.normalized;
            var across = Vector3.Cross(elbowSide, handVector.normalized);
            across.Normalize();
            // Predicted world rotation of the forearm at impact, built like the one SolveArm
            // builds.
            var lowerWorld = Quaternion.LookRotation(lowerAxis, across) * arm.LowerFrame;

            // Hammerfaust: Finger entlang des Unterarms, Kleinfingerseite nach unten.
            var fistWorld = Quaternion.LookRotation(lowerAxis,
                    Vector3.ProjectOnPlane(Vector3.down, lowerAxis)) *
                Quaternion.Inverse(Quaternion.LookRotation(arm.FingerLocal, arm.AcrossLocal));

            // Hand rotation relative to the forearm; SolveArm multiplies it onto the live forearm
            // rotation.
            return Quaternion.Inverse(lowerWorld) * fistWorld;

            // Handgelenk und Ellenbogen, wenn der Unterarm um den Winkel unter die
            // Waagrechte geneigt ist.
            void Solve(float degrees, out Vector3 solvedWrist, out Vector3 solvedElbow)
            {
                var radians = degrees * Mathf.Deg2Rad;
                var direction = (heading * Mathf.Cos(radians) +
                                 Vector3.down * Mathf.Sin(radians)).normalized;
                var downward = Vector3.ProjectOnPlane(Vector3.down, direction).normalized;
                solvedWrist = contact - direction * hammerReach - downward * hammerDrop;
                solvedElbow = solvedWrist - direction * arm.LowerLength;
            }

            // Abweichung der Schulterdistanz des Ellenbogens von der Oberarmlaenge (Meter).
            float Residual(float degrees)
            {
                Solve(degrees, out _, out var reached);
                return Vector3.Distance(reached, shoulder) - arm.UpperLength;
            }

            // Kleinster Winkel unter 40 Grad, bei dem der Oberarm genau passt (-1 = keiner).
            float WristAngle()
            {
                const float stride = 0.5f;
                for (var degrees = 0f; degrees < 40f; degrees += stride)
                {
                    if (Residual(degrees) * Residual(degrees + stride) > 0f)
                    {
                        continue;
                    }

                    var low = degrees;
                    var high = degrees + stride;
                    for (var iteration = 0; iteration < 12; iteration++)
                    {
                        var middle = (low + high) * 0.5f;
                        if (Residual(low) * Residual(middle) <= 0f)
                        {
                            high = middle;
                        }
                        else
                        {
                            low = middle;
                        }
                    }

                    return (low + high) * 0.5f;
                }

                return -1f;
            }
        }

        // Versatz des Aufschlagpunkts entlang der Schlagrichtung (Meter), abwechselnd
        // weiter und naeher.
        private static readonly float[] ContactShifts =
            { 0f, 0.6f, -0.6f, 1.2f, -1.2f, 1.8f, -1.8f, 2.4f, -2.4f };

        /// <summary>
        /// Ellenbogenpunkt auf dem Kreis um die Linie Schulter-Handgelenk, zur bevorzugten
        /// Seite hin.
        /// </summary>
        private static Vector3 ElbowOnCircle(Vector3 shoulder, Vector3 wrist, float upper,
            float lower, Vector3 preferred, out Vector3 side)
        {
            var reach = wrist - shoulder;
            var direction = reach.normalized;
            var distance = Mathf.Clamp(reach.magnitude, Mathf.Abs(upper - lower) + 0.001f,
                upper + lower - 0.001f);
            var along = (upper * upper - lower * lower + distance * distance) / (2f * distance);
            var radius = Mathf.Sqrt(Mathf.Max(upper * upper - along * along, 0f));
            side = Vector3.ProjectOnPlane(preferred, direction).normalized;
            return shoulder + direction * along + side * radius;
        }

        // MARK: Halten

        /// <summary>Aktuelle Ellenbogenrichtung, zwischen Start und Ziel gemischt.</summary>
        private Vector3 CurrentPole(Arm arm)
        {
            var goal = arm.PoleToRest
                ? ChestFrame.TransformDirection(arm.RestPole)
                : arm.PoleTo;
            return Vector3.Slerp(arm.PoleFrom, goal, arm.PoleT);
        }

        /// <summary>
        /// Eases the goal from a to b, either straight or through via. The fist blends linearly and
        /// the torso and pole use the same easing. easeOut uses 1-(1-r)², otherwise r². The last
        /// iteration reaches raw = 1, so torso and pole arrive exactly; Desired is then set to b.
        /// </summary>
        private IEnumerator Move(Arm arm, Vector3 a, Vector3 b, float duration, float fistFrom,
            float fistTo, bool easeOut, Vector3? torso = null, Vector3? via = default,
            Vector3? pole = null, bool poleToRest = false)
        {
            var torsoFrom = arm.Torso;
            var t = 0f;
            // The pole blend restarts from the current blended pole, so a new move does not jump.
            // Without a pole or rest request, the previous blend stays as it is.
            if (pole.HasValue || poleToRest)
            {
                arm.PoleFrom = CurrentPole(arm);
                arm.PoleTo = pole ?? arm.PoleFrom;
                arm.PoleToRest = poleToRest;
                arm.PoleT = 0f;
            }
            while (t < duration)
            {
                t += Time.deltaTime;
                var raw = Mathf.Clamp01(t / Mathf.Max(duration, 0.001f));
                var eased = easeOut ? 1f - (1f - raw) * (1f - raw) : raw * raw;
                // Mit Zwischenpunkt als quadratische Kurve, sonst geradlinig.
                arm.Desired = via.HasValue
                    ? Vector3.Lerp(Vector3.Lerp(a, via.Value, eased), Vector3.Lerp(via.Value, b, eased), eased)
                    : Vector3.Lerp(a, b, eased);
                arm.Fist = Mathf.Lerp(fistFrom, fistTo, raw);
                if (torso.HasValue)
                {
                    arm.Torso = Vector3.Lerp(torsoFrom, torso.Value, eased);
                }
                if (pole.HasValue || poleToRest)
                {
                    arm.PoleT = eased;
                }
                yield return null;
            }

            arm.Desired = b;
            if (pole.HasValue || poleToRest)
            {
                arm.PoleT = 1f;
            }
        }

        // MARK: Frame

        private void Update()
        {
            if (!_ready)
            {
                return;
            }

            // Rumpfdrehung beider Arme zusammen, im Modellraum.
            var bodyTorso = _left.Torso + _right.Torso;
            _twist = model.rotation * Quaternion.Euler(bodyTorso) *
                     Quaternion.Inverse(model.rotation);

            Vector3 want;
            float weight;
            // Priority: an explicit look target at full weight, then the punch focus at 0.7, then
            // random gazing at gazeWeight.
            if (_lookTarget)
            {
                want = _lookTarget.position;
                weight = 1f;
            }
            else if (Time.time < _focusUntil)
            {
                want = _focus;
                weight = 0.7f;
            }
            else
            {
                if (Time.time >= _nextGaze)
                {
                    PickGaze();
                }

                want = _gazePoint;
                weight = gazeWeight;
            }

            // The lowest allowed height grows with horizontal distance. With 15° and 20 m, the
            // point may lie at most about 5.36 m below the head.
            var toTarget = want - _head.position;
            var horizontal = new Vector2(toTarget.x, toTarget.z).magnitude;
            var lowest = _head.position.y - Mathf.Tan(maxLookDown * Mathf.Deg2Rad) * horizontal;
            if (-toTarget.y > _head.position.y - lowest)
            {
                want.y = lowest;
            }

            _lookPoint = Vector3.MoveTowards(_lookPoint, want,
                lookFollowSpeed * Time.deltaTime);
            _lookSource.position = _lookPoint;
            _lookWeight =
                Mathf.MoveTowards(_lookWeight, weight, lookWeightSpeed * Time.deltaTime);
            // SmoothStep eases the constraint in and out at both ends of the linear _lookWeight
            // ramp.
            _aim.weight = Mathf.SmoothStep(0f, 1f, _lookWeight);

            // Idle arms only set goals here. The IK is solved in LateUpdate, after the animator
            // has posed the shoulders.
            UpdateIdleArm(_left);
            UpdateIdleArm(_right);
        }

        private void PickGaze()
        {
            // While walking, the gaze heads toward the walk centre from the model position; when
            // standing, along the model's flat forward direction.
            var heading = IsWalking
                ? FacingCenter(model.position) * Vector3.forward
                : Vector3.ProjectOnPlane(model.forward, Vector3.up).normalized;
            var sideways = Vector3.Cross(Vector3.up, heading);
            var origin = model.position;
            // Auf die Weltflaeche bringen, nicht nur auf die Hoehe: beim Warten huepft das
            // Modell mit der Atemkurve, ein Blickpunkt auf der Huepfhoehe wanderte mit ihr
            // auf und ab.
            origin.y = gazeFloor;
            _gazePoint = origin + heading *
                         UnityEngine.Random.Range(gazeArea.x, gazeArea.y) +
                         sideways * UnityEngine.Random.Range(-gazeArea.z, gazeArea.z);
            _nextGaze = Time.time + UnityEngine.Random.Range(gazeInterval.x, gazeInterval.y);
        }

        /// <summary>
        /// Arms that are punching are left to their routine. Otherwise the goal eases toward the
        /// rest hand plus drift and walk swing.
        /// </summary>
        private void UpdateIdleArm(Arm arm)
        {
            if (!arm.Valid || arm.Routine != null)
            {
                return;
            }

            var t = Time.time;
            var drift = new Vector3(Mathf.Sin(t * 0.37f + arm.Phase),
                Mathf.Sin(t * 0.53f + arm.Phase * 1.7f) * 0.6f,
                Mathf.Sin(t * 0.29f + arm.Phase * 0.6f)) * handDrift;
            // Im Gang pendeln die Haende gegen die Beine.
            var swing = Flat(model.forward) *
                        (armSwing * _gait * Mathf.Sin(Mathf.PI * 2f * _gaitPhase) * arm.Side);
            var goal = IdleGoal(arm) + drift + swing;
            // Frame-rate independent smoothing: at 60 fps the factor is 1 - e^(-2.5/60), about
            // 0.041 per frame.
            arm.Desired = Vector3.Lerp(arm.Desired, goal,
                1f - Mathf.Exp(-2.5f * Time.deltaTime));
            var rest = idleFist + 0.12f * Mathf.Sin(t * 0.45f + arm.Phase);
            // The fist moves at one unit per second toward a target between idleFist - 0.12 and
            // idleFist + 0.12.
            arm.Fist = Mathf.MoveTowards(arm.Fist, rest, Time.deltaTime);
        }

        private void LateUpdate()
        {
            if (!_ready)
            {
                return;
            }

            // Carry runs first so the goals already match this frame's body pose before the IK
            // uses them.
            Carry();

            // Beim Schlagen die Clip-Bewegung von Brust, Huefte und Schultern zur
            // Ruhepose ausblenden.
            var busy = _left.Routine != null || _right.Routine != null;
            // Calm rises at 1.6 per second and falls at 0.6. Clip motion fades out within about
            // 0.6 s of a punch starting and returns over about 1.7 s after both arms finish. The
            // fade only happens with an idle controller assigned. Without one, nothing rewrites
            // these bones each frame, so they go fully back to rest and the gait does not add up.
            _calm = Mathf.MoveTowards(_calm, busy ? 1f : 0f, Time.deltaTime * (busy ? 1.6f : 0.6f));
            // The SmoothStep of _calm is used as a Slerp and Lerp factor toward the rest pose.
            var weight = idleController ? Mathf.SmoothStep(0f, 1f, _calm) : 1f;
            if (weight > 0f)
            {
                for (var i = 0; i < _calmBones.Count; i++)
                {
                    _calmBones[i].localRotation =
                        Quaternion.Slerp(_calmBones[i].localRotation, _calmRest[i], weight);
                }

                if (_hips)
                {
                    _hips.localPosition =
                        Vector3.Lerp(_hips.localPosition, _hipsRest, weight);
                }
            }

            // The gait is layered after the calm blend, on the bones as they now stand.
            ApplyGait();

            // The twist is applied after the gait, so the shoulders, and with them the IK start
            // points, include the punch lean.
            if (_spine)
            {
                // Die Rumpfdrehung der Schlaege auf die Wirbelsaeule legen.
                if (!idleController)
                {
                    _spine.localRotation = _spineRest;
                }
                _spine.rotation = _twist * _spine.rotation;
            }

            // Arms are solved after the spine and gait, since each solve reads the current
            // shoulder position; the fingers follow their hands.
            SolveArm(_left);
            SolveArm(_right);
            ApplyFingers(_left);
            ApplyFingers(_right);
        }

        /// <summary>
        /// Bewegung des Koerpers seit dem letzten Bild auf die Handziele uebertragen:
        /// sie wandern und drehen mit ihm.
        /// </summary>
        private void Carry()
        {
            // Does nothing when the body has not moved, so goals set this frame by coroutines are
            // used as they are.
            var position = transform.position;
            var rotation = transform.rotation;
            if (position == _lastPosition && rotation == _lastRotation)
            {
                return;
            }

            var turn = rotation * Quaternion.Inverse(_lastRotation);
            void CarryArm(Arm arm)
            {
                if (arm == null || !arm.Valid)
                {
                    return;
                }

                // Rotates each goal about the old body position by the change in rotation, then
                // moves it to the new position. Pole directions are turned only, since they are
                // directions.
                arm.Desired = position + turn * (arm.Desired - _lastPosition);
                arm.PoleFrom = turn * arm.PoleFrom;
                arm.PoleTo = turn * arm.PoleTo;
                arm.LastSide = turn * arm.LastSide;
            }

            CarryArm(_left);
            CarryArm(_right);
            _lastPosition = position;
            _lastRotation = rotation;
        }

        /// <summary>Der Gang im Bild: die Huefte sackt beim Auftreten, schwingt und dreht, die Beine pendeln.</summary>
        private void ApplyGait()
        {
            // Resetting the legs to rest every frame overrides clip motion on them and keeps the
            // gait rotations from adding up across frames.
            for (var i = 0; i < _legs.Length; i++)
            {
                if (_legs[i])
                {
                    _legs[i].localRotation = _legRest[i];
                }
            }

            if (_gait <= 0f || _hips == null)
            {
                return;
            }

            // The sine drives fore-aft leg swing and hip turn; the cosine drives the sideways
            // sway, hip drop and knee bend.
            float angle = Mathf.PI * 2f * _gaitPhase;
            var sine = Mathf.Sin(angle); // Vor-/Rueckschwung, Links/Rechts
            var swing = Mathf.Cos(angle); // je Schritt ein Wechsel
            var side = Flat(model.right);
            // Die Huefte sackt beim Auftreten ab und schwingt zum Standbein.
            _hips.position += Vector3.up * (-stepDrop * _gait * (1f - Mathf.Abs(swing))) +
                              side * (stepSway * _gait * swing);
            _hips.rotation = Quaternion.AngleAxis(hipTurn * _gait * sine, Vector3.up) *
                             _hips.rotation;
            if (_chest)
            {
                // Der Schulterteil zieht gegen die Huefte: ein Koerper dreht nicht als Stuck.
                _chest.rotation = Quaternion.AngleAxis(-1.5f * hipTurn * _gait * sine,
                    Vector3.up) * _chest.rotation;
            }

            // Schwingachse quer zur Laufrichtung.
            var axis = Vector3.Cross(Vector3.up, _moveDir);
            void Swing(Transform thigh, Transform shin, float forward, float bend)
            {
                if (thigh)
                {
                    thigh.rotation = Quaternion.AngleAxis(-legSwing.x * _gait * forward,
                        axis) * thigh.rotation;
                }

                if (shin)
                {
                    shin.rotation = Quaternion.AngleAxis(legSwing.y * _gait * bend,
                        axis) * shin.rotation;
                }
            }

            // Links fliegt, rechts setzt auf - und umgekehrt.
            Swing(_legs[0], _legs[1], sine, Mathf.Max(0f, swing));
            Swing(_legs[2], _legs[3], -sine, Mathf.Max(0f, -swing));
        }

        /// <summary>
        /// Two-bone IK toward Desired. The elbow lies on the circle of reachable positions, on the
        /// side of the current pole, and each bone is aimed with its rest frame.
        /// </summary>
        private void SolveArm(Arm arm)
        {
            if (!arm.Valid)
            {
                return;
            }

            var upper = arm.Upper.position;
            var goal = arm.Desired;
            var pole = CurrentPole(arm);
            var toGoal = (goal - upper).normalized;
            var side = Vector3.ProjectOnPlane(pole.normalized, toGoal);
            // A projected pole shorter than 0.3 means it lies within about 17.5° of the goal line.
            // It is then blended toward the previous elbow side, fully so as the length nears
            // zero.
            if (side.sqrMagnitude < 0.09f && arm.LastSide != Vector3.zero)
            {
                // Ziellinie durch die Schulter: die alte Ellenbogenseite halten, sonst
                // faellt der Arm um.
                pole = Vector3.Lerp(arm.LastSide, side.normalized, side.magnitude / 0.3f);
            }

            var elbow = ElbowOnCircle(upper, goal, arm.UpperLength, arm.LowerLength,
                pole, out var chosen);
            arm.LastSide = chosen;

            var bend = Vector3.Cross(chosen, toGoal);
            // Degenerate bend axis or zero forearm length: the bones keep their current pose for
            // this frame.
            if (bend.sqrMagnitude < 0.000001f || (goal - elbow).sqrMagnitude < 0.000001f)
            {
                return;
            }

            bend.Normalize();
            arm.Upper.rotation = Quaternion.LookRotation(elbow - upper, bend) * arm.UpperFrame;
            arm.Lower.rotation = Quaternion.LookRotation(goal - elbow, bend) * arm.LowerFrame;
            // HandLocal comes from PlanHammer, so the hand keeps its planned grip however the
            // forearm turns.
            arm.Hand.rotation = arm.Lower.rotation * arm.HandLocal;
        }

        private void ApplyFingers(Arm arm)
        {
            if (arm == null || arm.Fingers1.Count == 0)
            {
                return;
            }

            // Each finger's two segments blend between the rest and fist rotations stored in
            // BuildArm, using arm.Fist as the factor.
            for (var i = 0; i < arm.Fingers1.Count; i++)
            {
                arm.Fingers1[i].localRotation = Quaternion.Slerp(arm.Rest1[i], arm.Fist1[i], arm.Fist);
                arm.Fingers2[i].localRotation = Quaternion.Slerp(arm.Rest2[i], arm.Fist2[i], arm.Fist);
            }
        }

        /// <summary>
        /// Non-thumb joints get an absolute X euler, so both fists close to the same angle whatever
        /// the rest pose; the thumb adds to its rest angle. Y and Z eulers are kept.
        /// </summary>
        private static Quaternion Curled(Quaternion rest, bool thumb, float thumbAdd,
            float fingerAngle)
        {
            var euler = rest.eulerAngles;
            euler.x = thumb ? euler.x + thumbAdd : fingerAngle;
            return Quaternion.Euler(euler);
        }

        private void OnDestroy()
        {
            // Clearing the flag stops Update and LateUpdate from posing bones during teardown.
            _ready = false;
        }
    }
}
