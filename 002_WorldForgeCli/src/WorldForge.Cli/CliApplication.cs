/*
 * Runs a command-line front end over the WorldForge core services. RunAsync handles help and
 * version first. It then turns the remaining arguments into a case-insensitive option map and
 * dispatches the command name to one handler. Each handler opens the project through ProjectStore,
 * calls a core service and returns a result object. That result is printed as JSON and mapped to a
 * process exit code. Publish, rollback-connector, snapshot capture in preview-data, and optimize
 * only change state when --yes is present.
 */
using System.Text.Json;
using WorldForge.Core;

namespace WorldForge.Cli;

public static class CliApplication
{
    /// <summary>
    /// An interpolated constant, so it compiles only while WorldForgeVersion.Product and Version
    /// are themselves const strings.
    /// </summary>
    private const string Help = $"{WorldForgeVersion.Product} CLI {WorldForgeVersion.Version}\n\n  create           --path DIR [--name NAME] [--template NAME]\n  validate         --project DIR [--json]\n  build|export     --project DIR [--output DIR] [--development] [--no-pwa]\n  package          --project DIR [--input DIR] [--output FILE.zip]\n  publish          --project DIR --profile NAME [--input DIR] (--dry-run | --yes)\n  test-publish     --project DIR --profile NAME\n  rollback-connector --project DIR --profile NAME --yes\n  list-worlds      --project DIR [--json]\n  list-assets      --project DIR [--json]\n  list-data-sources --project DIR [--json]\n  preview-data     --project DIR --source NAME [--page N] [--capture-snapshot --yes] [--json]\n  check-references --project DIR [--json]\n  optimize         --project DIR [--mobile] [--max-dimension 1280] [--quality 82] [--yes] [--json]\n\nMutating publish operations require --yes. Without --yes, optimize is a report-only dry run. --mobile generates real WebP variants for supported raster images while preserving originals.";

    /// <summary>
    /// Returns the process exit code: 0 on success, 2 when the result is a failed BuildReport,
    /// ValidationResult or PublishReport, 130 on cancellation, and 1 for any other exception.
    /// </summary>
    public static async Task<int> RunAsync(
        string[] args,
        TextWriter output,
        TextWriter error,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // No arguments at all prints the help text and returns 0 rather than an error.
            if (args.Length == 0 || args[0] is "help" or "--help" or "-h")
            {
                await output.WriteLineAsync(Help);
                return 0;
            }

            if (args[0] is "version" or "--version")
            {
                await output.WriteLineAsync(WorldForgeVersion.Version);
                return 0;
            }

            // The command name is lowercased so "Validate" still dispatches, and the option map
            // built next ignores case too.
            var command = args[0].ToLowerInvariant();
            var options = Parse(args.Skip(1));
            // --json is read as a flag; any values placed after it are collected by Parse but
            // never used.
            var json = options.ContainsKey("json");
            // An unknown command throws ArgumentException inside the try, so the catch below
            // reports it and returns 1.
            object result = command switch
            {
                "create" => await Create(options, cancellationToken),
                "validate" or "check-references" => await Validate(options, cancellationToken),
                "export" or "build" => await Build(options, cancellationToken),
                "package" => await Package(options, cancellationToken),
                "publish" => await Publish(options, cancellationToken),
                "test-publish" => await TestPublish(options, cancellationToken),
                "rollback-connector" => await RollbackConnector(options, cancellationToken),
                "list-worlds" => await ListWorlds(options, cancellationToken),
                "list-assets" => await ListAssets(options, cancellationToken),
                "list-data-sources" => await ListDataSources(options, cancellationToken),
                "preview-data" => await PreviewData(options, cancellationToken),
                "optimize" => await Optimize(options, cancellationToken),
                _ => throw new ArgumentException($"Unknown command '{command}'. Use --help.")
            };

            // Both branches emit JSON; human output differs only by being indented.
            if (json) await output.WriteLineAsync(JsonSerializer.Serialize(result, ProjectJson.Options));
            else WriteHuman(result, output);

            // For example, validate with one issue of severity "Error" yields Valid false and exit
            // code 2, while a report with only warnings exits 0.
            return result is BuildReport { Success: false } or ValidationResult { Valid: false } or PublishReport { Success: false } ? 2 : 0;
        }
        catch (OperationCanceledException)
        {
            // This catch comes before the general one because OperationCanceledException would
            // otherwise be reported as an ordinary failure; 130 follows the shell convention of
            // 128 plus SIGINT.
            await error.WriteLineAsync("Cancelled.");
            return 130;
        }
        catch (Exception ex)
        {
            // Only the message is written, not the stack trace.
            await error.WriteLineAsync("WorldForge: " + ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// Project name defaults to the last path segment; trailing separators are trimmed first, so
    /// "C:\sites\demo\" yields "demo" instead of an empty name. Folders are created before the
    /// project is saved, and template files are written last.
    /// </summary>
    private static async Task<object> Create(Dictionary<string, List<string>> o, CancellationToken ct)
    {
        var path = Required(o, "path");
        var name = One(o, "name") ?? Path.GetFileName(Path.TrimEndingDirectorySeparator(path));
        var template = One(o, "template") ?? "Business landing world";
        var root = SafePaths.NormalizeRoot(path);
        Directory.CreateDirectory(root);
        // Each standard project folder is resolved through SafePaths.ResolveWithin against the new
        // root before creation.
        foreach (var folder in ProjectStore.ProjectFolders) Directory.CreateDirectory(SafePaths.ResolveWithin(root, folder));
        var project = ProjectTemplates.Create(name, template);
        await new ProjectStore().SaveAsync(root, project, false, ct);
        await ProjectTemplates.MaterializeTemplateFilesAsync(root, template, ct);
        return new { success = true, root, project.Id, project.Name, worlds = project.Worlds.Count, template };
    }

    /// <summary>
    /// Serves both validate and check-references.
    /// </summary>
    private static async Task<ValidationResult> Validate(Dictionary<string, List<string>> o, CancellationToken ct)
    {
        var root = Root(o);
        var project = await new ProjectStore().OpenAsync(root, ct);
        var issues = new ProjectValidator().Validate(project, root).ToList();
        return new()
        {
            Valid = !issues.Any(x => x.Severity is "Error" or "Fatal"),
            Project = project.Name,
            Issues = issues
        };
    }

    /// <summary>
    /// Without --output the site goes to exports/production under the project. An explicit --output
    /// is resolved by GetFullPath against the current directory, not the project.
    /// </summary>
    private static async Task<BuildReport> Build(Dictionary<string, List<string>> o, CancellationToken ct)
    {
        var root = Root(o);
        var project = await new ProjectStore().OpenAsync(root, ct);
        var output = Path.GetFullPath(One(o, "output") ?? SafePaths.ResolveWithin(root, "exports/production"));
        return await new WebsiteExporter().ExportAsync(root, project, output, new()
        {
            Production = !o.ContainsKey("development"),
            Minify = !o.ContainsKey("no-minify"),
            IncludePwa = !o.ContainsKey("no-pwa")
        }, ct);
    }

    /// <summary>
    /// The default input equals Build's default output, so build followed by package needs no
    /// paths.
    /// </summary>
    private static async Task<object> Package(Dictionary<string, List<string>> o, CancellationToken ct)
    {
        var root = Root(o);
        var input = Path.GetFullPath(One(o, "input") ?? SafePaths.ResolveWithin(root, "exports/production"));
        // The default zip is named after the sanitized project folder, for example root
        // C:\sites\demo gives exports/demo.zip.
        var zip = Path.GetFullPath(One(o, "output") ?? SafePaths.ResolveWithin(root, "exports/" + SafePaths.SanitizeFileName(Path.GetFileName(root)) + ".zip"));
        await new WebsiteExporter().PackageAsync(input, zip, ct);
        // Size and SHA-256 are read from the zip on disk after PackageAsync has finished writing
        // it.
        return new { success = true, zip, bytes = new FileInfo(zip).Length, sha256 = await Hashing.Sha256Async(zip, ct) };
    }

    private static async Task<PublishReport> Publish(Dictionary<string, List<string>> o, CancellationToken ct)
    {
        var root = Root(o);
        var project = await new ProjectStore().OpenAsync(root, ct);
        var id = Required(o, "profile");
        // Takes the first profile whose Id or Name matches, ignoring case.
        var profile = project.PublishingProfiles.FirstOrDefault(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase) ||
                                                                  x.Name.Equals(id, StringComparison.OrdinalIgnoreCase))
                      ?? throw new ArgumentException("Publishing profile was not found.");
        // If both --dry-run and --yes are given, the run stays a dry run.
        var dry = o.ContainsKey("dry-run");
        // This check runs before the input path is resolved or any publisher is built, so nothing
        // remote is contacted without one of the two flags.
        if (!dry && !o.ContainsKey("yes")) throw new InvalidOperationException("Publishing changes require --yes. Use --dry-run to inspect safely.");
        var input = Path.GetFullPath(One(o, "input") ?? SafePaths.ResolveWithin(root, "exports/production"));
        return await new WebsitePublisher(new WindowsCredentialStore()).PublishAsync(input, profile, dry, cancellationToken: ct);
    }

    private static async Task<object> TestPublish(Dictionary<string, List<string>> o, CancellationToken ct)
    {
        // Needs no --yes; it only returns the publisher's connection test message.
        var profile = await Profile(o, ct);
        return new { success = true, message = await new WebsitePublisher(new WindowsCredentialStore()).TestConnectionAsync(profile, ct) };
    }

    private static async Task<PublishReport> RollbackConnector(Dictionary<string, List<string>> o, CancellationToken ct)
    {
        // --yes is checked before the project is even opened.
        if (!o.ContainsKey("yes")) throw new InvalidOperationException("Connector rollback changes the remote deployment and requires --yes.");
        var profile = await Profile(o, ct);
        if (profile.Kind != PublishKind.WordPressConnector) throw new InvalidOperationException("The selected profile is not a WordPress Connector profile.");
        return await new WebsitePublisher(new WindowsCredentialStore()).RollbackWordPressAsync(profile, ct);
    }

    /// <summary>
    /// Same Id-or-Name, case-insensitive lookup as Publish, shared by test-publish and
    /// rollback-connector.
    /// </summary>
    private static async Task<PublishingProfile> Profile(Dictionary<string, List<string>> o, CancellationToken ct)
    {
        var project = await new ProjectStore().OpenAsync(Root(o), ct);
        var id = Required(o, "profile");
        return project.PublishingProfiles.FirstOrDefault(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase) || x.Name.Equals(id, StringComparison.OrdinalIgnoreCase))
               ?? throw new ArgumentException("Publishing profile was not found.");
    }

    private static async Task<object> ListWorlds(Dictionary<string, List<string>> o, CancellationToken ct)
    {
        var project = await new ProjectStore().OpenAsync(Root(o), ct);
        // Initial marks the world whose Id equals the project's InitialWorldId.
        return project.Worlds.Select(x => new { x.Id, x.Name, Entities = x.Entities.Count, Initial = x.Id == project.InitialWorldId }).ToArray();
    }

    private static async Task<object> ListAssets(Dictionary<string, List<string>> o, CancellationToken ct)
    {
        var project = await new ProjectStore().OpenAsync(Root(o), ct);
        return project.Assets.Select(x => new { x.Id, x.Name, x.RelativePath, x.MediaType, x.ByteLength, x.PolygonCount, x.Sha256 }).ToArray();
    }

    private static async Task<object> ListDataSources(Dictionary<string, List<string>> o, CancellationToken ct)
    {
        var project = await new ProjectStore().OpenAsync(Root(o), ct);
        return project.DataSources.Select(x => new
        {
            x.Id,
            x.Name,
            x.Kind,
            x.Endpoint,
            x.StaticJsonRelativePath,
            x.RecordsJsonPath,
            x.OfflineSnapshotRelativePath,
            Bindings = project.DataBindings.Count(b => b.DataSourceId == x.Id)
        }).ToArray();
    }

    private static async Task<object> PreviewData(Dictionary<string, List<string>> o, CancellationToken ct)
    {
        var root = Root(o);
        var store = new ProjectStore();
        var project = await store.OpenAsync(root, ct);
        var id = Required(o, "source");
        // The source is looked up by Id or Name, ignoring case, like publishing profiles.
        var source = project.DataSources.FirstOrDefault(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase) ||
                                                             x.Name.Equals(id, StringComparison.OrdinalIgnoreCase))
                     ?? throw new ArgumentException("Data source was not found.");
        var capture = o.ContainsKey("capture-snapshot");
        if (capture && !o.ContainsKey("yes")) throw new InvalidOperationException("Capturing a snapshot changes the project and requires --yes.");
        // Page defaults to 1 when --page is missing or not an integer, so "--page abc" previews
        // page 1.
        var result = await new DataSourceClient().PreviewAsync(root, source, int.TryParse(One(o, "page"), out var p) ? p : 1, capture, ct);
        // The source object belongs to project, so whatever PreviewAsync changed on it during
        // capture is persisted here; plain previews never save.
        if (capture) await store.SaveAsync(root, project, false, ct);
        return new { success = true, source = source.Name, result.Records.Count, result.FromOfflineSnapshot, origin = result.Source, snapshot = source.OfflineSnapshotRelativePath, preview = result.Payload };
    }

    private static async Task<object> Optimize(Dictionary<string, List<string>> o, CancellationToken ct)
    {
        var root = Root(o);
        var store = new ProjectStore();
        var project = await store.OpenAsync(root, ct);
        var json = ProjectJson.Serialize(project);
        // An asset counts as unused when its Id appears nowhere in the serialized project once its
        // own "id" property is removed. The match is a substring match, so the Id inside any
        // longer string still counts as a reference. It also depends on the serializer writing a
        // space after the colon.
        var unused = project.Assets.Where(a => !json.Replace("\"id\": \"" + a.Id + "\"", "", StringComparison.OrdinalIgnoreCase).Contains(a.Id, StringComparison.OrdinalIgnoreCase)).ToList();
        // Mobile candidates are chosen by file extension alone, ignoring case.
        var mobileCandidates = project.Assets.Where(a => new[] { ".png", ".jpg", ".jpeg", ".webp" }.Contains(Path.GetExtension(a.RelativePath), StringComparer.OrdinalIgnoreCase)).ToList();
        var generated = new List<object>();
        // Without --yes nothing is written; both lists are still computed so the report shows what
        // would happen.
        if (o.ContainsKey("yes"))
        {
            // The snapshot is taken before any variant is generated or file deleted.
            await store.CreateSnapshotAsync(root, "before-optimize", ct);
            if (o.ContainsKey("mobile"))
            {
                foreach (var asset in mobileCandidates)
                {
                    // Missing or non-numeric --max-dimension and --quality fall back to 1280 and
                    // 82.
                    var result = await AssetOptimizer.GenerateMobileVariantAsync(root, asset,
                        int.TryParse(One(o, "max-dimension"), out var max) ? max : 1280,
                        int.TryParse(One(o, "quality"), out var q) ? q : 82, ct);
                    generated.Add(new { asset.Id, asset.Name, result.Status, result.OriginalBytes, result.VariantBytes, result.SavedBytes, result.Ratio, result.Variant });
                }
            }
            // Iterates the separate unused list, so removing from project.Assets inside the loop
            // does not disturb the enumeration.
            foreach (var asset in unused)
            {
                var file = SafePaths.ResolveWithin(root, asset.RelativePath);
                if (File.Exists(file)) File.Delete(file);
                foreach (var variant in asset.Variants)
                {
                    var variantFile = SafePaths.ResolveWithin(root, variant.RelativePath);
                    // Variant files are deleted together with the main file so no orphaned files
                    // remain for a removed asset.
                    if (File.Exists(variantFile)) File.Delete(variantFile);
                }
                project.Assets.Remove(asset);
            }
            // One save persists both the removals and any changes the optimizer made.
            await store.SaveAsync(root, project, false, ct);
        }
        return new
        {
            success = true,
            dryRun = !o.ContainsKey("yes"),
            unusedAssets = unused.Select(x => new { x.Id, x.Name, x.RelativePath }).ToArray(),
            removed = o.ContainsKey("yes") ? unused.Count : 0,
            mobile = o.ContainsKey("mobile"),
            candidates = mobileCandidates.Select(x => new { x.Id, x.Name, x.RelativePath, existingVariants = x.Variants.Count }).ToArray(),
            generated,
            triangleBudget = project.Settings.MobileTriangleBudget,
            polygons = project.Assets.Sum(x => x.PolygonCount)
        };
    }

    /// <summary>
    /// Each "--key" opens a key and later bare tokens become its values; a bare token before any
    /// key throws. A key without values gets an empty list, so ContainsKey is true while One
    /// returns null. Tokens with a single dash, such as "-5", are values.
    /// </summary>
    private static Dictionary<string, List<string>> Parse(IEnumerable<string> args)
    {
        var result = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        string? current = null;
        foreach (var arg in args)
        {
            if (arg.StartsWith("--"))
            {
                current = arg[2..];
                // TryAdd keeps the existing list for a repeated key, so "--name My --name Site"
                // accumulates ["My", "Site"].
                result.TryAdd(current, []);
            }
            else if (current is not null) result[current].Add(arg);
            else throw new ArgumentException("Unexpected argument: " + arg);
        }
        return result;
    }

    /// <summary>
    /// Falls back to the current directory when --project is absent or has no value.
    /// </summary>
    private static string Root(Dictionary<string, List<string>> o) => SafePaths.NormalizeRoot(One(o, "project") ?? Directory.GetCurrentDirectory());
    private static string Required(Dictionary<string, List<string>> o, string key) => One(o, key) ?? throw new ArgumentException($"--{key} is required.");
    /// <summary>
    /// Multiple values are joined with spaces, so an unquoted "--path My Site" becomes "My Site".
    /// </summary>
    private static string? One(Dictionary<string, List<string>> o, string key) => o.TryGetValue(key, out var value) && value.Count > 0 ? string.Join(' ', value) : null;

    /// <summary>
    /// Copies ProjectJson.Options before setting indentation, so the shared options used for --json
    /// stay compact.
    /// </summary>
    private static void WriteHuman(object value, TextWriter output) =>
        output.WriteLine(JsonSerializer.Serialize(value, new JsonSerializerOptions(ProjectJson.Options) { WriteIndented = true }));
}

/// <summary>
/// Result of validate and check-references; Valid false makes RunAsync return exit code 2.
/// </summary>
public sealed class ValidationResult
{
    public bool Valid { get; set; }
    public string Project { get; set; } = "";
    public List<ValidationIssue> Issues { get; set; } = [];
}
