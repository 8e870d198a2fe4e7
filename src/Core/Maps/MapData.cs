/*
 * Parses one map's JSON into MapData: spawn and base cells, box spawners, towers, fields, static
 * box and cylinder colliders and a height grid. FromJson fills the collider lists first, then
 * builds the terrain grid, keeps a separate visual grid, copies the terrain into HeightMap and
 * only then calls BakeColliders, which reads those lists, so that order is required.
 * BuildTowerSetup later turns the towers and fields into parallel arrays for a given player count,
 * appending one neutral beacon tower per field after the kept towers.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text.Json;
using Elbevo.Core.ECS.MathTypes;

namespace Elbevo.Core.Maps
{
    /// <summary>
    /// In BuildTowerSetup, OwnerId 0 is always kept, and any owner above the player count drops the
    /// tower.
    /// </summary>
    public struct MapTower
    {
        public ShortVector2 Position;
        public byte OwnerId;
    }

    /// <summary>
    /// Min and Max may come in either order, since BakeColliders takes the per-axis minimum and
    /// maximum. Top is in metres and is multiplied by 8 when baked into the grid.
    /// </summary>
    public struct StaticBoxCollider
    {
        public Vector2 Min;
        public Vector2 Max;
        public float Top;
    }

    /// <summary>
    /// A grid cell is covered when its centre lies within Radius of Center, measured in the grid's
    /// x, z units.
    /// </summary>
    public struct StaticCylinderCollider
    {
        public Vector2 Center;
        public float Radius;
        public float Top;
    }

    /// <summary>
    /// One map as read from its JSON. HeightMap[x, z] in 1/8 m with the static colliders baked in;
    /// VisualHeightMap is the drawn terrain (the JSON's visualHeights, else the heights without colliders).
    /// Field i belongs to box spawner i.
    /// </summary>
    public class MapData
    {
        /// <summary>
        /// Holds the beacon cell and home owner of one field, read from the JSON's fields list in
        /// order.
        /// </summary>
        private struct Field
        {
            public ShortVector2 Beacon;
            public byte Home;
        }

        private List<Field> _fields = new List<Field>();

        public string DisplayName;
        public byte[,] HeightMap;
        public byte[,] VisualHeightMap;
        public ShortVector2[] SpawnPoints;
        public ShortVector2[] BaseHouses;
        public Vector2[] BoxSpawner;
        public int MaxBoxes;
        public List<MapTower> Towers = new List<MapTower>();
        public List<StaticBoxCollider> BoxColliders = new List<StaticBoxCollider>();
        public List<StaticCylinderCollider> CylinderColliders = new List<StaticCylinderCollider>();

        /// <summary>
        /// Towers whose owner plays (or that are neutral), then one beacon per field; a field's home owner counts
        /// only when that player plays.
        /// </summary>
        public void BuildTowerSetup(int players, out ShortVector2[] positions, out byte[] owners, out byte[] fieldBeaconTowerIds,
            out byte[] fieldHomeOwners)
        {
            var towerPositions = new List<ShortVector2>();
            var towerOwners = new List<byte>();
            foreach (var tower in Towers)
            {
                // Owner 0 and owners 1 to players are kept. With players 2, an owner-3 tower is
                // dropped, so the ids of the towers after it shift down by one.
                if (tower.OwnerId > players) continue;
                towerPositions.Add(tower.Position);
                towerOwners.Add(tower.OwnerId);
            }

            fieldBeaconTowerIds = new byte[_fields.Count];
            fieldHomeOwners = new byte[_fields.Count];
            for (int i = 0; i < _fields.Count; i++)
            {
                // A beacon's tower id is its index in positions. With 5 kept towers and 2 fields,
                // the beacons get ids 5 and 6.
                fieldBeaconTowerIds[i] = (byte)towerPositions.Count;
                // A home owner above players becomes 0, the same value as a field with no owner.
                fieldHomeOwners[i] = _fields[i].Home <= players ? _fields[i].Home : (byte)0;
                towerPositions.Add(_fields[i].Beacon);
                towerOwners.Add(0);
            }

            positions = towerPositions.ToArray();
            owners = towerOwners.ToArray();
        }

        public static MapData FromJson(string json)
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var map = new MapData
            {
                DisplayName = root.TryGetProperty("displayName", out var name) ? name.GetString() : null,
                MaxBoxes = root.GetProperty("maxBoxes").GetInt32(),
                SpawnPoints = Cells(root.GetProperty("spawns")),
                BaseHouses = Cells(root.GetProperty("baseHouses")),
            };

            var spawners = new List<Vector2>();
            foreach (var p in root.GetProperty("boxSpawners").EnumerateArray())
                spawners.Add(Vec(p));
            map.BoxSpawner = spawners.ToArray();

            foreach (var t in Entries(root, "towers"))
                map.Towers.Add(new MapTower
                {
                    Position = new ShortVector2(t.GetProperty("x").GetInt32(), t.GetProperty("z").GetInt32()),
                    OwnerId = t.GetProperty("owner").GetByte(),
                });
            foreach (var f in Entries(root, "fields"))
                map._fields.Add(new Field { Beacon = Cell(f.GetProperty("beacon")), Home = f.GetProperty("home").GetByte() });
            foreach (var b in Entries(root, "boxColliders"))
                map.BoxColliders.Add(new StaticBoxCollider
                    { Min = Vec(b.GetProperty("min")), Max = Vec(b.GetProperty("max")), Top = b.GetProperty("top").GetSingle() });
            foreach (var c in Entries(root, "cylinderColliders"))
                map.CylinderColliders.Add(new StaticCylinderCollider
                {
                    Center = Vec(c.GetProperty("center")), Radius = c.GetProperty("radius").GetSingle(),
                    Top = c.GetProperty("top").GetSingle(),
                });

            var terrain = Heights(root.GetProperty("heights"));
            // Without a visualHeights array, VisualHeightMap is the terrain array itself.
            // HeightMap gets a clone below, so baking colliders never changes what is drawn.
            map.VisualHeightMap = root.TryGetProperty("visualHeights", out var visual) && visual.ValueKind == JsonValueKind.Array
                ? Heights(visual)
                : terrain;
            map.HeightMap = (byte[,])terrain.Clone();
            // This must run after the collider lists are filled and HeightMap is cloned; otherwise
            // it bakes nothing or alters the visual grid.
            map.BakeColliders();
            return map;
        }

        /// <summary>Raises every cell whose centre lies inside a collider to the collider's top.</summary>
        private void BakeColliders()
        {
            for (int x = 0; x < HeightMap.GetLength(0); x++)
                for (int z = 0; z < HeightMap.GetLength(1); z++)
                {
                    // Cell (3, 4) is tested at (3.5, 4.5). Box bounds are inclusive on both sides.
                    var centre = new Vector2(x + 0.5f, z + 0.5f);
                    // Starting at 0 means a cell outside every collider keeps its terrain height.
                    float top = 0f;
                    foreach (var b in BoxColliders)
                        if (centre.X >= Math.Min(b.Min.X, b.Max.X) && centre.X <= Math.Max(b.Min.X, b.Max.X) &&
                            centre.Y >= Math.Min(b.Min.Y, b.Max.Y) && centre.Y <= Math.Max(b.Min.Y, b.Max.Y))
                            top = Math.Max(top, b.Top);
                    foreach (var c in CylinderColliders)
                        if (Vector2.Distance(centre, c.Center) <= c.Radius)
                            top = Math.Max(top, c.Top);
                    // Top 2.3 m gives round(18.4) = 18 eighths. A cell already at 20 stays 20,
                    // because baking only raises cells. Results above 255 are clamped to 255.
                    HeightMap[x, z] = (byte)Math.Clamp(Math.Max(HeightMap[x, z], (int)MathF.Round(top * 8f)), 0, 255);
                }
        }

        /// <summary>
        /// A missing or non-array property yields no entries, so towers, fields and colliders are
        /// optional. The properties read with GetProperty throw when they are absent.
        /// </summary>
        private static IEnumerable<JsonElement> Entries(JsonElement root, string name) =>
            root.TryGetProperty(name, out var list) && list.ValueKind == JsonValueKind.Array
                ? list.EnumerateArray()
                : (IEnumerable<JsonElement>)System.Array.Empty<JsonElement>();

        private static Vector2 Vec(JsonElement p) => new Vector2(p[0].GetSingle(), p[1].GetSingle());

        private static ShortVector2 Cell(JsonElement p) => new ShortVector2(p[0].GetInt32(), p[1].GetInt32());

        private static ShortVector2[] Cells(JsonElement list)
        {
            var cells = new List<ShortVector2>();
            foreach (var p in list.EnumerateArray()) cells.Add(Cell(p));
            return cells.ToArray();
        }

        /// <summary>JSON rows are z, columns x.</summary>
        private static byte[,] Heights(JsonElement rows)
        {
            // Width is taken from the first row. The result is indexed [x, z], while the JSON
            // nests z outermost.
            int depth = rows.GetArrayLength();
            int width = rows[0].GetArrayLength();
            var heights = new byte[width, depth];
            for (int z = 0; z < depth; z++)
                for (int x = 0; x < width; x++)
                    heights[x, z] = rows[z][x].GetByte();
            return heights;
        }
    }
}
