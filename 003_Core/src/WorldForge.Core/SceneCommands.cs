/*
 * Builds and edits scene entities. It turns an imported asset into a positioned entity with one
 * component chosen by media type or extension, clones entities with fresh ids, and groups or
 * ungroups entities through ParentId.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WorldForge.Core;

public static class SceneCommands
{
    public static EntityDocument CreateFromAsset(AssetRecord asset, Vector3Data position)
    {
        ArgumentNullException.ThrowIfNull(asset);
        ArgumentNullException.ThrowIfNull(position);
        // The extension is lowercased so the mesh check matches names like MODEL.GLB, while media
        // types are compared case-insensitively.
        var ext = Path.GetExtension(asset.RelativePath).ToLowerInvariant();
        SceneComponent component;
        // An image-typed .hdr file skips Image and throws below. Width keeps the aspect ratio at
        // height 2, clamped to 0.25..12: 2000x1000 gives 4, and a non-positive width gives 2.
        if (asset.MediaType.StartsWith("image/", StringComparison.OrdinalIgnoreCase) && ext != ".hdr")
            component = new SceneComponent { Type = "Image", Properties = new JsonObject { ["assetId"] = asset.Id, ["width"] = asset.Dimensions.X > 0 ? Math.Clamp(asset.Dimensions.X / Math.Max(1, asset.Dimensions.Y) * 2, .25, 12) : 2, ["height"] = 2 } };
        else if (asset.MediaType.StartsWith("audio/", StringComparison.OrdinalIgnoreCase))
            component = new SceneComponent { Type = "Audio", Properties = new JsonObject { ["assetId"] = asset.Id, ["volume"] = .7, ["loop"] = false } };
        else if (asset.MediaType.StartsWith("video/", StringComparison.OrdinalIgnoreCase))
            component = new SceneComponent { Type = "Video", Properties = new JsonObject { ["assetId"] = asset.Id, ["width"] = 3, ["height"] = 1.7, ["muted"] = true } };
        else if (ext is ".glb" or ".gltf" or ".obj" or ".fbx")
            component = new SceneComponent { Type = "Mesh", Properties = new JsonObject { ["assetId"] = asset.Id, ["castShadow"] = true, ["receiveShadow"] = true } };
        else throw new InvalidOperationException(ext + " assets are imported but cannot be placed as scene objects. Use the environment or project settings designed for that asset type.");
        return new() { Name = asset.Name, Transform = new() { Position = new(position.X, position.Y, position.Z) }, Components = [component] };
    }
    public static EntityDocument Duplicate(EntityDocument source, double offsetX = 1)
    {
        // The serialize-and-read-back round trip yields a deep copy, so the clone shares no
        // component or transform objects with the source.
        var copy = JsonSerializer.Deserialize<EntityDocument>(JsonSerializer.Serialize(source, ProjectJson.Options), ProjectJson.Options)!;
        // New ids and an empty ParentId make the copy a separate root entity, shifted along X so
        // it does not sit on the original.
        copy.Id = Ids.New("entity"); copy.ParentId = ""; copy.Name += " Copy"; copy.Transform.Position.X += offsetX;
        foreach (var c in copy.Components) c.Id = Ids.New("component");
        foreach (var b in copy.Behaviors) b.Id = Ids.New("behavior");
        return copy;
    }
    public static EntityDocument Group(WorldDocument world, IReadOnlyCollection<EntityDocument> entities, string name = "Group")
    {
        if (entities.Count < 2) throw new ArgumentException("At least two entities are required.", nameof(entities));
        // Membership is checked before anything changes, so a failure leaves the world untouched.
        if (entities.Any(x => !world.Entities.Contains(x))) throw new InvalidOperationException("Every grouped entity must belong to the world.");
        var group = new EntityDocument { Name = name }; world.Entities.Add(group);
        // Children stay in world.Entities and are linked only through ParentId.
        foreach (var e in entities) e.ParentId = group.Id; return group;
    }
    /// <summary>
    /// Detaches each entity whose ParentId matches and returns how many; the group entity itself
    /// stays in the world.
    /// </summary>
    public static int Ungroup(WorldDocument world, EntityDocument group)
    { var n = 0; foreach (var child in world.Entities.Where(x => x.ParentId == group.Id)) { child.ParentId = ""; n++; } return n; }
}
