/*
 * Animates hovering cars along straight lanes. Awake measures each lane, precomputes a rotation
 * that faces along it, and fills it with cars spaced by random gaps. CreateCar builds each car by
 * copying only the meshes and materials of a random prefab, then adds glow spheres and an
 * underglow quad. Update moves every car by its lane speed, wraps it back to the start at the lane
 * end, bobs it up and down, and scales it by a fade near both ends, so the car has zero size at
 * the wrap. No cars are added or removed after Awake.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Elbevo.Game
{
	/// <summary>
	/// Schwebende Autos, die auf festen Spuren ueber eine Karte fliegen. An den
	/// Spurenden werden sie ein- und ausgeblendet und beginnen dann von vorn.
	/// </summary>
	public class SkyTraffic : MonoBehaviour
	{
		/// <summary>
		/// One straight lane between two world-space points.
		/// </summary>
		[Serializable]
		public class Lane
		{
			public Vector3 from;
			public Vector3 to;
			[Tooltip("Meter pro Sekunde.")]
			public float speed = 30;
			[Tooltip("Abstand zwischen zwei Autos (Meter, min/max).")]
			public Vector2 gap = new(35, 90);
		}

		[SerializeField] private Lane[] lanes = Array.Empty<Lane>();

		[Header("Autos")]
		[SerializeField] private GameObject[] carPrefabs = Array.Empty<GameObject>();
		/// <summary>
		/// Full size of a car; Update multiplies it by the end fade every frame.
		/// </summary>
		[SerializeField] private float carScale = 1.6f;
		[SerializeField] private Material headlight;
		[SerializeField] private Material taillight;
		[Tooltip("Unterboden-Leuchten, je Auto zufaellig eines.")]
		[SerializeField] private Material[] underglow = Array.Empty<Material>();
		[Tooltip("Ein-/Ausblenden an den Spurenden (Meter).")]
		[SerializeField] private float fadeDistance = 15;
		/// <summary>
		/// Vertical bobbing in units, at this many cycles per second; each car's random Phase
		/// offsets the wave.
		/// </summary>
		[SerializeField] private float bobAmplitude = 0.35f;
		[SerializeField] private float bobFrequency = 0.35f;

		/// <summary>
		/// Runtime state of one car: its lane index, its distance from the lane start and its bob
		/// phase.
		/// </summary>
		private sealed class Car
		{
			public Transform Transform;
			public int Lane;
			public float Distance;
			public float Phase;
		}

		private readonly List<Car> _cars = new();
		/// <summary>
		/// Lengths and rotations are indexed like lanes and filled in Awake.
		/// </summary>
		private float[] _lengths;
		private Quaternion[] _rotations;
		private System.Random _random;

		/// <summary>
		/// Static, so every instance shares one underglow mesh, built on first use.
		/// </summary>
		private static Mesh _glowQuad;

		private void Awake()
		{
			_random = new System.Random(GetInstanceID() ^ Environment.TickCount);
			_lengths = new float[lanes.Length];
			_rotations = new Quaternion[lanes.Length];

			// Without prefabs no cars are created, and Update loops over an empty list.
			if (carPrefabs.Length == 0)
			{
				return;
			}

			for (int lane = 0; lane < lanes.Length; lane++)
			{
				Lane spur = lanes[lane];
				Vector3 delta = spur.to - spur.from;
				_lengths[lane] = delta.magnitude;
				// Lanes shorter than 1 unit get no cars, so Update never divides by their length.
				if (_lengths[lane] < 1)
				{
					continue;
				}

				// The extra −90° yaw turns the car so that its +X axis points along the lane;
				// CreateCar puts the headlights at +X and the taillights at −X.
				_rotations[lane] = Quaternion.LookRotation(delta / _lengths[lane])
				                   * Quaternion.Euler(0, -90, 0);

				// Zuerst eine zufaellige Luecke, damit nicht alle Spuren am Anfang besetzt sind.
				for (float distance = Range(0, spur.gap.y); distance < _lengths[lane]; distance += Range(spur.gap.x, spur.gap.y))
				{
					// With gap (35, 90) on a 200-unit lane, the first car sits at a random
					// distance below 90, then one follows every 35 to 90 units until the lane
					// length is reached.
					Transform car = CreateCar(lane);
					// A null prefab slot yields no car, but its place in the spacing is still used
					// up.
					if (car)
					{
						_cars.Add(new Car { Transform = car, Lane = lane, Distance = distance, Phase = Range(0, 10) });
					}
				}
			}
		}

		private void Update()
		{
			float dt = Time.deltaTime;
			float now = Time.time;
			foreach (Car car in _cars)
			{
				Lane spur = lanes[car.Lane];
				float length = _lengths[car.Lane];
				car.Distance += spur.speed * dt;
				if (car.Distance > length)
				{
					// Subtracting the length keeps the overshoot, so the spacing between cars
					// survives the wrap.
					car.Distance -= length;
				}

				float t = car.Distance / length;
				float bob = Mathf.Sin((now + car.Phase) * bobFrequency * Mathf.PI * 2) * bobAmplitude;
				// The fade multiplies a SmoothStep for each end. With fadeDistance 15 and distance
				// 7.5 it is 0.5; in the middle of a long lane it is 1.
				float fade = Mathf.SmoothStep(0, 1, car.Distance / fadeDistance)
				             * Mathf.SmoothStep(0, 1, (length - car.Distance) / fadeDistance);

				car.Transform.SetPositionAndRotation(
					Vector3.Lerp(spur.from, spur.to, t) + Vector3.up * bob,
					_rotations[car.Lane]);
				car.Transform.localScale = Vector3.one * (carScale * fade);
			}
		}

		// Das Auto wird aus den Meshes des Prefabs nachgebaut: nur Mesh und
		// Materialien werden uebernommen, keine weiteren Komponenten.
		private Transform CreateCar(int lane)
		{
			GameObject prefab = carPrefabs[_random.Next(carPrefabs.Length)];
			if (!prefab)
			{
				return null;
			}

			var car = new GameObject($"Auto {lane}").transform;
			car.SetParent(transform, false);
			Transform source = prefab.transform;

			foreach (MeshFilter filter in prefab.GetComponentsInChildren<MeshFilter>(true))
			{
				if (!filter.sharedMesh || !filter.TryGetComponent(out MeshRenderer original))
				{
					continue;
				}

				var part = new GameObject(filter.name);
				part.transform.SetParent(car, false);
				// Each part is positioned relative to the prefab root, so a nested prefab
				// hierarchy is flattened into direct children of the new car.
				part.transform.localPosition = source.InverseTransformPoint(filter.transform.position);
				part.transform.localRotation = Quaternion.Inverse(source.rotation) * filter.transform.rotation;
				part.transform.localScale = filter.transform.lossyScale;
				part.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;

				MeshRenderer renderer = part.AddComponent<MeshRenderer>();
				renderer.sharedMaterials = original.sharedMaterials;
				renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			}

			// Licht als kleine leuchtende Koerper statt Echtlichter.
			AddLight(car, headlight, new Vector3(2.3f, 0.75f, 0.65f), new Vector3(0.18f, 0.22f, 0.38f));
			// Two headlights sit at +X and two taillights at −X, mirrored across Z.
			AddLight(car, headlight, new Vector3(2.3f, 0.75f, -0.65f), new Vector3(0.18f, 0.22f, 0.38f));
			AddLight(car, taillight, new Vector3(-2.3f, 0.85f, 0.7f), new Vector3(0.15f, 0.2f, 0.32f));
			AddLight(car, taillight, new Vector3(-2.3f, 0.85f, -0.7f), new Vector3(0.15f, 0.2f, 0.32f));

			if (underglow.Length > 0)
			{
				AddGlow(car, underglow[_random.Next(underglow.Length)]);
			}

			return car;
		}

		// Leuchtflaeche unter dem Auto, ohne Echtlicht.
		private static void AddGlow(Transform parent, Material material)
		{
			if (!material)
			{
				return;
			}

			// The shared quad is built once and rebuilt only if it was destroyed.
			if (!_glowQuad)
			{
				_glowQuad = new Mesh { name = "Unterboden" };
				_glowQuad.SetVertices(new[]
				{
					new Vector3(-.5f, 0, -.5f),
					new Vector3(.5f, 0, -.5f),
					new Vector3(-.5f, 0, .5f),
					new Vector3(.5f, 0, .5f)
				});
				_glowQuad.SetNormals(new[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up });
				_glowQuad.SetUVs(0, new[]
				{
					new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1)
				});
				// The winding 0,2,1 / 1,2,3 makes the quad face up.
				_glowQuad.SetTriangles(new[] { 0, 2, 1, 1, 2, 3 }, 0);
				_glowQuad.RecalculateBounds();
			}

			var glow = new GameObject("Unterboden");
			glow.transform.SetParent(parent, false);
			glow.transform.localPosition = new Vector3(0, -0.15f, 0);
			// Stretched to 7.5 by 4.4 units in the car's local X and Z, just below its origin.
			glow.transform.localScale = new Vector3(7.5f, 1, 4.4f);
			glow.AddComponent<MeshFilter>().sharedMesh = _glowQuad;
			MeshRenderer renderer = glow.AddComponent<MeshRenderer>();
			renderer.sharedMaterial = material;
			renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			renderer.receiveShadows = false;
		}

		private static void AddLight(Transform parent, Material material, Vector3 position, Vector3 scale)
		{
			if (!material)
			{
				return;
			}

			GameObject glow = GameObject.CreatePrimitive(PrimitiveType.Sphere);
			// The sphere's collider is removed, so the light only renders.
			Destroy(glow.GetComponent<Collider>());
			glow.name = "Licht";
			glow.transform.SetParent(parent, false);
			glow.transform.localPosition = position;
			glow.transform.localScale = scale;
			MeshRenderer renderer = glow.GetComponent<MeshRenderer>();
			renderer.sharedMaterial = material;
			renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			renderer.receiveShadows = false;
		}

		private float Range(float min, float max)
		{
			return Mathf.Lerp(min, max, (float)_random.NextDouble());
		}

		/// <summary>
		/// Draws every lane as a line while the object is selected in the editor.
		/// </summary>
		private void OnDrawGizmosSelected()
		{
			Gizmos.color = new Color(1f, 0.6f, 0.2f);
			foreach (Lane spur in lanes)
			{
				Gizmos.DrawLine(spur.from, spur.to);
			}
		}
	}
}
