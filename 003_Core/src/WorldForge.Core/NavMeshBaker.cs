/*
 * Bakes a flat grid navigation mesh centred on a surface entity, reading its settings from a JSON
 * property bag and writing the mesh and statistics back into that same bag. Bake clamps each
 * setting and builds a padded axis-aligned footprint for every other entity that has an enabled
 * NavigationObstacle component. It then walks the grid cell by cell, skipping cells whose centre
 * lies inside any footprint and emitting two triangles per remaining cell over shared corner
 * vertices. A SHA-256 hash of the inputs is stored beside the mesh.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WorldForge.Core;

public static class NavMeshBaker
{
    public static NavMeshBakeResult Bake(WorldDocument world, EntityDocument surfaceEntity, JsonObject properties)
    {
        var width = Bounded(properties, "width", 30, .5, 2000);
        var depth = Bounded(properties, "depth", 30, .5, 2000);
        var cell = Bounded(properties, "cellSize", .75, .1, 20);
        var agentRadius = Bounded(properties, "agentRadius", .35, 0, 20);
        var walkableY = Bounded(properties, "walkableY", 0, -10000, 10000);
        // The clamped value is truncated, so 20000.9 becomes 20000.
        var maxCells = (int)Bounded(properties, "maxCells", 20000, 4, 100000);
        // Ceiling makes the grid at least as wide as requested: width 30 with cell .75 gives 40
        // columns, while width 1 gives 2 columns spanning 1.5.
        var cols = Math.Max(1, (int)Math.Ceiling(width / cell));
        var rows = Math.Max(1, (int)Math.Ceiling(depth / cell));
        // Checked before any vertex is built: bounds 2000 by 2000 with cell .1 would need 20000 ×
        // 20000 cells, far above even the 100000 ceiling.
        if ((long)cols * rows > maxCells)
            throw new InvalidOperationException($"Navmesh requires {(long)cols * rows:N0} cells, above the configured {maxCells:N0} limit. Increase cell size or reduce bounds.");

        // Half of the rounded grid extent (cols * cell, not width) is subtracted, so any overhang
        // from rounding is split evenly around the surface centre.
        var originX = surfaceEntity.Transform.Position.X - cols * cell / 2;
        var originZ = surfaceEntity.Transform.Position.Z - rows * cell / 2;
        // Every vertex gets this one height, so the mesh is flat at the surface's Y plus the
        // walkableY offset.
        var worldY = surfaceEntity.Transform.Position.Y + walkableY;
        var obstacles = world.Entities
            .Where(e => e.Id != surfaceEntity.Id)
            .Select(e => Obstacle(e, agentRadius))
            .Where(x => x is not null)
            .Cast<ObstacleBounds>()
            .ToList();

        var vertices = new JsonArray();
        var triangles = new JsonArray();
        // Maps grid corner coordinates to vertex indices so neighbouring cells share corners;
        // corners of blocked cells are never created unless a walkable neighbour needs them.
        var indices = new Dictionary<(int X, int Z), int>();
        int Vertex(int gx, int gz)
        {
            if (indices.TryGetValue((gx, gz), out var existing)) return existing;
            var index = vertices.Count;
            indices[(gx, gz)] = index;
            vertices.Add(new JsonArray(originX + gx * cell, worldY, originZ + gz * cell));
            return index;
        }
        var walkable = 0;
        var blocked = 0;
        for (var gz = 0; gz < rows; gz++)
        for (var gx = 0; gx < cols; gx++)
        {
            var centerX = originX + (gx + .5) * cell;
            var centerZ = originZ + (gz + .5) * cell;
            // Only the cell centre is tested, with inclusive edges, so a cell partly covered by an
            // obstacle stays walkable if its centre is clear.
            if (obstacles.Any(o => centerX >= o.MinX && centerX <= o.MaxX && centerZ >= o.MinZ && centerZ <= o.MaxZ))
            {
                blocked++;
                continue;
            }
            // Corners go round the cell in order, and the two triangles split it along the a–c
            // diagonal, so triangles.Count is always twice the walkable count.
            var a = Vertex(gx, gz); var b = Vertex(gx + 1, gz); var c = Vertex(gx + 1, gz + 1); var d = Vertex(gx, gz + 1);
            triangles.Add(new JsonArray(a, b, c));
            triangles.Add(new JsonArray(a, c, d));
            walkable++;
        }

        // The hash covers the surface position, the clamped settings and the obstacle bounds in
        // entity order; maxCells and the surface's rotation do not affect it.
        var source = JsonSerializer.Serialize(new
        {
            surfaceEntity.Transform.Position,
            width,
            depth,
            cell,
            agentRadius,
            walkableY,
            obstacles
        }, ProjectJson.Options);
        var sourceHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(source)));
        var baked = DateTimeOffset.UtcNow;
        // Clamped values replace what the caller supplied, so the stored settings are the ones
        // actually used.
        properties["width"] = width; properties["depth"] = depth; properties["cellSize"] = cell;
        properties["agentRadius"] = agentRadius; properties["walkableY"] = walkableY; properties["maxCells"] = maxCells;
        properties["vertices"] = vertices; properties["triangles"] = triangles;
        properties["walkableCells"] = walkable; properties["blockedCells"] = blocked;
        properties["sourceHash"] = sourceHash; properties["bakedUtc"] = baked.ToString("O");
        return new(walkable, blocked, vertices.Count, triangles.Count, sourceHash, baked);
    }

    private static ObstacleBounds? Obstacle(EntityDocument entity, double agentRadius)
    {
        // Only the first matching component counts; it must be enabled both on the component and
        // through an optional "enabled" property that defaults to true.
        var component = entity.Components.FirstOrDefault(x => x.Type == "NavigationObstacle" && x.Enabled && (x.Properties["enabled"]?.GetValue<bool>() ?? true));
        if (component is null) return null;
        var size = Size(entity);
        var scale = entity.Transform.Scale;
        var halfX = Math.Abs(size.X * scale.X) / 2;
        var halfZ = Math.Abs(size.Z * scale.Z) / 2;
        var yaw = entity.Transform.Rotation.Y * Math.PI / 180;
        // rx and rz are half extents of the box enclosing the rectangle rotated by yaw: a 2 × 2
        // footprint at 45° gives 0.707 + 0.707 ≈ 1.414 on each axis.
        var rx = Math.Abs(Math.Cos(yaw)) * halfX + Math.Abs(Math.Sin(yaw)) * halfZ;
        var rz = Math.Abs(Math.Sin(yaw)) * halfX + Math.Abs(Math.Cos(yaw)) * halfZ;
        // Padding is the agent radius plus the component's own padding, which defaults to .1.
        var padding = agentRadius + Bounded(component.Properties, "padding", .1, 0, 20);
        var position = entity.Transform.Position;
        return new(position.X - rx - padding, position.X + rx + padding, position.Z - rz - padding, position.Z + rz + padding, entity.Id);
    }

    private static Vector3Data Size(EntityDocument entity)
    {
        // The first Mesh or Collider component with a size array of at least three elements wins;
        // each missing or unparsable element falls back to 1, and with no such component the size
        // is a unit cube.
        foreach (var component in entity.Components.Where(x => x.Type is "Mesh" or "Collider"))
        {
            if (component.Properties["size"] is JsonArray arr && arr.Count >= 3)
                return new(Read(arr[0], 1), Read(arr[1], 1), Read(arr[2], 1));
        }
        return new(1, 1, 1);
    }

    /// <summary>
    /// Parses the node's text with the invariant culture so "1.5" reads the same under any locale;
    /// a missing or non-numeric node yields the fallback.
    /// </summary>
    private static double Read(JsonNode? node, double fallback) =>
        double.TryParse(node?.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : fallback;
    /// <summary>
    /// A missing or unparsable key gives the fallback, and the result is then clamped into [min,
    /// max].
    /// </summary>
    private static double Bounded(JsonObject value, string key, double fallback, double min, double max) =>
        Math.Clamp(Read(value[key], fallback), min, max);
    private sealed record ObstacleBounds(double MinX, double MaxX, double MinZ, double MaxZ, string EntityId);
}
