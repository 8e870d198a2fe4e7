/*
 * Marks the home fields of a World with team-coloured rings lying on the terrain. Build first
 * clears the rings from the previous call. On first use it creates one shared runtime material
 * from the ring shader. For each home field with a valid owner it then builds a terrain-following
 * grid mesh and a GameObject that renders it, with the team colour set through a property block.
 * Objects and meshes are kept in static lists so that Clear can destroy them all. The material is
 * kept across builds.
 */
using Elbevo.Core.ECS.Entities;
using UnityEngine;

namespace Elbevo.Game.Gameplay
{
    /// <summary>Heimfeld-Markierung: ein Ring in Teamfarbe, der auf dem Gelaende liegt.</summary>
    public static class HomeFieldRings
    {
        private static readonly int TeamColorId = Shader.PropertyToID("_TeamColor");
        private static readonly int DashesId = Shader.PropertyToID("_Dashes");
        private static readonly int SpinId = Shader.PropertyToID("_Spin");
        private static readonly int SrcBlendId = Shader.PropertyToID("_SrcBlend");
        private static readonly int DstBlendId = Shader.PropertyToID("_DstBlend");

        private const string ShaderName = "Elbevo/TowerGroundRing";

        private static Material _material;
        private static readonly System.Collections.Generic.List<GameObject> Rings = new System.Collections.Generic.List<GameObject>();
        private static readonly System.Collections.Generic.List<Mesh> Meshes = new System.Collections.Generic.List<Mesh>();

        private const float ShaderRingRadius = 0.42f;

        private const float Brightness = 1.4f;

        /// <summary>Knapp ueber dem Boden, sonst streitet die Flaeche mit dem Gelaende um die Tiefe.</summary>
        private const float GroundOffset = 0.04f;

        private const int GridCells = 24;

        public static void Build(World world)
        {
            Clear();
            // Without capture fields, spawner positions or match data there is nothing to place.
            // The old rings are already gone at this point.
            if (!world.HasCaptureFields || world._boxSpawner == null || MatchData.Instance == null)
                return;

            if (_material == null)
            {
                var shader = Shader.Find(ShaderName);

                // _material stays null on this path, so a later Build looks for the shader again.
                if (shader == null)
                {
                    Debug.LogWarning("[HomeFieldRings] Shader " + ShaderName + " fehlt -- Heimfelder ohne Ring.");
                    return;
                }

                // Einmalig am geteilten Material statt pro Instanz per MaterialPropertyBlock.
                _material = new Material(shader) { name = "HomeFieldRing (Laufzeit)" };
                _material.SetFloat(DashesId, 48f);
                _material.SetFloat(SpinId, 0.02f);
                // Blend factors One and OneMinusSrcAlpha give premultiplied-alpha blending.
                _material.SetFloat(SrcBlendId, (float)UnityEngine.Rendering.BlendMode.One);
                _material.SetFloat(DstBlendId, (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            }

            // A single block serves every ring. Each iteration sets _TeamColor before applying the
            // block to that ring's renderer.
            var renderBlock = new MaterialPropertyBlock();

            // Only indices present in both the beacon tower array and the spawner array are
            // visited.
            for (var i = 0; i < world._fieldBeaconTowerIds.Length && i < world._boxSpawner.Length; i++)
            {
                var ownerTeamEcs = world.GetFieldOwner(i);

                // Owners are 1-based team numbers and index colors as ownerTeamEcs - 1. Owners
                // that are zero, negative or larger than the colour count get no ring, and neither
                // do fields that are not home fields.
                if (!world.IsHomeField(i) || ownerTeamEcs < 1 || ownerTeamEcs > MatchData.Instance.colors.Length)
                    continue;

                var spawnerPos = world._boxSpawner[i];
                const float groundRingSize = 4f;
                // The centre is the middle of the spawner cell. The mesh side is 4 / 0.42, about
                // 9.52 units, so 0.42 of its width equals the 4 unit groundRingSize.
                var ringMesh = BuildGroundMesh(world._visualHeightMap, spawnerPos.X + 0.5f, spawnerPos.Y + 0.5f,
                    groundRingSize / ShaderRingRadius);
                Meshes.Add(ringMesh);

                var ring = new GameObject($"HomeFieldRing {ownerTeamEcs}");
                // The object sits at height 0 because the mesh vertices already hold absolute
                // terrain heights.
                ring.transform.position = new Vector3(spawnerPos.X + 0.5f, 0f,
                    spawnerPos.Y + 0.5f);
                ring.AddComponent<MeshFilter>().sharedMesh = ringMesh;
                var renderer = ring.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = _material;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;

                renderBlock.SetColor(TeamColorId, MatchData.Instance.colors[ownerTeamEcs - 1] * Brightness);
                renderer.SetPropertyBlock(renderBlock);

                Rings.Add(ring);
            }
        }

        public static void Clear()
        {
            foreach (var ringObject in Rings)
            {
                if (ringObject)
                    Object.Destroy(ringObject);
            }

            // Meshes are created with new Mesh at runtime, so they are destroyed on their own,
            // apart from their GameObjects.
            foreach (var mesh in Meshes)
            {
                if (mesh)
                    Object.Destroy(mesh);
            }

            Rings.Clear();
            Meshes.Clear();
        }

        /// <summary>Gitter-Mesh aus der Gelaende-Hoehenfeld-Abtastung ueber
        /// <see cref="MapRenderer.SampleMeshHeight"/>, damit der Ring auf dem Gelaende liegt.</summary>
        private static Mesh BuildGroundMesh(byte[,] heightMap, float centerX, float centerZ, float size)
        {
            // 24 cells per side need 25 vertices per side. That makes 625 vertices and 24 * 24 * 6
            // = 3456 triangle indices.
            const int verticesPerSide = GridCells + 1;
            var vertices = new Vector3[verticesPerSide * verticesPerSide];
            var uv = new Vector2[vertices.Length];
            var indices = new int[GridCells * GridCells * 6];

            for (var vertexZ = 0; vertexZ < verticesPerSide; vertexZ++)
            {
                for (var vertexX = 0; vertexX < verticesPerSide; vertexX++)
                {
                    var u = vertexX / (float)GridCells;
                    var v = vertexZ / (float)GridCells;
                    // u and v run from 0 to 1, so dx and dz span from -size/2 to +size/2 around
                    // the centre.
                    var dx = (u - 0.5f) * size;
                    var dz = (v - 0.5f) * size;
                    // Height is sampled at the world XZ position, while the vertex stores only the
                    // offset from the centre, matching where the object is placed.
                    var height = MapRenderer.SampleMeshHeight(heightMap, centerX + dx, centerZ + dz);
                    var index = vertexZ * verticesPerSide + vertexX;
                    vertices[index] = new Vector3(dx, height + GroundOffset, dz);
                    uv[index] = new Vector2(u, v);
                }
            }

            var o = 0;

            for (var cellZ = 0; cellZ < GridCells; cellZ++)
            {
                for (var cellX = 0; cellX < GridCells; cellX++)
                {
                    // Each cell adds the triangles (v, v+row, v+1) and (v+1, v+row, v+row+1). Seen
                    // from above these wind clockwise, which Unity treats as front-facing, so the
                    // grid faces up.
                    var vertexIndex = cellZ * verticesPerSide + cellX;
                    indices[o++] = vertexIndex;
                    indices[o++] = vertexIndex + verticesPerSide;
                    indices[o++] = vertexIndex + 1;
                    indices[o++] = vertexIndex + 1;
                    indices[o++] = vertexIndex + verticesPerSide;
                    indices[o++] = vertexIndex + verticesPerSide + 1;
                }
            }

            var ringMesh = new Mesh { name = "HomeFieldRing (Laufzeit)", vertices = vertices, uv = uv, triangles = indices };
            ringMesh.RecalculateBounds();
            return ringMesh;
        }
    }
}
