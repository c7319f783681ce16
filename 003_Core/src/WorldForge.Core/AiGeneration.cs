/*
 * Plain data types for AI generation jobs, attributions, validation findings and site builds, made
 * only of settable properties and their defaults. AiGenerationRecord follows one job from prompt
 * to output asset. It keeps both a free-text Status and an AiJobState, along with cost, licence
 * and output-hash fields. Every BuildOptions switch starts on, and BuildReport gathers totals,
 * file paths and ValidationIssue entries for a finished build.
 */
namespace WorldForge.Core;

public sealed class AiGenerationRecord
{
    /// <summary>
    /// Ids.New gives each new instance a fresh value, for example "ai_" followed by 32 hex digits.
    /// A deserialised record instead takes the id its JSON carries.
    /// </summary>
    public string Id { get; set; } = Ids.New("ai");
    public string ProviderId { get; set; } = "";
    /// <summary>
    /// This is stored as a string, so the default is "TextTo3D" exactly as ToString gives it, not
    /// the camelCase form ProjectJson writes for enum-typed properties.
    /// </summary>
    public string Capability { get; set; } = AiCapability.TextTo3D.ToString();
    public string Prompt { get; set; } = "";
    public string Status { get; set; } = "Queued";
    public AiJobState State { get; set; }
    public int ProgressPercent { get; set; }
    public string OutputAssetId { get; set; } = "";
    public string Error { get; set; } = "";
    public string Model { get; set; } = "";
    /// <summary>
    /// The type is nullable so an unknown cost stays absent, and ProjectJson.Options leave null
    /// values out when writing.
    /// </summary>
    public decimal? EstimatedCost { get; set; }
    public decimal? ReportedCost { get; set; }
    public string CostCurrency { get; set; } = "USD";
    public string Licence { get; set; } = "";
    public string Creator { get; set; } = "";
    public string SourceUrl { get; set; } = "";
    public string Provenance { get; set; } = "";
    public List<string> Warnings { get; set; } = [];
    public long OutputBytes { get; set; }
    public string OutputSha256 { get; set; } = "";
    public string ProviderResponseExcerpt { get; set; } = "";
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class AttributionRecord
{
    public string AssetId { get; set; } = "";
    public string Creator { get; set; } = "";
    public string Licence { get; set; } = "";
    public string SourceUrl { get; set; } = "";
    public string Notice { get; set; } = "";
}

public sealed class ValidationIssue
{
    public string Severity { get; set; } = "Info";
    public string Code { get; set; } = "";
    public string Message { get; set; } = "";
    public string Location { get; set; } = "";
}

public sealed class BuildOptions
{
    public bool Production { get; set; } = true;
    public bool Minify { get; set; } = true;
    public bool CacheBust { get; set; } = true;
    public bool IncludePwa { get; set; } = true;
    public bool OptimizeAssets { get; set; } = true;
    public bool FailOnErrors { get; set; } = true;
}

public sealed class BuildReport
{
    public bool Success { get; set; }
    public DateTimeOffset CompletedUtc { get; set; } = DateTimeOffset.UtcNow;
    public string OutputPath { get; set; } = "";
    public long TotalBytes { get; set; }
    public int AssetCount { get; set; }
    public int WorldCount { get; set; }
    public int EntityCount { get; set; }
    public int EstimatedTriangles { get; set; }
    public List<ValidationIssue> Issues { get; set; } = [];
    public List<string> Files { get; set; } = [];
}
