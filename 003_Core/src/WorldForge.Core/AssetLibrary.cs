/*
 * Answers questions about assets in a project and exports them. Usage lookup walks every world,
 * entity and component and recursively searches each component's property JSON for a string equal
 * to the asset id. Removal is allowed only when that lookup finds nothing. Filtering combines a
 * favourites switch with a case-insensitive text query. Export copies the asset file and a JSON
 * metadata sidecar into a per-user library folder.
 */
using System.Text.Json.Nodes;

namespace WorldForge.Core;

public static class AssetLibrary
{
    public static IReadOnlyList<AssetUsage> FindUsages(WorldForgeProject project, string assetId)
    {
        List<AssetUsage> usages = [];
        foreach (WorldDocument world in project.Worlds)
            foreach (EntityDocument entity in world.Entities)
                foreach (SceneComponent component in entity.Components)
                    if (ContainsAssetId(component.Properties, assetId)) usages.Add(new(world.Name, entity.Name, component.Type));
        return usages;
    }

    public static bool CanRemove(WorldForgeProject project, string assetId, out IReadOnlyList<AssetUsage> usages)
    {
        // The found usages are handed back even when removal is refused, so the caller can show
        // what still refers to the asset.
        usages = FindUsages(project, assetId);
        return usages.Count == 0;
    }

    public static IEnumerable<AssetRecord> Filter(IEnumerable<AssetRecord> assets, string? query, bool favouritesOnly = false)
    {
        string? q = query?.Trim();
        // A null or blank query matches every asset; otherwise it matches a substring of the name,
        // collection, media type or any tag.
        return assets.Where(x => (!favouritesOnly || x.IsFavourite) && (string.IsNullOrWhiteSpace(q) || x.Name.Contains(q, StringComparison.OrdinalIgnoreCase) || x.Collection.Contains(q, StringComparison.OrdinalIgnoreCase) || x.MediaType.Contains(q, StringComparison.OrdinalIgnoreCase) || x.Tags.Any(t => t.Contains(q, StringComparison.OrdinalIgnoreCase))));
    }

    public static async Task<string> AddToGlobalLibraryAsync(string projectRoot, AssetRecord asset, string? globalRoot = null, CancellationToken cancellationToken = default)
    {
        // Without an explicit root, the library lives under the user's local application data
        // folder.
        globalRoot ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VALDETIX Software", "WorldForge Ultimate", "Asset Library");
        Directory.CreateDirectory(globalRoot);
        string source = SafePaths.ResolveWithin(projectRoot, asset.RelativePath);
        if (!File.Exists(source)) throw new FileNotFoundException("The project asset is missing.", source);
        string extension = Path.GetExtension(source).ToLowerInvariant();
        // Takes up to the first 16 characters of the hash; a shorter hash is used whole.
        string fileName = $"{asset.Sha256[..Math.Min(16, asset.Sha256.Length)]}-{SafePaths.SanitizeFileName(asset.Name)}{extension}";
        string destination = SafePaths.ResolveWithin(globalRoot, fileName);
        // An existing library copy is kept, but the metadata sidecar next to it is rewritten on
        // every call.
        if (!File.Exists(destination)) File.Copy(source, destination);
        await AtomicFiles.WriteTextAsync(destination + ".worldforge-asset.json", System.Text.Json.JsonSerializer.Serialize(asset, ProjectJson.Options), cancellationToken);
        return destination;
    }

    /// <summary>
    /// Matches string values exactly and case-sensitively at any nesting depth; property names and
    /// non-string values never match.
    /// </summary>
    static bool ContainsAssetId(System.Text.Json.Nodes.JsonNode? node, string assetId) => node switch
    {
        JsonValue value when value.TryGetValue<string>(out string? s) => s == assetId,
        JsonObject obj => obj.Any(x => ContainsAssetId(x.Value, assetId)),
        JsonArray arr => arr.Any(x => ContainsAssetId(x, assetId)),
        _ => false,
    };
}
