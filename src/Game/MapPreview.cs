/*
 * Shows a scene's map in the editor outside play mode. On enable it looks the map up in MapCatalog
 * by scene name or override and builds a terrain mesh from the visible heightmap as an unsaved
 * child object. The rectangles of the scene's cutout components are cut out of that mesh.
 * OnDrawGizmos marks spawn points, bases, box spawners and colliders from the same map data;
 * disabling the component or rebuilding removes every child with the preview name.
 */
using System.Collections.Generic;
using UnityEngine;
using Elbevo.Core.ECS.MathTypes;
using Elbevo.Core.Maps;

namespace Elbevo.Game
{
    /// <summary>
    /// Macht die Karte einer Szene im Editor sichtbar: ausserhalb des Spielbetriebs wird das Gelaende als
    /// nicht gespeichertes Unterobjekt aufgebaut, die Gizmos zeigen Spawnpunkte, Basen, Kistenspawner und Collider.
    /// </summary>
    [ExecuteAlways]
    public class MapPreview : MonoBehaviour
    {
        [Tooltip("Leer lassen -> es gilt der Szenenname, so wie ihn auch WorldRenderer zum Laden dieser Kulisse benutzt.")]
        [SerializeField]
        private string mapNameOverride;

        [SerializeField] private bool showTerrain = true;
        [SerializeField] private bool showGizmos = true;

        [Tooltip("Material der Vorschau. Leer -> unsichtbares Gelaende, dann bleiben nur die Gizmos.")]
        [SerializeField]
        private Material previewMaterial;

        private const string PreviewName = "MapPreview (nur Editor)";

        private GameObject _preview;
        /// <summary>
        /// Set by Rebuild even when the terrain is off, so gizmos can still draw; OnDrawGizmos
        /// skips while it is null.
        /// </summary>
        private MapData _map;

        /// <summary>
        /// A blank or whitespace-only override falls back to the scene name.
        /// </summary>
        private string MapName => string.IsNullOrWhiteSpace(mapNameOverride) ? gameObject.scene.name : mapNameOverride;

        private void OnEnable()
        {
            Rebuild();
        }

        private void OnDisable()
        {
            DestroyPreview();
        }

        private void OnValidate()
        {
        }

        /// <summary>Neu aufbauen -- auch manuell nutzbar (Kontextmenue), wenn MapCatalog oder der Name sich aendert.</summary>
        [ContextMenu("Vorschau neu aufbauen")]
        private void Rebuild()
        {
            DestroyPreview();
            // No preview is built in play mode, while the destroy call above still removes
            // leftovers.
            if (Application.isPlaying)
            {
                return;
            }

            if (!MapCatalog.TryBuild(MapName, out _map))
            {
                Debug.LogWarning($"[MapPreview] Keine Karte namens '{MapName}'. Szene umbenennen oder mapNameOverride setzen.");
                return;
            }

            // The map is already loaded at this point, so with the terrain off only the gizmos
            // appear.
            if (!showTerrain)
            {
                return;
            }

            // DontSave keeps the child out of the saved scene, and NotEditable stops it from being
            // changed in the inspector.
            _preview = new GameObject(PreviewName) { hideFlags = HideFlags.DontSave | HideFlags.NotEditable };
            _preview.transform.SetParent(transform, false);

            // Die Szene kann selbst schon Cutter mitbringen (TerrainCutoutArea, TerrainCutoutCells) -- deren Flaechen
            // werden aus dem Vorschaugelaende geschnitten. null = nichts geschnitten.
            List<Rect> cutters = new List<Rect>();
            // Searches all root objects of the loaded scene, inactive children included.
            if (gameObject.scene.isLoaded)
            {
                foreach (GameObject root in gameObject.scene.GetRootGameObjects())
                {
                    foreach (TerrainCutoutArea area in root.GetComponentsInChildren<TerrainCutoutArea>(true))
                    {
                        cutters.Add(area.WorldRect);
                    }

                    foreach (TerrainCutoutCells cells in root.GetComponentsInChildren<TerrainCutoutCells>(true))
                    {
                        cutters.AddRange(cells.Rects);
                    }
                }
            }

            bool[,] mask = cutters.Count > 0 ? MapRenderer.BuildCutoutMask(_map.VisualHeightMap, cutters) : null;
            _preview.AddComponent<MeshFilter>().sharedMesh = MapRenderer.BuildMesh(_map.VisualHeightMap, mask);
            MeshRenderer meshRenderer = _preview.AddComponent<MeshRenderer>();
            if (previewMaterial)
            {
                meshRenderer.sharedMaterial = previewMaterial;
            }
        }

        private void DestroyPreview()
        {
            _preview = null;
            // Alle Vorschau-Unterobjekte entfernen, auch solche, die noch von einem frueheren Aufbau uebrig sind.
            for (int i = transform.childCount - 1; i >= 0; --i)
            {
                Transform child = transform.GetChild(i);
                if (child.name != PreviewName)
                {
                    continue;
                }

                // Destroy cannot be used in edit mode, so the editor path takes DestroyImmediate.
                if (Application.isPlaying)
                {
                    Destroy(child.gameObject);
                }
                else
                {
                    DestroyImmediate(child.gameObject);
                }
            }
        }

        private void OnDrawGizmos()
        {
            if (!showGizmos || _map == null)
            {
                return;
            }

            // Every gizmo is offset by this object's position; markers get their height from
            // HeightAt.
            Vector3 origin = transform.position;
            Gizmos.color = Color.cyan;
            foreach (ShortVector2 spawn in _map.SpawnPoints)
            {
                Gizmos.DrawWireSphere(origin + ToWorld(spawn._x, spawn._y), 1.2f);
            }

            Gizmos.color = Color.yellow;
            foreach (ShortVector2 house in _map.BaseHouses)
            {
                Gizmos.DrawWireCube(origin + ToWorld(house._x, house._y), new Vector3(2f, 2f, 2f));
            }

            Gizmos.color = Color.green;
            foreach (System.Numerics.Vector2 pile in _map.BoxSpawner)
            {
                // Box spawners are cell coordinates, shifted by half a cell to mark the cell
                // centre.
                Gizmos.DrawWireSphere(origin + ToWorld(pile.X + 0.5f, pile.Y + 0.5f), 0.8f);
            }

            // Collider: Boden (Y 0) bis zur eingetragenen Hoehe
            Gizmos.color = new Color(1f, 0.35f, 0.1f);
            foreach (StaticBoxCollider box in _map.BoxColliders)
            {
                // Boxes are drawn from y 0 up to Top, regardless of the terrain height below them.
                Vector3 center = new Vector3((box.Min.X + box.Max.X) * 0.5f, box.Top * 0.5f, (box.Min.Y + box.Max.Y) * 0.5f);
                Vector3 size = new Vector3(Mathf.Abs(box.Max.X - box.Min.X), box.Top, Mathf.Abs(box.Max.Y - box.Min.Y));
                Gizmos.DrawWireCube(origin + center, size);
            }

            foreach (StaticCylinderCollider cylinder in _map.CylinderColliders)
            {
                // center sits halfway up, so the two spheres mark y 0 and Top, joined by a line
                // along the axis.
                Vector3 center = origin + new Vector3(cylinder.Center.X, cylinder.Top * 0.5f, cylinder.Center.Y);
                Gizmos.DrawWireSphere(center + Vector3.up * (cylinder.Top * 0.5f), cylinder.Radius);
                Gizmos.DrawWireSphere(center - Vector3.up * (cylinder.Top * 0.5f), cylinder.Radius);
                Gizmos.DrawLine(center - Vector3.up * (cylinder.Top * 0.5f), center + Vector3.up * (cylinder.Top * 0.5f));
            }
        }

        private Vector3 ToWorld(float x, float z)
        {
            return new Vector3(x, _map == null ? 0f : HeightAt(x, z), z);
        }

        private float HeightAt(float x, float z)
        {
            int width = _map.HeightMap.GetLength(0) - 1;
            int depth = _map.HeightMap.GetLength(1) - 1;
            // Rounds to the nearest cell and clamps into the map, so positions outside take the
            // border height; Mathf.RoundToInt sends halves to the even value, so 2.5 gives 2 and
            // 3.5 gives 4.
            int ix = Mathf.Clamp(Mathf.RoundToInt(x), 0, width);
            int iz = Mathf.Clamp(Mathf.RoundToInt(z), 0, depth);
            // Reads HeightMap rather than the VisualHeightMap the preview terrain is built from; a
            // byte of 40 gives 5 units.
            return _map.HeightMap[ix, iz] * 0.125f;
        }
    }
}
