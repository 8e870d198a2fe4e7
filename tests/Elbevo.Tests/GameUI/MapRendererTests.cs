using System.IO;
using System.Reflection;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Types;
using Elbevo.Game;
using Elbevo.Networking.Sessions;
using UnityEngine;
using Xunit;

namespace Elbevo.Tests.GameUI
{
    public class MapRendererTests
    {
        private static void SetField(object target, string field, object value) =>
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);

        [Fact]
        public void WorldRendererInitDrawsAShippedMapAndTheSceneryCutsIt()
        {
            Driver.DataPath = Path.Combine(Path.GetTempPath(), "elbevo-gameui-" + Path.GetRandomFileName());
            Driver.Start();
            Driver.RegisterScene("Assets/Scenes/Maps/Dunes.unity", scene =>
            {
                var cutter = new GameObject("Cutter");
                cutter.transform.position = new Vector3(10f, 0f, 10f);
                cutter.AddComponent<TerrainCutoutArea>();
            });
            var go = new GameObject("World");
            var mapRenderer = go.AddComponent<MapRenderer>();
            var worldRenderer = go.AddComponent<WorldRenderer>();
            SetField(worldRenderer, "mapRenderer", mapRenderer);
            World world = WorldFactory.Build("Dunes", 2, 1, WeaponSetId.Classic, -1);
            byte[,] heights = world._visualHeightMap ?? world._heightMap;
            int width = heights.GetLength(0), depth = heights.GetLength(1);

            worldRenderer.Init(world, "Dunes");

            Mesh mesh = mapRenderer.TerrainRenderer.GetComponent<MeshFilter>().sharedMesh;
            Assert.Equal(width * depth, mesh.vertices.Length);
            Assert.Equal(heights[7, 5] / 8f, mesh.vertices[5 * width + 7].y);
            Assert.Equal((width - 1) * (depth - 1) * 6, mesh.triangles.Length);
            Assert.Same(mesh, mapRenderer.TerrainRenderer.GetComponent<MeshCollider>().sharedMesh);
            Assert.False(mapRenderer.TerrainRenderer.HasPropertyBlock());

            // Every tick draws again; unchanged heights keep the mesh.
            mapRenderer.DrawMap(world);
            Assert.Same(mesh, mapRenderer.TerrainRenderer.GetComponent<MeshFilter>().sharedMesh);

            for (int i = 0; i < 10 && !worldRenderer.MapVisualsReady; i++) Driver.Step();

            Assert.True(worldRenderer.MapVisualsReady);
            Mesh cut = mapRenderer.TerrainRenderer.GetComponent<MeshFilter>().sharedMesh;
            Assert.Equal((width - 1) * (depth - 1) * 6 - 4 * 6, cut.triangles.Length);
            var block = new MaterialPropertyBlock();
            mapRenderer.TerrainRenderer.GetPropertyBlock(block);
            Assert.NotNull(block.GetTexture(Shader.PropertyToID("_Control")));
            Assert.NotNull(block.GetTexture(Shader.PropertyToID("_WalkMask")));
        }

        [Fact]
        public void SampleMeshHeightFollowsTheDrawnTriangles()
        {
            var heights = new byte[,] { { 0, 8 }, { 16, 24 } };   // [x, z]
            Assert.Equal(0f, MapRenderer.SampleMeshHeight(heights, 0f, 0f));
            Assert.Equal(1.5f, MapRenderer.SampleMeshHeight(heights, 0.5f, 0.5f));
            Assert.Equal(2f, MapRenderer.SampleMeshHeight(heights, 0.75f, 0.5f));
            Assert.Equal(1.25f, MapRenderer.SampleMeshHeight(heights, 0.25f, 0.75f));
            Assert.Equal(3f, MapRenderer.SampleMeshHeight(heights, 5f, 5f));
        }
    }
}
