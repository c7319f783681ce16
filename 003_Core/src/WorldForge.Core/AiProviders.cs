/*
 * Produces 3D model files for a project through pluggable providers and tracks each generation as
 * a job awaiting user approval. ProceduralGeometryProvider writes OBJ text built by ObjFactory,
 * and HttpAiAssetProvider posts the prompt to a configured endpoint and downloads the returned
 * asset. Both write into assets/models/generated under the project root and report failures
 * through a result with Success false and a Status message. AiJobManager runs a provider in the
 * background, copies the result's metadata, size and SHA-256 onto an AiGenerationRecord, and moves
 * it through Running, AwaitingApproval and then Accepted, Rejected, Failed or Cancelled, raising
 * JobChanged on every change.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WorldForge.Core;

/// <summary>
/// Per-provider settings; CredentialKey names an entry in the credential store, and leaving it
/// blank means requests are sent without an Authorization header.
/// </summary>
public sealed class AiProviderConfiguration
{
    public string ProviderId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Endpoint { get; set; } = "";
    public string Model { get; set; } = "";
    public string CredentialKey { get; set; } = "";
    public Dictionary<string, string> Settings { get; set; } = [];
}

/// <summary>
/// Input to one generation; ApprovedMaximumCost is sent to HTTP providers as maximumCost and stored
/// on the job record as its estimated cost.
/// </summary>
public sealed class AiGenerationRequest
{
    public string Capability { get; set; } = "TextTo3D";
    public string Prompt { get; set; } = "";
    public string ProjectRoot { get; set; } = "";
    public string? SourceAssetPath { get; set; }
    public string? SelectedEntityJson { get; set; }
    public decimal? ApprovedMaximumCost { get; set; }
    public string RequestedLicence { get; set; } = "";
    public string RequestedCreator { get; set; } = "";
    public string RequestedSourceUrl { get; set; } = "";
}

/// <summary>
/// Success false with an explanatory Status is the normal failure path; ProviderResponse carries a
/// truncated excerpt of the raw reply.
/// </summary>
public sealed class AiGenerationResult
{
    public bool Success { get; set; }
    public string Status { get; set; } = "";
    public string OutputFile { get; set; } = "";
    public string SuggestedName { get; set; } = "";
    public decimal? ReportedCost { get; set; }
    public string CostCurrency { get; set; } = "USD";
    public string Licence { get; set; } = "";
    public string Creator { get; set; } = "";
    public string SourceUrl { get; set; } = "";
    public string Provenance { get; set; } = "";
    public string ProviderResponse { get; set; } = "";
    public List<string> Warnings { get; set; } = [];
}

public sealed class ProceduralGeometryProvider : IAiAssetProvider
{
    public string Id => "worldforge.procedural";
    public string DisplayName => "WorldForge Procedural Geometry";
    public IReadOnlyCollection<string> Capabilities => ["TextTo3D", "Scene", "Edit", "Script"];

    /// <summary>
    /// Needs no endpoint or credential, so it reports ready for any configuration.
    /// </summary>
    public bool IsConfigured(AiProviderConfiguration configuration, ICredentialStore credentials, out string reason)
    {
        reason = "Ready — local deterministic geometry provider";
        return true;
    }

    public async Task<AiGenerationResult> GenerateAsync(
        AiGenerationRequest request,
        AiProviderConfiguration configuration,
        ICredentialStore credentials,
        IProgress<int>? progress,
        CancellationToken cancellationToken)
    {
        // A blank prompt yields a failed result rather than an exception.
        if (string.IsNullOrWhiteSpace(request.Prompt)) return new() { Status = "Prompt is required." };
        progress?.Report(10);
        await Task.Delay(40, cancellationToken);

        var lower = request.Prompt.ToLowerInvariant();
        // Keywords are tested in order, so the first match wins: "red portal with blue trim" gives
        // red and portal. The colour only ends up in a comment line of the OBJ header.
        var color = lower.Contains("red") ? "red" : lower.Contains("blue") ? "blue" : lower.Contains("green") ? "green" : "cyan";
        // "shelf" also matches "shelves"; any prompt with none of the keywords falls back to a
        // plain box.
        var kind = lower.Contains("portal") ? "portal" : lower.Contains("shelf") ? "shelves" : lower.Contains("kiosk") ? "kiosk" : "object";
        var directory = SafePaths.ResolveWithin(request.ProjectRoot, "assets/models/generated");
        Directory.CreateDirectory(directory);
        var stamp = SafePaths.SanitizeFileName($"{kind}-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}");
        var name = stamp;
        // Avoids overwriting earlier output from the same second: portal-20240101-120000, then
        // portal-20240101-120000-2, -3 and so on.
        for (var n = 2; File.Exists(Path.Combine(directory, name + ".obj")); n++) name = $"{stamp}-{n}";
        var output = Path.Combine(directory, name + ".obj");
        progress?.Report(35);

        string obj = kind switch
        {
            "portal" => ObjFactory.Portal(name),
            "shelves" => ObjFactory.Shelves(name),
            "kiosk" => ObjFactory.Kiosk(name),
            _ => ObjFactory.Box(name)
        };
        // Newlines in the prompt are flattened so the prompt stays inside a single OBJ comment
        // line.
        await AtomicFiles.WriteTextAsync(output, $"# Generated locally by WorldForge Procedural Geometry\n# Prompt: {request.Prompt.Replace("\n", " ")}\n# Suggested material color: {color}\n{obj}", cancellationToken);
        progress?.Report(90);
        await Task.Delay(30, cancellationToken);
        progress?.Report(100);
        return new()
        {
            Success = true,
            Status = "Generated local low-poly OBJ; review required before project import.",
            OutputFile = output,
            SuggestedName = name,
            Creator = "VALDETIX WorldForge deterministic generator",
            Licence = "User project asset",
            Provenance = "Generated locally from the recorded prompt; no external AI service was called.",
            Warnings = [ "Procedural output does not contain textures. Assign a material after approval." ]
        };
    }
}

public sealed class HttpAiAssetProvider(string id, string displayName, IReadOnlyCollection<string> capabilities) : IAiAssetProvider
{
    /// <summary>
    /// One client shared by all instances; the long timeout allows for slow generation and large
    /// downloads.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromMinutes(15) };
    public string Id { get; } = id;
    public string DisplayName { get; } = displayName;
    public IReadOnlyCollection<string> Capabilities { get; } = capabilities;

    public bool IsConfigured(AiProviderConfiguration configuration, ICredentialStore credentials, out string reason)
    {
        // Only absolute http or https endpoints are accepted.
        if (!Uri.TryCreate(configuration.Endpoint, UriKind.Absolute, out var endpoint) || endpoint.Scheme is not ("https" or "http")) { reason = "A valid HTTP(S) endpoint is required."; return false; }
        // Plain HTTP passes only when the host is a loopback address, so secrets never travel
        // unencrypted off the machine.
        if (endpoint.Scheme == "http" && !endpoint.IsLoopback) { reason = "Plain HTTP is allowed only for local services."; return false; }
        // A configured but absent credential blocks the provider instead of silently sending an
        // unauthenticated request.
        if (!string.IsNullOrWhiteSpace(configuration.CredentialKey) && credentials.Get(configuration.CredentialKey) is null) { reason = "The configured credential is missing from Windows Credential Manager."; return false; }
        reason = "Configured";
        return true;
    }

    public async Task<AiGenerationResult> GenerateAsync(AiGenerationRequest request, AiProviderConfiguration configuration, ICredentialStore credentials, IProgress<int>? progress, CancellationToken cancellationToken)
    {
        // Re-validates here because GenerateAsync may be called without a prior IsConfigured
        // check.
        if (!IsConfigured(configuration, credentials, out var reason)) return new() { Status = reason };
        progress?.Report(5);
        using var message = new HttpRequestMessage(HttpMethod.Post, configuration.Endpoint);
        var secret = string.IsNullOrWhiteSpace(configuration.CredentialKey) ? null : credentials.Get(configuration.CredentialKey);
        if (!string.IsNullOrWhiteSpace(secret)) message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", secret);
        message.Content = new StringContent(JsonSerializer.Serialize(new {
            capability = request.Capability,
            prompt = request.Prompt,
            model = configuration.Model,
            maximumCost = request.ApprovedMaximumCost,
            licence = request.RequestedLicence,
            settings = configuration.Settings
        }, ProjectJson.Options), Encoding.UTF8, "application/json");
        progress?.Report(15);
        // Headers-read completion lets the status be checked before the body, though the body is
        // then read fully as a string.
        using var response = await Client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        // Error bodies are kept up to 2000 characters for diagnosis.
        if (!response.IsSuccessStatusCode) return new() { Status = $"Provider returned HTTP {(int)response.StatusCode}.", ProviderResponse = content[..Math.Min(2000, content.Length)] };
        progress?.Report(75);
        using var doc = JsonDocument.Parse(content);
        var root = doc.RootElement;
        // "assetUrl" is preferred; "url" is read only when "assetUrl" is absent.
        string? assetUrl = root.TryGetProperty("assetUrl", out var urlProperty) ? urlProperty.GetString() : root.TryGetProperty("url", out var fallback) ? fallback.GetString() : null;
        if (string.IsNullOrWhiteSpace(assetUrl)) return new() { Status = "Provider response contained no asset URL.", ProviderResponse = content[..Math.Min(4000, content.Length)] };
        // Only HTTPS asset URLs are downloaded, even when the endpoint itself is local HTTP.
        if (!Uri.TryCreate(assetUrl, UriKind.Absolute, out var asset) || asset.Scheme != "https") return new() { Status = "Provider returned an unsafe asset URL." };
        var extension = Path.GetExtension(asset.AbsolutePath).ToLowerInvariant();
        // The extension comes from the URL path, lower-cased with its dot, and must be a key in
        // AssetImporter's allowed table.
        if (!AssetImporter.Allowed.ContainsKey(extension)) return new() { Status = $"Provider returned unsupported asset type {extension}." };
        var directory = SafePaths.ResolveWithin(request.ProjectRoot, "assets/models/generated");
        Directory.CreateDirectory(directory);
        // The provider's suggested name is sanitised before use as a file name; "generated" is
        // used when none is given.
        var name = SafePaths.SanitizeFileName(root.TryGetProperty("name", out var suggestion) ? suggestion.GetString() ?? "generated" : "generated");
        var output = Path.Combine(directory, name + extension);
        using var download = await Client.GetAsync(asset, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        // A failed download throws, which AiJobManager records as a failed job.
        download.EnsureSuccessStatusCode();
        // An early rejection works only when the server sends Content-Length; the counted loop
        // below enforces the same 524,288,000-byte limit otherwise.
        if (download.Content.Headers.ContentLength is > 500L * 1024 * 1024) return new() { Status = "Provider asset exceeds the 500 MB approval limit." };
        await using var remote = await download.Content.ReadAsStreamAsync(cancellationToken);
        // Picks the first free name: model.glb, then model-2.glb, model-3.glb.
        for (var n = 2; File.Exists(output); n++) output = Path.Combine(directory, $"{name}-{n}{extension}");
        // CreateNew throws if the file appeared after the existence check, so an existing file is
        // never overwritten.
        await using var local = new FileStream(output, FileMode.CreateNew);
        var buffer = new byte[81920];
        long total = 0;
        int read;
        while ((read = await remote.ReadAsync(buffer, cancellationToken)) > 0)
        {
            total += read;
            // The stream is closed before deleting so the partial file is not locked.
            if (total > 500L * 1024 * 1024) { local.Close(); File.Delete(output); return new() { Status = "Provider asset exceeded the 500 MB approval limit while downloading." }; }
            await local.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
        }
        progress?.Report(100);
        return new()
        {
            Success = true,
            Status = "Provider output downloaded; review required before import.",
            OutputFile = output,
            SuggestedName = Path.GetFileNameWithoutExtension(output),
            ReportedCost = root.TryGetProperty("reportedCost", out var cost) && cost.TryGetDecimal(out var decimalCost) ? decimalCost : null,
            CostCurrency = root.TryGetProperty("currency", out var currency) ? currency.GetString() ?? "USD" : "USD",
            Licence = root.TryGetProperty("licence", out var licence) ? licence.GetString() ?? "" : "",
            Creator = root.TryGetProperty("creator", out var creator) ? creator.GetString() ?? "" : "",
            SourceUrl = root.TryGetProperty("sourceUrl", out var source) ? source.GetString() ?? "" : "",
            Provenance = root.TryGetProperty("provenance", out var provenance) ? provenance.GetString() ?? "" : "",
            ProviderResponse = content[..Math.Min(4000, content.Length)]
        };
    }
}

public sealed class AiJobManager
{
    /// <summary>
    /// Keyed by record Id; entries are never removed, so finished jobs stay listed and retryable.
    /// </summary>
    private readonly ConcurrentDictionary<string, JobContext> jobs = new();
    public event EventHandler<AiGenerationRecord>? JobChanged;
    /// <summary>
    /// A snapshot, newest first; later changes to the dictionary do not affect the returned array.
    /// </summary>
    public IReadOnlyCollection<AiGenerationRecord> Jobs => jobs.Values.Select(x => x.Record).OrderByDescending(x => x.CreatedUtc).ToArray();

    public AiGenerationRecord Start(IAiAssetProvider provider, AiGenerationRequest request, AiProviderConfiguration configuration, ICredentialStore credentials)
    {
        var record = new AiGenerationRecord { ProviderId = provider.Id, Capability = request.Capability, Prompt = request.Prompt, Model = configuration.Model, EstimatedCost = request.ApprovedMaximumCost, Licence = request.RequestedLicence, Creator = request.RequestedCreator, SourceUrl = request.RequestedSourceUrl };
        var cts = new CancellationTokenSource();
        // The job is registered before it starts, so Cancel works as soon as Start returns.
        jobs[record.Id] = new(record, cts, provider, request, configuration, credentials);
        // Not awaited; RunAsync catches every exception and turns it into a state change, so the
        // discarded task does not fault.
        _ = RunAsync(record, cts, provider, request, configuration, credentials);
        return record;
    }
    /// <summary>
    /// Returns true for any known job, even one already finished, where cancelling has no effect.
    /// </summary>
    public bool Cancel(string id) { if (!jobs.TryGetValue(id, out var job)) return false; job.Cancellation.Cancel(); return true; }
    /// <summary>
    /// Accept and Reject act only while the job awaits approval; a second call finds another state
    /// and returns false.
    /// </summary>
    public bool Accept(string id) { if (!jobs.TryGetValue(id, out var job) || job.Record.State != AiJobState.AwaitingApproval) return false; Update(job.Record, AiJobState.Accepted, 100, "Accepted"); return true; }
    public bool Reject(string id) { if (!jobs.TryGetValue(id, out var job) || job.Record.State != AiJobState.AwaitingApproval) return false; Update(job.Record, AiJobState.Rejected, 100, "Rejected"); return true; }
    /// <summary>
    /// A retry starts a new job with a new record and the same inputs; the original record stays in
    /// the list unchanged.
    /// </summary>
    public AiGenerationRecord? Retry(string id) => jobs.TryGetValue(id, out var job) && job.Record.State is AiJobState.Failed or AiJobState.Cancelled or AiJobState.Rejected ? Start(job.Provider, job.Request, job.Configuration, job.Credentials) : null;

    private async Task RunAsync(AiGenerationRecord record, CancellationTokenSource cts, IAiAssetProvider provider, AiGenerationRequest request, AiProviderConfiguration configuration, ICredentialStore credentials)
    {
        try
        {
            Update(record, AiJobState.Running, 1, "Starting provider");
            // Progress is applied only while Running, so a late report cannot overwrite a terminal
            // state. The callback runs directly on the provider's thread.
            var reporter = new InlineProgress<int>(p => { if (record.State == AiJobState.Running) Update(record, AiJobState.Running, p, $"Generating · {p}%"); });
            var result = await provider.GenerateAsync(request, configuration, credentials, reporter, cts.Token);
            // Failure keeps the last reached percentage so the UI shows how far the job got.
            if (!result.Success) { record.Error = result.Status; Update(record, AiJobState.Failed, record.ProgressPercent, result.Status); return; }
            record.Status = result.Status;
            record.OutputAssetId = result.OutputFile;
            record.ReportedCost = result.ReportedCost;
            record.CostCurrency = result.CostCurrency;
            // Blank provider values keep the licence, creator and source URL the user asked for.
            record.Licence = string.IsNullOrWhiteSpace(result.Licence) ? record.Licence : result.Licence;
            record.Creator = string.IsNullOrWhiteSpace(result.Creator) ? record.Creator : result.Creator;
            record.SourceUrl = string.IsNullOrWhiteSpace(result.SourceUrl) ? record.SourceUrl : result.SourceUrl;
            record.Provenance = result.Provenance;
            record.Warnings = result.Warnings;
            record.ProviderResponseExcerpt = result.ProviderResponse;
            // Size and hash are recorded only when the output file exists.
            if (File.Exists(result.OutputFile))
            {
                var info = new FileInfo(result.OutputFile);
                record.OutputBytes = info.Length;
                await using var stream = File.OpenRead(result.OutputFile);
                // Uppercase hex digest of the output, so the approved file can later be checked
                // against what was generated.
                record.OutputSha256 = Convert.ToHexString(await SHA256.HashDataAsync(stream, cts.Token));
            }
            Update(record, AiJobState.AwaitingApproval, 100, "Ready for preview and approval");
        }
        catch (OperationCanceledException) { Update(record, AiJobState.Cancelled, record.ProgressPercent, "Cancelled"); }
        catch (Exception ex) { record.Error = ex.Message; Update(record, AiJobState.Failed, record.ProgressPercent, $"Provider failed: {ex.Message}"); }
    }
    private void Update(AiGenerationRecord record, AiJobState state, int progress, string status)
    {
        // Progress is clamped to 0..100, so out-of-range reports such as 120 show as 100.
        record.State = state; record.ProgressPercent = Math.Clamp(progress, 0, 100); record.Status = status; record.UpdatedUtc = DateTimeOffset.UtcNow;
        JobChanged?.Invoke(this, record);
    }
    /// <summary>
    /// Calls the callback synchronously, unlike Progress&lt;T&gt;, which would post to a captured
    /// synchronization context.
    /// </summary>
    private sealed class InlineProgress<T>(Action<T> report) : IProgress<T> { public void Report(T value) => report(value); }
    private sealed record JobContext(AiGenerationRecord Record, CancellationTokenSource Cancellation, IAiAssetProvider Provider, AiGenerationRequest Request, AiProviderConfiguration Configuration, ICredentialStore Credentials);
}

internal static class ObjFactory
{
    /// <summary>
    /// A 1-unit cube centred on X and Z with its base on Y=0.
    /// </summary>
    public static string Box(string name) => Cuboid(name, -0.5, 0, -0.5, 1, 1, 1);
    /// <summary>
    /// The screen spans Z -0.56 to -0.48, so it protrudes 0.06 in front of the body face at Z -0.5.
    /// </summary>
    public static string Kiosk(string name) => Cuboid(name + "_base", -1, 0, -0.65, 2, 0.3, 1.3) + Cuboid(name + "_body", -0.8, 0.3, -0.5, 1.6, 1.8, 1.0) + Cuboid(name + "_screen", -0.55, 1.0, -0.56, 1.1, 0.65, 0.08);
    /// <summary>
    /// Uprights sit at X -1..-0.88 and 0.88..1; five boards at Y 0, 0.55, 1.1, 1.65 and 2.2, the
    /// top one ending at 2.3 below the 2.4 uprights.
    /// </summary>
    public static string Shelves(string name) { var obj = Cuboid(name + "_left", -1, 0, -0.25, 0.12, 2.4, 0.5) + Cuboid(name + "_right", .88, 0, -0.25, .12, 2.4, .5); for (var i = 0; i < 5; i++) obj += Cuboid(name + "_shelf" + i, -1, i * .55, -.3, 2, .1, .6); return obj; }
    /// <summary>
    /// A flat ring in Z=0 centred at height 1.8, between radii 1.5 and 1.8, built from 24 quads.
    /// Each segment adds inner a, inner b, outer a, outer b, and the face joins them as 1 2 4 3 to
    /// run around the quad. The indices are absolute from 1, so they hold only when this ring is
    /// the first geometry in the file.
    /// </summary>
    public static string Portal(string name) { var sb = new StringBuilder("o " + name + "\n"); int offset = 1; for (int i = 0; i < 24; i++) { var a = i * Math.PI * 2 / 24; var b = (i + 1) * Math.PI * 2 / 24; foreach (var radius in new[] { 1.5, 1.8 }) { sb.AppendLine(CultureInfo.InvariantCulture, $"v {Math.Cos(a) * radius:F4} {(Math.Sin(a) * radius) + 1.8:F4} 0"); sb.AppendLine(CultureInfo.InvariantCulture, $"v {Math.Cos(b) * radius:F4} {(Math.Sin(b) * radius) + 1.8:F4} 0"); } sb.AppendLine($"f {offset} {offset + 1} {offset + 3} {offset + 2}"); offset += 4; } return sb.ToString(); }
    /// <summary>
    /// Writes eight corners from origin (x,y,z) with size (w,h,d) and six quads using negative
    /// indices relative to the last vertex, so cuboids can be concatenated without tracking vertex
    /// offsets; invariant culture keeps decimal points as dots.
    /// </summary>
    private static string Cuboid(string name, double x, double y, double z, double w, double h, double d) => string.Create(CultureInfo.InvariantCulture, $"o {name}\nv {x} {y} {z}\nv {x + w} {y} {z}\nv {x + w} {y + h} {z}\nv {x} {y + h} {z}\nv {x} {y} {z + d}\nv {x + w} {y} {z + d}\nv {x + w} {y + h} {z + d}\nv {x} {y + h} {z + d}\nf -8 -7 -6 -5\nf -4 -1 -2 -3\nf -8 -4 -3 -7\nf -7 -3 -2 -6\nf -6 -2 -1 -5\nf -5 -1 -4 -8\n");
}
