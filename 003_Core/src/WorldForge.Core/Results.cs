/*
 * Result records and a capability enum; only AssetOptimizationResult derives values from its byte
 * counts.
 */
namespace WorldForge.Core;

public sealed record AssetUsage(string WorldName, string EntityName, string ComponentType);

public sealed record AssetOptimizationResult(bool Supported, bool Generated, string Status, AssetVariantRecord? Variant, long OriginalBytes, long VariantBytes)
{
    /// <summary>
    /// Zero unless a variant was generated; negative if the variant is larger.
    /// </summary>
    public long SavedBytes => Generated ? OriginalBytes - VariantBytes : 0;
    /// <summary>
    /// For example, 400 of 1600 bytes gives 0.25; a zero original size gives 0 instead of dividing
    /// by zero.
    /// </summary>
    public double Ratio => OriginalBytes == 0 ? 0 : VariantBytes / (double)OriginalBytes;
}

public sealed record ModelInspection(int PolygonCount, List<string> AnimationClips);

public sealed record NavMeshBakeResult(int WalkableCells, int BlockedCells, int Vertices, int Triangles, string SourceHash, DateTimeOffset BakedUtc);

public enum AiCapability { TextTo3D, Scene, Edit, Script }
