/*
 * Draws a scrolling overview map. Build bakes the world's height map once into a texture sized to
 * the map. Render is called repeatedly with a center point: it shifts the content so that point
 * sits mid-view and lays pooled markers over the terrain for bases, loose boxes, items,
 * projectiles, vehicles and living hellmets. Bind must run first, because both methods return
 * early without the content element, and Render also waits until Build has produced a texture.
 * Markers are reused by index on each Render, and surplus ones are hidden rather than removed.
 * Dispose destroys the baked texture.
 */
using System.Collections.Generic;
using System.Numerics;
using Elbevo.Core.ECS.Entities;
using Elbevo.Game;
using Elbevo.Services;
using UnityEngine;
using UnityEngine.UIElements;
using Vector3 = System.Numerics.Vector3;

namespace Elbevo.UI.Screens
{
    /// <summary>
    /// Minimap: unbewegliche Welt (Terrain) wird einmal gebacken, bewegliche Objekte als
    /// wiederverwendete UI-Markierer darueberliegend. Der Inhalt wird verschoben, statt
    /// neu komponiert zu werden.
    /// </summary>
    public class Minimap
    {
        /// <summary>
        /// Scale from world units to content pixels, applied to every position and to the content
        /// size; a 100 by 80 map becomes 350 by 280 pixels.
        /// </summary>
        private const float PixelsPerUnit = 3.5f;

        private const float HellmetSize = 7f;
        private const float BoxSize = 4f;
        private const float ItemSize = 5f;
        private const float VehicleSize = 8f;
        private const float BaseSize = 10f;
        private const float ProjectileSize = 5f;

        private static readonly Color BoxColor = new Color(0.85f, 0.8f, 0.62f);
        private static readonly Color VehicleColor = new Color(0.32f, 0.8f, 0.62f);
        private static readonly Color ItemColor = new Color(0.35f, 0.35f, 0.85f);
        private static readonly Color ProjectileColor = new Color(0.8f, 0.35f, 0.35f);
        private static readonly Color DeadBaseColor = new Color(0.35f, 0.35f, 0.35f);

        private VisualElement _view;
        private VisualElement _content;
        private Image _terrain;
        private Texture2D _terrainTexture;

        private readonly List<VisualElement> _markers = new List<VisualElement>();
        /// <summary>
        /// Number of markers handed out so far in the current Render; entries at or beyond this
        /// index are hidden at the end of Render.
        /// </summary>
        private int _usedMarkers;
        /// <summary>
        /// Map height in world units, set by Build; ToContentY flips z against it.
        /// </summary>
        private float _mapDepth;

        public void Bind(VisualElement root)
        {
            _view = root.Q<VisualElement>("minimap");
            _content = root.Q<VisualElement>("minimapContent");
            _terrain = root.Q<Image>("minimapTerrain");
        }

        /// <summary>
        /// Backt das Terrain und stellt die Groesse auf die Karte ein.
        /// </summary>
        public void Build(World world)
        {
            if (_content == null) return;

            // Frees any texture from an earlier Build, so rebuilding for a new world does not
            // leave the old texture alive.
            ReleaseTexture();

            int width = world._width;
            int height = world._height;
            _mapDepth = height;

            _content.style.width = width * PixelsPerUnit;
            _content.style.height = height * PixelsPerUnit;

            // Uses the visual height map when present, otherwise the gameplay one.
            _terrainTexture = BakeTerrainTexture(world._visualHeightMap ?? world._heightMap);
            _terrain.image = _terrainTexture;
        }

        /// <summary>
        /// Backt eine Hoehenkarte direkt als Textur (ohne RenderTarget).
        /// Niedrigeres Gelaendeniveau = dunkler, hoeheres = rot.
        /// </summary>
        public static Texture2D BakeTerrainTexture(byte[,] heightMap)
        {
            // Dimension 0 is x and dimension 1 is y, so the texture has width columns and height
            // rows.
            int width = heightMap.GetLength(0);
            int height = heightMap.GetLength(1);

            byte min = byte.MaxValue;
            byte max = byte.MinValue;
            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    byte value = heightMap[x, y];
                    if (value < min) min = value;
                    if (value > max) max = value;
                }
            }

            // Clamped to at least 1, so a flat map where max equals min divides by 1 and shades
            // every pixel with the dark end instead of dividing by zero.
            int range = Mathf.Max(1, max - min);

            var result = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
            };

            Color32[] pixels = new Color32[width * height];

            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    // Normalizes into 0..1: with min 10 and max 60, a height of 35 gives t = 25 /
                    // 50 = 0.5, halfway between the dark green-grey and the red.
                    float t = (heightMap[x, y] - min) / (float)range;
                    Color color = Color.Lerp(new Color(0.17f, 0.2f, 0.16f), new Color(0.8f, 0.22f, 0.22f), t);
                    // Row-major index. Unity fills SetPixels32 from the bottom row up, so y = 0
                    // ends up at the bottom of the image, which agrees with ToContentY placing z =
                    // 0 at the bottom.
                    pixels[y * width + x] = color;
                }
            }

            result.SetPixels32(pixels);
            // Uploads the pixels to the GPU; without Apply the image would show the uninitialized
            // texture. The texture was created without a mip chain, so none is built.
            result.Apply(updateMipmaps: false);

            return result;
        }

        public void Render(World world, Vector3 center)
        {
            if (_content == null || _terrainTexture == null) return;

            float viewWidth = _view.resolvedStyle.width;
            float viewHeight = _view.resolvedStyle.height;
            // Before layout the resolved width is NaN or 0; skipping avoids positioning the
            // content from a meaningless size.
            if (float.IsNaN(viewWidth) || viewWidth <= 0f) return;

            // Shifts the whole content so the center point lands mid-view: a 200-pixel-wide view
            // with center.X = 40 gives 100 - 140 = -40.
            _content.style.translate = new Translate(
                viewWidth * 0.5f - center.X * PixelsPerUnit,
                viewHeight * 0.5f - ToContentY(center.Z));

            // Restarts the pool so Take hands out markers from index 0 again. Markers placed later
            // have higher indices and were added to the content later, so they draw over earlier
            // ones; hellmets therefore end up on top.
            _usedMarkers = 0;

            for (int baseId = 0; baseId < world._baseCount; baseId++)
            {
                BaseState item = world._bases[baseId];
                // A base that is out keeps only a grey construction-surface marker. A live base
                // gets two team-colored markers, one for the construction surface and one for the
                // base house.
                if (item._isOut)
                {
                    Place(item._constructionSurface._x, item._constructionSurface._y, BaseSize, DeadBaseColor, square: true);
                    continue;
                }

                Color color = TeamColor(item._id);
                Place(item._constructionSurface._x, item._constructionSurface._y, BaseSize, color, square: true);
                Place(item._baseHousePosition._x, item._baseHousePosition._y, BaseSize, color, square: true);
            }

            for (int boxIndex = 0; boxIndex < world._boxCount; boxIndex++)
            {
                BoxState item = world._boxes[boxIndex];
                // Boxes with a nonzero _hellmetId get no marker of their own.
                if (item._hellmetId != 0) continue;
                Place(item._position.X, item._position.Z, BoxSize, BoxColor, square: true);
            }

            for (int itemIndex = 0; itemIndex < world._itemCount; itemIndex++)
            {
                ItemState item = world._items[itemIndex];
                Place(item._position.X, item._position.Z, ItemSize, ItemColor, square: true);
            }

            for (int projectileIndex = 0; projectileIndex < world._projectileCount; projectileIndex++)
            {
                ProjectileState item = world._projectiles[projectileIndex];
                Place(item._position.X, item._position.Z, ProjectileSize, ProjectileColor, square: false);
            }

            for (int vehicleIndex = 0; vehicleIndex < world._vehicleCount; vehicleIndex++)
            {
                VehicleState item = world._vehicles[vehicleIndex];
                Place(item._position.X, item._position.Z, VehicleSize, VehicleColor, square: true);
            }

            for (int hellmetIndex = 0; hellmetIndex < world._hellmetCount; hellmetIndex++)
            {
                HellmetState item = world._elbevo[hellmetIndex];
                // Hellmets with zero health are skipped; living ones get a round marker in their
                // base's team color.
                if (item._health == 0) continue;
                Place(item._position.X, item._position.Z, HellmetSize, TeamColor(item._baseId), square: false);
            }

            // Ueberzaehlige Markierungen vom letzten Frame ausblenden.
            for (int index = _usedMarkers; index < _markers.Count; index++)
            {
                _markers[index].style.display = DisplayStyle.None;
            }
        }

        public void Dispose()
        {
            ReleaseTexture();
        }

        private void ReleaseTexture()
        {
            if (_terrainTexture == null)
                return;

            // Detaches the Image first so it no longer references the texture that is about to be
            // destroyed.
            if (_terrain != null)
                _terrain.image = null;

            // Texture2D is a native Unity object, so it must be destroyed explicitly to release
            // its memory.
            Object.Destroy(_terrainTexture);
            _terrainTexture = null;
        }

        /// <summary>
        /// Base ids are 1-based into the match's color list: id 1 takes colors[0]. Id 0, an id past
        /// the end of the list, or a missing MatchData instance all yield white.
        /// </summary>
        private static Color TeamColor(byte baseId)
        {
            Color[] colors = MatchData.Instance != null ? MatchData.Instance.colors : null;

            if (colors == null || baseId < 1 || baseId > colors.Length)
                return Color.white;

            return colors[baseId - 1];
        }

        private void Place(float worldX, float worldZ, float size, Color color, bool square)
        {
            VisualElement marker = Take();
            marker.style.width = size;
            marker.style.height = size;
            marker.style.backgroundColor = color;

            // Squares get a 1-pixel corner radius. Round markers use half their size as the
            // radius, which makes a circle, for example 2.5 for a 5-pixel projectile.
            float radius = square ? 1f : size * 0.5f;
            marker.style.borderTopLeftRadius = radius;
            marker.style.borderTopRightRadius = radius;
            marker.style.borderBottomLeftRadius = radius;
            marker.style.borderBottomRightRadius = radius;

            // Offsets by half the size so the marker is centered on the point: worldX 10 with size
            // 8 gives 35 - 4 = 31.
            marker.style.translate = new Translate(
                worldX * PixelsPerUnit - size * 0.5f,
                ToContentY(worldZ) - size * 0.5f);
        }

        /// <summary>
        /// Inhaltspixel 0 ist oben, z=0 unten (Draufsicht), darum hier umgerechnet:
        /// Zeilennummer = (Tiefe - z) * Skalierung.
        /// </summary>
        private float ToContentY(float worldZ)
        {
            // With a depth of 80, z = 0 gives 280 (the bottom edge) and z = 80 gives 0 (the top
            // edge).
            return (_mapDepth - worldZ) * PixelsPerUnit;
        }

        private VisualElement Take()
        {
            // Reuses an existing marker and makes it visible again in case the previous frame hid
            // it.
            if (_usedMarkers < _markers.Count)
            {
                VisualElement reused = _markers[_usedMarkers++];
                reused.style.display = DisplayStyle.Flex;
                return reused;
            }

            // Ignoring picking keeps markers from catching pointer events meant for the elements
            // beneath them.
            var created = new VisualElement
            {
                pickingMode = PickingMode.Ignore
            };
            created.AddToClassList("minimap-marker");
            // Relies on _content being set; Render only reaches this point after checking it.
            _content.Add(created);
            _markers.Add(created);
            _usedMarkers++;

            return created;
        }
    }
}
