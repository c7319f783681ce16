/*
 * Builds a project with one imported OBJ asset placed in its first world, then checks
 * WebsiteExporter output in production and development modes. It also checks how validation errors
 * block or skip files, zip packaging, and the loopback PreviewServer. Each test uses its own
 * TempFolder, where "project" holds imported assets and "site" receives the export.
 */
using System.IO.Compression;
using System.Net;
using WorldForge.Core;

namespace WorldForge.Tests;

public sealed class ExportTests
{
    /// <summary>
    /// Writes a two-face OBJ, imports it into the project folder, and adds both the asset record
    /// and an entity for it to the first world, so the export has a real file to copy.
    /// </summary>
    static async Task<(WorldForgeProject Project, AssetRecord Asset)> ProjectWithAsset(TempFolder temp, string template = "Connected multi-world site")
    {
        var project = ProjectTemplates.Create("Export", template);
        File.WriteAllText(temp["crate.obj"], "f 1 2 3\nf 1 2 3 4\n");
        var asset = await new AssetImporter().ImportAsync(temp["project"], temp["crate.obj"]);
        project.Assets.Add(asset);
        project.Worlds[0].Entities.Add(SceneCommands.CreateFromAsset(asset, new Vector3Data()));
        return (project, asset);
    }

    [Fact]
    public async Task ExportWritesThePageDataRuntimeAndAssets()
    {
        using var temp = new TempFolder();
        var (project, asset) = await ProjectWithAsset(temp);
        var report = await new WebsiteExporter().ExportAsync(temp["project"], project, temp["site"], new BuildOptions());
        Assert.True(report.Success);
        // Three estimated triangles match the OBJ: the three-vertex face counts once and the
        // four-vertex face counts twice.
        Assert.Equal((2, 3, 1), (report.WorldCount, report.EstimatedTriangles, report.AssetCount));
        Assert.Superset(new HashSet<string> { "index.html", "data/project.json", "runtime/worldforge-runtime.js", asset.RelativePath }, report.Files.ToHashSet());
        Assert.DoesNotContain("manifest.webmanifest", report.Files);
        // TotalBytes must equal the summed on-disk size of every listed file.
        Assert.Equal(report.Files.Sum(x => new FileInfo(Path.Combine(temp["site"], x)).Length), report.TotalBytes);
        var html = File.ReadAllText(temp["site/index.html"]);
        Assert.Contains("<title>Export</title>", html);
        // Default BuildOptions give a 12-hex-digit version query on the data path and a page with
        // no newlines and no development marker.
        Assert.Matches("data-project=\"data/project.json\\?v=[0-9a-f]{12}\"", html);
        Assert.DoesNotContain("\n", html);
        Assert.DoesNotContain("development", html);
        Assert.Equal(project.Id, ProjectJson.Deserialize(File.ReadAllText(temp["site/data/project.json"])).Id);
    }

    [Fact]
    public async Task DevelopmentPwaExportAddsManifestAndServiceWorker()
    {
        using var temp = new TempFolder();
        var (project, _) = await ProjectWithAsset(temp);
        project.Pwa.Enabled = true;
        // Turning off production, minify and cache busting leaves the data path plain and marks
        // the page as development; with PWA enabled the export adds a manifest link and a service
        // worker that lists the data file.
        var report = await new WebsiteExporter().ExportAsync(temp["project"], project, temp["site"], new BuildOptions { Production = false, Minify = false, CacheBust = false });
        Assert.Contains("manifest.webmanifest", report.Files);
        Assert.Contains("data/project.json", File.ReadAllText(temp["site/service-worker.js"]));
        var html = File.ReadAllText(temp["site/index.html"]);
        Assert.Contains("<link rel=\"manifest\" href=\"manifest.webmanifest\">", html);
        Assert.Contains("data-project=\"data/project.json\"", html);
        Assert.Contains("content=\"development\"", html);
    }

    [Fact]
    public async Task ValidationErrorsStopTheExportUnlessAllowed()
    {
        using var temp = new TempFolder();
        var (project, asset) = await ProjectWithAsset(temp);
        // Removing the imported file makes validation report ASSET_MISSING, and with default
        // options the export stops before the site folder is even created.
        File.Delete(Path.Combine(temp["project"], asset.RelativePath));
        var refused = await new WebsiteExporter().ExportAsync(temp["project"], project, temp["site"], new BuildOptions());
        Assert.False(refused.Success);
        Assert.Contains(refused.Issues, x => x.Code == "ASSET_MISSING");
        Assert.False(Directory.Exists(temp["site"]));

        // With FailOnErrors off the export succeeds, reports the missing file as skipped and
        // leaves it out of the file list.
        var allowed = await new WebsiteExporter().ExportAsync(temp["project"], project, temp["site"], new BuildOptions { FailOnErrors = false });
        Assert.True(allowed.Success);
        Assert.Contains(allowed.Issues, x => x.Code == "EXPORT_FILE_SKIPPED");
        Assert.DoesNotContain(asset.RelativePath, allowed.Files);
    }

    [Fact]
    public async Task PackageZipsTheExportAndNeedsABuildFirst()
    {
        using var temp = new TempFolder();
        var (project, asset) = await ProjectWithAsset(temp);
        await new WebsiteExporter().ExportAsync(temp["project"], project, temp["site"], new BuildOptions());
        await new WebsiteExporter().PackageAsync(temp["site"], temp["out/site.zip"]);
        using (var zip = ZipFile.OpenRead(temp["out/site.zip"]))
            Assert.Superset(new HashSet<string> { "index.html", asset.RelativePath }, zip.Entries.Select(x => x.FullName).ToHashSet());
        var error = await Assert.ThrowsAsync<DirectoryNotFoundException>(() => new WebsiteExporter().PackageAsync(temp["nothing"], temp["out/none.zip"]));
        Assert.Contains("Build", error.Message);
        // A dangling symbolic link makes packaging throw an IO error, and no zip or temporary file
        // starting with the archive name may remain.
        File.CreateSymbolicLink(temp["site/missing.txt"], temp["nowhere.txt"]);
        await Assert.ThrowsAnyAsync<IOException>(() => new WebsiteExporter().PackageAsync(temp["site"], temp["out/broken.zip"]));
        Assert.Empty(Directory.GetFiles(temp["out"], "broken.zip*"));
    }

    [Fact]
    public async Task PreviewServerServesTheFolderOnly()
    {
        using var temp = new TempFolder();
        Directory.CreateDirectory(temp["site"]);
        File.WriteAllText(temp["site/index.html"], "<p>hello</p>");
        File.WriteAllText(temp["secret.txt"], "secret");
        await using var server = new PreviewServer();
        var address = await server.StartAsync(temp["site"]);
        Assert.Matches(@"^http://127\.0\.0\.1:\d+/$", address);
        using var http = new HttpClient();
        var page = await http.GetAsync(address);
        Assert.Equal("text/html", page.Content.Headers.ContentType!.MediaType);
        Assert.Equal("<p>hello</p>", await page.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(address + "missing.js")).StatusCode);
        // The encoded ../ request must get 403 instead of reaching the file above the served
        // folder, while a file that is absent gives 404.
        Assert.Equal(HttpStatusCode.Forbidden, (await http.GetAsync(address + "..%2Fsecret.txt")).StatusCode);
    }
}
