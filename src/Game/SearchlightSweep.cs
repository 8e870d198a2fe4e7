/*
 * Runs a patrol drone on a random timetable: after a first delay it flies one straight pass across
 * the map centre, stays hidden for a random pause, and then repeats. Awake loads the scene's
 * height map, adds an optional rotor AudioSource to the drone and builds any missing cone and quad
 * meshes. Update waits for _nextStart and calls Begin, which picks the duration, phase and
 * direction of the pass. Each frame after that, Update derives the drone position and beam target
 * from the pass progress and hands them to Place, which aims every part. SetVisible shows or hides
 * all parts together at the start and end of each pass.
 */
using System;
using Elbevo.Core.Maps;
using UnityEngine;

namespace Elbevo.Game
{
	/// Patrouillen-Drohne mit Suchscheinwerfer, die nach einem zufaelligen Fahrplan
	/// quer ueber die Karte fliegt. Der Lichtfleck am Boden wird anhand der
	/// Hoehenkarte ueber Daechern ausgeblendet.
	public class SearchlightSweep : MonoBehaviour
	{
		[Header("Fahrplan")]
		[SerializeField] private Vector2 firstDelay = new Vector2(40, 90);
		/// <summary>
		/// Seconds from the end of one pass to the start of the next.
		/// </summary>
		[SerializeField] private Vector2 pause = new Vector2(90, 180);
		[Tooltip("Dauer eines Ueberflugs (Sekunden, min/max).")]
		[SerializeField] private Vector2 duration = new Vector2(26, 36);

		[Header("Flug")]
		[SerializeField] private Vector3 center = new Vector3(44.5f, 0, 44.5f);
		[Tooltip("Halbe Breite der Spielflaeche, ueber die der Lichtpunkt streift.")]
		[SerializeField] private float sweepRadius = 36;
		[Tooltip("Flughoehe ueber dem Dach -- hoeher als die Spielkamera, sonst flog " +
		"die Drohne durchs Bild.")]
		[SerializeField] private float altitude = 34;
		[Tooltip("Wie weit die Drohne vor dem Lichtpunkt fliegt (schraeger Strahl).")]
		[SerializeField] private float lead = 14;

		[Tooltip("Halber Oeffnungswinkel von Strahl und Fleck (Grad). Eng halten: mit 11 " +
		"Grad fuellte der Fleck fast das ganze Bild der Spielkamera und wusch den Boden " +
		"grau aus.")]
		[SerializeField] private float beamAngle = 6.5f;
		[SerializeField] private Color spotColor = new Color(0.9f, 0.94f, 1f);

		[Header("Teile")]
		[SerializeField] private Transform drone;
		[SerializeField] private Renderer beam;
		[SerializeField] private Renderer pool;
		[SerializeField] private Renderer[] strobesRed = Array.Empty<Renderer>();
		[SerializeField] private Renderer[] strobesBlue = Array.Empty<Renderer>();

		[Header("Sound")]
		[Tooltip("Rotoren in Schleife, raeumlich an der Drohne. Leer = stumm.")]
		[SerializeField] private AudioClip rotorLoop;
		[SerializeField] private UnityEngine.Audio.AudioMixerGroup output;
		[Range(0, 1)]
		[SerializeField] private float volume = 0.7f;

		/// <summary>
		/// Peak intensity of the spot light; Place multiplies it by the hover fade.
		/// </summary>
		[SerializeField] private float spotIntensity = 2500;

		private System.Random _random;
		private MaterialPropertyBlock _block;
		private Light _spot;
		private AudioSource _audio;
		/// <summary>
		/// Height map indexed [x, z]. It stays null when MapCatalog cannot build the scene's map,
		/// and OverRoof then never dims the pool.
		/// </summary>
		private byte[,] _collision;
		/// <summary>
		/// True during a pass; Update only checks _nextStart while this is false.
		/// </summary>
		private bool _active;
		private float _startTime;
		private float _length;
		private float _nextStart;
		/// <summary>
		/// End points of the straight flight path, set by Begin to 110 units on either side of
		/// center.
		/// </summary>
		private Vector3 _entry;
		private Vector3 _exit;
		/// <summary>
		/// Random start angle of the figure-eight sweep, so that successive passes trace different
		/// parts of it.
		/// </summary>
		private float _phase;

		private static readonly int IntensityId = Shader.PropertyToID("_Intensity");

		private void Awake()
		{
			// Seeding with both the instance ID and the tick count gives several drones in one
			// scene different timetables.
			_random = new System.Random(GetInstanceID() ^ Environment.TickCount);
			_block = new MaterialPropertyBlock();
			if (MapCatalog.TryBuild(gameObject.scene.name, out MapData map))
			{
				_collision = map.HeightMap;
			}

			// The source is added to the drone object, so the 3D sound moves with it. Without a
			// clip or a drone, _audio stays null and every audio call is skipped.
			if (rotorLoop && drone)
			{
				_audio = drone.gameObject.AddComponent<AudioSource>();
				_audio.clip = rotorLoop;
				_audio.loop = true;
				_audio.playOnAwake = false;
				_audio.spatialBlend = 1;
				_audio.rolloffMode = AudioRolloffMode.Linear;
				// Linear falloff: full volume within 10 units and silence beyond 70.
				_audio.minDistance = 10;
				_audio.maxDistance = 70;
				_audio.outputAudioMixerGroup = output;
				_audio.volume = volume;
			}

			// Meshes are built before the first pass, and all parts start hidden until Begin shows
			// them.
			EnsureMeshes();
			SetVisible(false);
		}

		private void OnEnable()
		{
			// Each enable restarts the first-delay countdown; OnDisable has already ended any
			// running pass.
			_nextStart = Time.time + Range(firstDelay);
		}

		private void OnDisable()
		{
			_active = false;
			SetVisible(false);
		}

		// Zum Ausprobieren im Editor.
		[ContextMenu("Ueberflug jetzt")]
		private void StartNow()
		{
			// Only starts a pass in play mode, while enabled and when no pass is running.
			if (Application.isPlaying && isActiveAndEnabled && !_active)
			{
				Begin();
			}
		}

		private void Update()
		{
			float now = Time.time;
			if (!_active)
			{
				if (now < _nextStart)
				{
					return;
				}

				Begin();
			}

			// progress runs from 0 to 1 over the pass. At 1 or more the pass ends, the next start
			// is scheduled after a random pause and all parts are hidden.
			float progress = (now - _startTime) / _length;
			if (progress >= 1)
			{
				_active = false;
				_nextStart = now + Range(pause);
				SetVisible(false);
				return;
			}

			// SmoothStep eases the drone in and out along the straight line from entry to exit.
			Vector3 flight = Vector3.Lerp(_entry, _exit, Mathf.SmoothStep(0, 1, progress));
			float angle = _phase + progress * Mathf.PI * 2;
			// The figure eight has x = sin(angle) and z = 0.6·sin(2·angle), scaled by sweepRadius,
			// with one full loop per pass. With sweepRadius 36 and angle π/2, the point lies 36
			// units along +x from center, at z offset 0.
			Vector3 wandering = center + new Vector3(Mathf.Sin(angle),
			                                         0,
			                                         Mathf.Sin(angle * 2) * 0.6f) * sweepRadius;
			// Am Anfang und Ende des Ueberflugs liegt der Lichtpunkt unter der Drohne,
			// dazwischen streift er ueber die Spielflaeche.
			float roaming = Mathf.SmoothStep(0, 1, Mathf.Min(progress, 1 - progress) * 5);
			// roaming is 0 at both ends and reaches 1 at progress 0.2, falling again after 0.8. At
			// progress 0.1 the input is 0.5, so roaming is 0.5 and the target lies halfway between
			// the point under the drone and the figure-eight point.
			Vector3 target = Vector3.Lerp(new Vector3(flight.x, 0, flight.z), wandering, roaming);

			// The heading stays fixed for the whole pass. The drone flies at altitude above
			// center.y and moves ahead by lead only while roaming, which slants the beam.
			Vector3 heading = (_exit - _entry).normalized;
			Vector3 dronePosition = new Vector3(flight.x, center.y + altitude, flight.z)
			                        + heading * lead * roaming;

			// hover rises faster than roaming and is full by progress 0.125. It sets the
			// brightness of the beam, spot and pool, so the light is dark while the drone enters
			// and leaves.
			float hover = Mathf.SmoothStep(0, 1, Mathf.Min(progress, 1 - progress) * 8);
			Place(dronePosition, target, heading, hover, now);
		}

		private void Begin()
		{
			_active = true;
			_startTime = Time.time;
			_length = Range(duration);
			_phase = Range(new Vector2(0, Mathf.PI * 2));

			// Flugbahn in zufaelliger Richtung quer durch die Kartenmitte.
			float direction = Range(new Vector2(0, Mathf.PI * 2));
			Vector3 axis = new Vector3(Mathf.Cos(direction), 0, Mathf.Sin(direction));
			// The path is 220 units long through center, so both ends lie far outside the default
			// sweep radius of 36.
			_entry = center - axis * 110;
			_exit = center + axis * 110;
			// The spot light is created on the first pass and reused by every later pass.
			if (!_spot)
			{
				_spot = CreateSpot();
			}

			SetVisible(true);
			if (_audio)
			{
				_audio.Play();
			}
		}

		// Kegellicht: ein Spot an der Drohne, seine Reichweite folgt dem Abstand.
		private Light CreateSpot()
		{
			// The light is parented to this object rather than the drone, so SetVisible toggles it
			// on its own.
			var holder = new GameObject("Scheinwerfer");
			holder.transform.SetParent(transform, false);
			Light spot = holder.AddComponent<Light>();
			spot.type = LightType.Spot;
			// Deutlich weiter als der Strahl und der Fleck, sonst schnitte der
			// Kegel eine scharfe Innenkante in den Boden.
			spot.spotAngle = beamAngle * 2.6f;
			spot.innerSpotAngle = beamAngle * 1.6f;
			spot.color = spotColor;
			spot.shadows = LightShadows.None;
			// Starts dark; Place sets its intensity every frame from the fade.
			spot.intensity = 0;
			return spot;
		}

		private void Place(Vector3 dronePosition, Vector3 target, Vector3 heading, float fade, float now)
		{
			Vector3 beamVector = target - dronePosition;
			float distance = beamVector.magnitude;
			// The 0.01 floor keeps the division finite when the drone and the target coincide.
			Vector3 direction = beamVector / Mathf.Max(distance, 0.01f);

			if (drone)
			{
				drone.SetPositionAndRotation(dronePosition, Quaternion.LookRotation(heading, Vector3.up));
			}

			if (beam)
			{
				beam.transform.SetPositionAndRotation(dronePosition, Quaternion.LookRotation(direction));
				// The cone mesh has its tip at the origin and its base at z = 1, so a uniform
				// scale by distance makes it end exactly at the target.
				beam.transform.localScale = Vector3.one * distance;
				SetIntensity(beam, fade * 1.2f);
			}

			if (_spot)
			{
				_spot.transform.SetPositionAndRotation(dronePosition, Quaternion.LookRotation(direction));
				_spot.intensity = spotIntensity * fade;
				// A range of 1.4 times the beam length lets the light reach past the target point.
				_spot.range = distance * 1.4f;
			}

			if (pool)
			{
				// Schraeger Strahl: der Fleck dehnt sich in Richtung des Strahls.
				Vector3 ground = new Vector3(direction.x, 0, direction.z);
				// A vertical beam gives a factor of 1 and a horizontal beam 2.2, which stretches
				// the pool along the beam's ground direction.
				float oblique = 1 + ground.magnitude * 1.2f;
				// The beam's diameter at the target distance. With distance 34 and a beamAngle of
				// 6.5°, it is 2·34·tan(6.5°) ≈ 7.7 units.
				float diameter = 2 * distance * Mathf.Tan(beamAngle * Mathf.Deg2Rad);
				// When the beam points straight down, its ground direction vanishes and the pool
				// keeps an identity rotation.
				Quaternion turn = ground.sqrMagnitude > 0.0001f
					? Quaternion.LookRotation(ground.normalized)
					: Quaternion.identity;
				// The pool lies 0.06 above center.y at the target's x and z.
				pool.transform.SetPositionAndRotation(new Vector3(target.x, center.y + 0.06f, target.z), turn);
				pool.transform.localScale = new Vector3(diameter, 1, diameter * oblique);
				// The pool brightness is the fade times the open share from OverRoof.
				SetIntensity(pool, fade * OverRoof(target));
			}

			// Rot und Blau im Wechsel, im festen Zeittakt.
			bool redOn = Mathf.Repeat(now * 2.2f, 1) < 0.5f;
			// Time.time drives the strobe at 2.2 cycles per second, red for the first half of each
			// cycle and blue for the second, so every drone blinks in step.
			SetEnabled(strobesRed, redOn);
			SetEnabled(strobesBlue, !redOn);
		}

		// Anteil der umliegenden Zellen (3x3 im Abstand von zwei Zellen), die
		// nicht unter einem Dach liegen; ueber Daechern wird der Fleck ausgeblendet.
		private float OverRoof(Vector3 point)
		{
			if (_collision == null)
			{
				return 1;
			}

			int width = _collision.GetLength(0);
			int depth = _collision.GetLength(1);
			float openCells = 0;
			for (int dx = -1; dx <= 1; dx++)
			{
				for (int dz = -1; dz <= 1; dz++)
				{
					// World x and z are rounded straight to cell indices. Samples lie two cells
					// apart and are clamped to the map edges, so points off the map reuse border
					// cells.
					int cx = Mathf.Clamp(Mathf.RoundToInt(point.x) + dx * 2, 0, width - 1);
					int cz = Mathf.Clamp(Mathf.RoundToInt(point.z) + dz * 2, 0, depth - 1);
					// A cell counts as open when its value times 0.125 is below 2, which means raw
					// values below 16. With five open samples out of nine, the pool brightness is
					// 5/9 ≈ 0.56.
					openCells += _collision[cx, cz] * .125f < 2 ? 1 : 0;
				}
			}

			return openCells / 9;
		}

		private void SetIntensity(Renderer renderer, float value)
		{
			// Reading the renderer's current block first keeps its other properties; _block only
			// serves as scratch space shared by all calls.
			renderer.GetPropertyBlock(_block);
			_block.SetFloat(IntensityId, value);
			renderer.SetPropertyBlock(_block);
		}

		private void SetVisible(bool visible)
		{
			// SetActive is called only when the state actually changes.
			if (drone && drone.gameObject.activeSelf != visible)
			{
				drone.gameObject.SetActive(visible);
			}

			if (beam)
			{
				beam.enabled = visible;
			}

			if (pool)
			{
				pool.enabled = visible;
			}

			if (_spot)
			{
				_spot.enabled = visible;
			}

			// Audio is only stopped here; Begin restarts it on the next pass.
			if (!visible && _audio)
			{
				_audio.Stop();
			}
		}

		private static void SetEnabled(Renderer[] renderers, bool on)
		{
			// Null entries in the arrays are skipped.
			foreach (Renderer renderer in renderers)
			{
				if (renderer && renderer.enabled != on)
				{
					renderer.enabled = on;
				}
			}
		}

		// Kegel und Fleck stecken als Prefab ohne Mesh in der Szene; die Geometrie
		// baut das Skript, wenn das Feld leer ist.
		private void EnsureMeshes()
		{
			// Only an empty mesh slot is filled, so a mesh already assigned in the scene is kept.
			if (beam && beam.TryGetComponent(out MeshFilter beamFilter) && !beamFilter.sharedMesh)
			{
				// An end radius of tan(beamAngle) at unit length matches the half-angle. The start
				// radius of 0.012 gives the tip a small ring instead of a single point.
				beamFilter.sharedMesh = BuildCone(Mathf.Tan(beamAngle * Mathf.Deg2Rad), 0.012f);
			}

			if (pool && pool.TryGetComponent(out MeshFilter poolFilter) && !poolFilter.sharedMesh)
			{
				poolFilter.sharedMesh = BuildQuad();
			}
		}

		// Einheitskegel, +Z nach vorn: Spitze im Ursprung, Kreisfassung bei z = 1.
		private static Mesh BuildCone(float endRadius, float startRadius, int segments = 24)
		{
			// Rings 0 through segments are built, so the seam has duplicate vertices at u = 0 and
			// u = 1. Ring i places its near vertex at 2i and its far vertex at 2i+1.
			var vertices = new Vector3[(segments + 1) * 2];
			var normals = new Vector3[vertices.Length];
			var uvs = new Vector2[vertices.Length];
			var triangles = new int[segments * 6];

			for (int i = 0; i <= segments; i++)
			{
				float angle = i / (float)segments * Mathf.PI * 2;
				var ring = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0);
				// Tilting the normal back along −Z by the difference in radius matches the slope
				// of the cone's side.
				Vector3 radial = (ring - Vector3.forward * (endRadius - startRadius)).normalized;
				vertices[i * 2] = ring * startRadius;
				vertices[i * 2 + 1] = ring * endRadius + Vector3.forward;
				normals[i * 2] = radial;
				normals[i * 2 + 1] = radial;
				uvs[i * 2] = new Vector2(i / (float)segments, 0);
				uvs[i * 2 + 1] = new Vector2(i / (float)segments, 1);
			}

			for (int i = 0; i < segments; i++)
			{
				int quad = i * 6;
				int near = i * 2;
				// Two triangles per segment join the near and far vertices of ring i with those of
				// ring i+1.
				triangles[quad + 0] = near;
				triangles[quad + 1] = near + 1;
				triangles[quad + 2] = near + 2;
				triangles[quad + 3] = near + 2;
				triangles[quad + 4] = near + 1;
				triangles[quad + 5] = near + 3;
			}

			// The bounds are set explicitly: centred at z = 0.5, one unit deep and as wide as the
			// end diameter.
			var mesh = new Mesh
			{
				name = "Lichtkegel",
				vertices = vertices,
				normals = normals,
				uv = uvs,
				triangles = triangles,
				bounds = new Bounds(Vector3.forward * 0.5f, new Vector3(endRadius * 2, endRadius * 2, 1))
			};
			return mesh;
		}

		private static Mesh BuildQuad()
		{
			// A unit quad on the XZ plane faces up and is centred on the origin, so Place's scale
			// sets its width and length directly.
			var mesh = new Mesh
			{
				name = "Lichtfleck",
				vertices = new[]
				{
					new Vector3(-.5f, 0, -.5f),
					new Vector3(-.5f, 0,  .5f),
					new Vector3( .5f, 0,  .5f),
					new Vector3( .5f, 0, -.5f)
				},
				normals = new[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up },
				uv = new[]
				{
					new Vector2(0, 0),
					new Vector2(0, 1),
					new Vector2(1, 1),
					new Vector2(1, 0)
				},
				triangles = new[] { 0, 1, 2, 0, 2, 3 }
			};
			return mesh;
		}

		private float Range(Vector2 range)
		{
			// Returns a uniform value between the smaller and the larger component, using
			// NextDouble in [0, 1) as the interpolation factor.
			return Mathf.Lerp(Mathf.Min(range.x, range.y), Mathf.Max(range.x, range.y), (float)_random.NextDouble());
		}
	}
}
