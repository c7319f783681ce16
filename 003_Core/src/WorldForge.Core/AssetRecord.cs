/*
 * Catalogue entries for imported assets. AssetRecord describes one file by path, media type, size,
 * hash, geometry stats and licensing. It owns a list of AssetVariantRecord entries, each a
 * separate file for one profile with its own size and hash.
 */
namespace WorldForge.Core;

public sealed class AssetRecord
{
    public string Id { get; set; } = Ids.New("asset");
    public string Name { get; set; } = "Asset";
    public string RelativePath { get; set; } = "";
    public string MediaType { get; set; } = "application/octet-stream";
    public long ByteLength { get; set; }
    public string Sha256 { get; set; } = "";
    public int PolygonCount { get; set; }
    public Vector3Data Dimensions { get; set; } = new(0, 0, 0);
    public List<string> AnimationClips { get; set; } = [];
    public string ThumbnailRelativePath { get; set; } = "";
    /// <summary>
    /// This is not initialised, so new assets start at TrustLevel's zero value.
    /// </summary>
    public TrustLevel Trust { get; set; }
    public string Licence { get; set; } = "User supplied";
    public string Attribution { get; set; } = "";
    public string Collection { get; set; } = "Project";
    public List<string> Tags { get; set; } = [];
    public bool GenerateCollision { get; set; }
    public int LodLevels { get; set; }
    public bool IsFavourite { get; set; }
    public List<AssetVariantRecord> Variants { get; set; } = [];
}

public sealed class AssetVariantRecord
{
    /// <summary>
    /// The defaults describe a "mobile" WebP image, and Width and Height start at 0.
    /// </summary>
    public string Profile { get; set; } = "mobile";
    public string RelativePath { get; set; } = "";
    public string MediaType { get; set; } = "image/webp";
    public int Width { get; set; }
    public int Height { get; set; }
    public long ByteLength { get; set; }
    public string Sha256 { get; set; } = "";
}
