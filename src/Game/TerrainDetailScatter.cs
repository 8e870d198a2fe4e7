using System;
using UnityEngine;

namespace Elbevo.Game
{
    /// <summary>
    /// Scatters small props (grass, rubble ...) over the terrain. Each layer follows one channel of
    /// the splatmap, so rubble gathers at edges and grass stays off the paving.
    /// </summary>
    public static class TerrainDetailScatter
    {
        [Serializable]
        public class DetailLayer
        {
            public Mesh mesh;
            public Material material;
            [Tooltip("Stueck pro Zelle bei vollem Kanal.")]
            [Range(0, 4)] public float density = 0.5f;
            [Tooltip("Splatmap-Kanal, dem die Streuung folgt: 0 R (freier Boden), 1 G, 2 B, 3 A.")]
            [Range(0, 3)] public int channel;
            public Vector2 scaleRange = new(0.8f, 1.2f);
        }

        /// <summary>
        /// Replaces the children of parent with the layers' props. Cut-out cells stay empty. The
        /// seed keeps the same map looking the same on every load.
        /// </summary>
        public static void Scatter(Transform parent, byte[,] heightMap, bool[,] cutoutMask, Color32[] control,
            DetailLayer[] layers, int seed)
        {
            for (int i = parent.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(parent.GetChild(i).gameObject);

            int width = heightMap.GetLength(0);
            int depth = heightMap.GetLength(1);
            var random = new System.Random(seed);
            foreach (DetailLayer layer in layers)
            {
                if (layer == null || !layer.mesh || !layer.material) continue;
                for (int x = 0; x < width - 1; x++)
                for (int z = 0; z < depth - 1; z++)
                {
                    if (cutoutMask != null && cutoutMask[x, z]) continue;
                    Color32 c = control[z * width + x];
                    byte weight = layer.channel switch { 1 => c.g, 2 => c.b, 3 => c.a, _ => c.r };
                    float expected = layer.density * weight / 255f;
                    int count = (int)expected + (random.NextDouble() < expected % 1f ? 1 : 0);
                    for (int n = 0; n < count; n++)
                    {
                        float px = x + (float)random.NextDouble();
                        float pz = z + (float)random.NextDouble();
                        var prop = new GameObject(layer.mesh.name);
                        prop.transform.SetParent(parent, false);
                        prop.transform.localPosition = new Vector3(px, MapRenderer.SampleMeshHeight(heightMap, px, pz), pz);
                        prop.transform.localRotation = Quaternion.Euler(0f, (float)random.NextDouble() * 360f, 0f);
                        prop.transform.localScale = Vector3.one * Mathf.Lerp(layer.scaleRange.x, layer.scaleRange.y, (float)random.NextDouble());
                        prop.AddComponent<MeshFilter>().sharedMesh = layer.mesh;
                        prop.AddComponent<MeshRenderer>().sharedMaterial = layer.material;
                    }
                }
            }
        }
    }
}
