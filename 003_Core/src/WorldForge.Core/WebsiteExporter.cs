using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace WorldForge.Core;

/// <summary>Exports a project as a static website that the web runtime loads, and packages an export as a zip.</summary>
public sealed class WebsiteExporter
{
    const string RuntimePath = "runtime/worldforge-runtime.js";
    const string DataPath = "data/project.json";

    public async Task<BuildReport> ExportAsync(string projectRoot, WorldForgeProject project, string outputFolder, BuildOptions options, CancellationToken cancellationToken = default)
    {
        projectRoot = SafePaths.NormalizeRoot(projectRoot);
        outputFolder = SafePaths.NormalizeRoot(outputFolder);
        var report = new BuildReport
        {
            OutputPath = outputFolder,
            AssetCount = project.Assets.Count,
            WorldCount = project.Worlds.Count,
            EntityCount = project.Worlds.Sum(x => x.Entities.Count),
            EstimatedTriangles = project.Assets.Sum(x => x.PolygonCount),
            Issues = [.. new ProjectValidator().Validate(project, projectRoot)]
        };
        // Nothing is written in this case, and Success is left unset.
        if (options.FailOnErrors && report.Issues.Any(x => x.Severity is "Error" or "Fatal"))
        {
            report.CompletedUtc = DateTimeOffset.UtcNow;
            return report;
        }

        Directory.CreateDirectory(outputFolder);
        // A copy of the shared options, so setting indentation does not change
        // ProjectJson.Options.
        var json = new JsonSerializerOptions(ProjectJson.Options) { WriteIndented = !options.Minify };
        var data = JsonSerializer.Serialize(project, json);
        // Data and runtime are written first, so they lead report.Files and the offline shell.
        await WriteAsync(report, DataPath, data, cancellationToken);
        string runtime;
        await using (var resource = typeof(WebsiteExporter).Assembly.GetManifestResourceStream("worldforge-runtime.js")!)
        using (var reader = new StreamReader(resource)) runtime = await reader.ReadToEndAsync(cancellationToken);
        await WriteAsync(report, RuntimePath, runtime, cancellationToken);

        // Variants are copied only when OptimizeAssets is on. Blank paths are dropped, and paths
        // differing only in case are copied once.
        var copies = project.Assets.Select(x => x.RelativePath)
            .Concat(options.OptimizeAssets ? project.Assets.SelectMany(x => x.Variants).Select(x => x.RelativePath) : [])
            .Concat(project.DataSources.Where(x => x.Kind == DataSourceKind.StaticJson).Select(x => x.StaticJsonRelativePath))
            .Concat(project.DataSources.Select(x => x.OfflineSnapshotRelativePath))
            .Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (var relative in copies)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var source = SafePaths.ResolveWithin(projectRoot, relative);
            // A missing source only adds a warning, so the export still succeeds.
            if (!File.Exists(source))
            {
                report.Issues.Add(new() { Severity = "Warning", Code = "EXPORT_FILE_SKIPPED", Message = "Missing file was not exported: " + relative, Location = relative });
                continue;
            }
            var target = SafePaths.ResolveWithin(outputFolder, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(source, target, true);
            Add(report, relative, target);
        }

        // With CacheBust on, the URL gets "?v=" plus the first 12 hex digits of the SHA-256 of the
        // contents, lowercased, e.g. "data/project.json?v=" followed by 12 hex characters. It
        // changes only when the contents change.
        string Versioned(string path, string contents) => options.CacheBust ? path + "?v=" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(contents)))[..12].ToLowerInvariant() : path;
        var pwa = options.IncludePwa && project.Pwa.Enabled;
        await WriteAsync(report, "index.html", IndexHtml(project, options, Versioned(DataPath, data), Versioned(RuntimePath, runtime), pwa), cancellationToken);
        if (pwa)
        {
            var icon = project.Assets.FirstOrDefault(x => x.Id == project.Pwa.IconAssetId);
            var manifest = new Dictionary<string, object>
            {
                ["name"] = project.Pwa.Name, ["short_name"] = project.Pwa.ShortName, ["start_url"] = "./", ["display"] = "standalone",
                ["theme_color"] = project.Pwa.ThemeColor, ["background_color"] = project.Pwa.BackgroundColor,
                ["icons"] = icon is null ? Array.Empty<object>() : [new { src = icon.RelativePath, type = icon.MediaType }]
            };
            await WriteAsync(report, "manifest.webmanifest", JsonSerializer.Serialize(manifest, json), cancellationToken);
            // The shell is a snapshot of every file written so far, with "./" in front. That
            // includes index.html and the manifest but not service-worker.js, which is written
            // next. With OfflineShell off, only "./" is cached.
            var shell = project.Pwa.OfflineShell ? report.Files.Prepend("./") : ["./"];
            // Each project id and modified time gets its own cache name, and activate deletes
            // every other cache. ignoreSearch lets the cache-busted URLs in index.html match the
            // plain cached paths.
            await WriteAsync(report, "service-worker.js",
                $"const CACHE = 'worldforge-{project.Id}-{project.ModifiedUtc.ToUnixTimeSeconds()}';\nconst SHELL = {JsonSerializer.Serialize(shell)};\n" +
                "self.addEventListener('install', e => e.waitUntil(caches.open(CACHE).then(c => c.addAll(SHELL))));\n" +
                "self.addEventListener('activate', e => e.waitUntil(caches.keys().then(keys => Promise.all(keys.filter(k => k !== CACHE).map(k => caches.delete(k))))));\n" +
                "self.addEventListener('fetch', e => e.respondWith(caches.match(e.request, { ignoreSearch: true }).then(hit => hit || fetch(e.request))));\n", cancellationToken);
        }
        report.Success = true;
        report.CompletedUtc = DateTimeOffset.UtcNow;
        return report;
    }

    public async Task PackageAsync(string inputFolder, string zipPath, CancellationToken cancellationToken = default)
    {
        inputFolder = SafePaths.NormalizeRoot(inputFolder);
        // A folder counts as an export only if it has index.html at its root.
        if (!File.Exists(Path.Combine(inputFolder, "index.html"))) throw new DirectoryNotFoundException($"No website export was found at {inputFolder}. Build the project first.");
        zipPath = Path.GetFullPath(zipPath);
        Directory.CreateDirectory(Path.GetDirectoryName(zipPath)!);
        // The zip is built under a temporary name beside the target, then moved over it. An
        // existing package is never replaced by a partial one, and the move stays on one volume.
        var temp = zipPath + ".tmp-" + Guid.NewGuid().ToString("N");
        // The token is passed to Task.Run, so it is only observed before the zip work starts.
        try { await Task.Run(() => ZipFile.CreateFromDirectory(inputFolder, temp, CompressionLevel.Optimal, false), cancellationToken); }
        catch { File.Delete(temp); throw; }
        File.Move(temp, zipPath, true);
    }

    async Task WriteAsync(BuildReport report, string relative, string contents, CancellationToken cancellationToken)
    {
        var target = SafePaths.ResolveWithin(report.OutputPath, relative);
        await AtomicFiles.WriteTextAsync(target, contents, cancellationToken);
        Add(report, relative, target);
    }

    static void Add(BuildReport report, string relative, string file)
    {
        report.Files.Add(relative);
        // The byte total uses the size of the file on disk after writing or copying.
        report.TotalBytes += new FileInfo(file).Length;
    }

    static string IndexHtml(WorldForgeProject project, BuildOptions options, string dataUrl, string runtimeUrl, bool pwa)
    {
        static string E(string value) => WebUtility.HtmlEncode(value);
        var seo = project.Seo;
        var image = project.Assets.FirstOrDefault(x => x.Id == seo.OpenGraphImageAssetId);
        string[] head =
        [
            "<meta charset=\"utf-8\">",
            "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">",
            $"<title>{E(seo.Title)}</title>",
            $"<meta name=\"description\" content=\"{E(seo.Description)}\">",
            $"<meta name=\"robots\" content=\"{E(seo.Robots)}\">",
            string.IsNullOrWhiteSpace(seo.CanonicalUrl) ? "" : $"<link rel=\"canonical\" href=\"{E(seo.CanonicalUrl)}\">",
            $"<meta property=\"og:type\" content=\"website\">",
            $"<meta property=\"og:title\" content=\"{E(string.IsNullOrWhiteSpace(seo.OpenGraphTitle) ? seo.Title : seo.OpenGraphTitle)}\">",
            $"<meta property=\"og:description\" content=\"{E(string.IsNullOrWhiteSpace(seo.OpenGraphDescription) ? seo.Description : seo.OpenGraphDescription)}\">",
            image is null ? "" : $"<meta property=\"og:image\" content=\"{E(image.RelativePath)}\">",
            $"<meta name=\"twitter:card\" content=\"{E(seo.TwitterCard)}\">",
            $"<meta name=\"theme-color\" content=\"{E(pwa ? project.Pwa.ThemeColor : project.Settings.ThemeAccent)}\">",
            options.Production ? "" : "<meta name=\"worldforge-build\" content=\"development\">",
            pwa ? "<link rel=\"manifest\" href=\"manifest.webmanifest\">" : "",
            string.IsNullOrWhiteSpace(seo.StructuredDataJson) ? "" : $"<script type=\"application/ld+json\">{seo.StructuredDataJson.Replace("</", "<\\/")}</script>",
            $"<style>:root{{--worldforge-accent:{E(project.Settings.ThemeAccent)}}}body{{margin:0;font-family:system-ui,sans-serif;background:#07111F;color:#EAF6FF}}h2{{color:var(--worldforge-accent)}}#worldforge-root{{padding:1rem}}</style>",
        ];
        string[] body =
        [
            options.Production ? "" : "<p class=\"worldforge-development\">Development build</p>",
            $"<div id=\"worldforge-loading\" role=\"status\">{E(project.Settings.LoadingMessage)}</div>",
            $"<main id=\"worldforge-root\" data-project=\"{E(dataUrl)}\"></main>",
            $"<noscript>{seo.AccessibleFallbackHtml}</noscript>",
            $"<script src=\"{E(runtimeUrl)}\" defer></script>",
            pwa ? "<script>if('serviceWorker' in navigator)navigator.serviceWorker.register('service-worker.js');</script>" : "",
        ];
        string separator = options.Minify ? "" : "\n  ";
        // Empty entries mark optional tags that are off. They are removed so they leave no blank
        // lines or stray separators.
        string Join(string[] lines) => string.Join(separator, lines.Where(x => x.Length > 0));
        return options.Minify
            ? $"<!doctype html><html lang=\"en\"><head>{Join(head)}</head><body>{Join(body)}</body></html>"
            : $"<!doctype html>\n<html lang=\"en\">\n<head>\n  {Join(head)}\n</head>\n<body>\n  {Join(body)}\n</body>\n</html>\n";
    }
}
