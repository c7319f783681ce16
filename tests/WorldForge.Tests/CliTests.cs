using System.Text.Json;
using SkiaSharp;
using WordPressConnector;
using WorldForge.Cli;
using WorldForge.Core;

namespace WorldForge.Tests;

public sealed class CliTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets a fresh folder, disposed
    /// through Dispose when the test ends.
    /// </summary>
    readonly TempFolder temp = new();
    string Project => temp["project"];
    public void Dispose() => temp.Dispose();

    static async Task<(int Code, string Output, string Error)> Run(params string[] args)
    {
        var output = new StringWriter();
        var error = new StringWriter();
        var code = await CliApplication.RunAsync(args, output, error);
        return (code, output.ToString(), error.ToString());
    }

    /// <summary>
    /// Appends --json and asserts exit code 0, using error and output as the failure message, then
    /// parses all of standard output as one JSON value. Any extra text printed would make the parse
    /// throw.
    /// </summary>
    async Task<JsonElement> Json(params string[] args)
    {
        var (code, output, error) = await Run([.. args, "--json"]);
        Assert.True(code == 0, error + output);
        return JsonDocument.Parse(output).RootElement;
    }

    async Task Create(string template = "Connected multi-world site") => await Json("create", "--path", Project, "--name", "Demo", "--template", template);

    /// <summary>
    /// Opens, edits and saves the project on disk, because each CLI run reads the project afresh
    /// rather than sharing this object.
    /// </summary>
    async Task EditProject(Action<WorldForgeProject> edit)
    {
        var store = new ProjectStore();
        var project = await store.OpenAsync(Project);
        edit(project);
        await store.SaveAsync(Project, project, false);
    }

    [Fact]
    public async Task HelpAndVersion()
    {
        Assert.Contains("publish", (await Run("help")).Output);
        // "--version" prints 2.2.0, and the word "version" also exits with 0.
        Assert.Equal(("2.2.0", 0), ((await Run("--version")).Output.Trim(), (await Run("version")).Code));
    }

    [Fact]
    public async Task WrongCallsPrintTheReasonAndReturnOne()
    {
        var unknown = await Run("explode");
        // Errors go to the error writer with a "WorldForge: " prefix, and the exit code is 1.
        Assert.Equal((1, "WorldForge: Unknown command 'explode'. Use --help."), (unknown.Code, unknown.Error.Trim()));
        var missing = await Run("create", "--name", "x");
        Assert.Equal((1, "WorldForge: --path is required."), (missing.Code, missing.Error.Trim()));
    }

    [Fact]
    public async Task CreateWritesTheTemplateProject()
    {
        var created = await Json("create", "--path", Project, "--name", "Demo", "--template", "VALDETIX Jobs parity acceptance");
        Assert.Equal("Demo", created.GetProperty("name").GetString());
        Assert.True(File.Exists(temp["project/data/jobs-snapshot.json"]));
        Assert.Equal("Demo", (await new ProjectStore().OpenAsync(Project)).Name);
        // With no --name, the name comes from the last folder of --path, even when the path ends
        // in a separator.
        var unnamed = await Json("create", "--path", temp["unnamed"] + Path.DirectorySeparatorChar);
        Assert.Equal("unnamed", unnamed.GetProperty("name").GetString());
    }

    [Fact]
    public async Task ValidateReturnsTwoForAnInvalidProject()
    {
        await Create();
        Assert.True((await Json("validate", "--project", Project)).GetProperty("valid").GetBoolean());
        // Pointing the initial world at an id that doesn't exist makes check-references exit with
        // 2 and report INITIAL_WORLD.
        await EditProject(p => p.InitialWorldId = "world_missing");
        var (code, output, _) = await Run("check-references", "--project", Project);
        Assert.Equal(2, code);
        Assert.Contains("INITIAL_WORLD", output);
    }

    [Fact]
    public async Task BuildExportsTheSiteAndFailsOnErrors()
    {
        await Create();
        // With no --output, the build goes to exports/production, and --development marks the page
        // as a development build.
        var report = await Json("build", "--project", Project, "--development", "--no-minify");
        Assert.True(report.GetProperty("success").GetBoolean());
        Assert.Contains("content=\"development\"", File.ReadAllText(temp["project/exports/production/index.html"]));
        await EditProject(p => p.Worlds[0].Name = "");
        // An empty world name fails the build with code 2, and the output folder is never created.
        Assert.Equal(2, (await Run("build", "--project", Project, "--output", temp["failed"])).Code);
        Assert.False(Directory.Exists(temp["failed"]));
    }

    [Fact]
    public async Task PackageZipsTheBuild()
    {
        await Create();
        // package exits with 1 until a build exists. Afterwards the reported bytes equal the zip's
        // size on disk.
        Assert.Equal(1, (await Run("package", "--project", Project)).Code);
        await Json("build", "--project", Project);
        var package = await Json("package", "--project", Project, "--output", temp["site.zip"]);
        Assert.Equal(new FileInfo(temp["site.zip"]).Length, package.GetProperty("bytes").GetInt64());
    }

    [Fact]
    public async Task PublishNeedsYesForChangesAndCopiesTheBuild()
    {
        await Create();
        await EditProject(p => p.PublishingProfiles[0].Destination = temp["live"]);
        await Json("build", "--project", Project);
        // A publish that would change the destination is refused with code 1 and a hint to use
        // --yes. --dry-run reports success without creating the folder.
        var refused = await Run("publish", "--project", Project, "--profile", "Local production export");
        Assert.Equal(1, refused.Code);
        Assert.Contains("--yes", refused.Error);
        Assert.True((await Json("publish", "--project", Project, "--profile", "Local production export", "--dry-run")).GetProperty("success").GetBoolean());
        Assert.False(Directory.Exists(temp["live"]));
        var report = await Json("publish", "--project", Project, "--profile", "Local production export", "--yes");
        Assert.Contains("index.html", report.GetProperty("items").EnumerateArray().Select(x => x.GetString()));
        Assert.True(File.Exists(temp["live/index.html"]));
    }

    [Fact]
    public async Task TestPublishChecksTheDestination()
    {
        await Create();
        await EditProject(p => p.PublishingProfiles[0].Destination = temp["live"]);
        // test-publish creates the destination folder and reports that it was written.
        Assert.Contains("written", (await Json("test-publish", "--project", Project, "--profile", "Local production export")).GetProperty("message").GetString());
        Assert.True(Directory.Exists(temp["live"]));
    }

    [Fact]
    public async Task RollbackConnectorRestoresThePreviousDeployment()
    {
        await Create();
        await using var connector = new ConnectorServer(temp["wordpress"], DataSourceTests.FreePort(), "editor", "app-pass");
        connector.Start();
        var key = "worldforge-test-" + Guid.NewGuid().ToString("N");
        // A unique key keeps runs from clashing, and the finally block deletes it even when an
        // assertion fails.
        new WindowsCredentialStore().Set(key, "app-pass");
        try
        {
            await EditProject(p => p.PublishingProfiles.Add(new PublishingProfile { Name = "Site", Kind = PublishKind.WordPressConnector, Host = connector.Address, UserName = "editor", CredentialKey = key, RemoteRoot = "demo" }));
            await Json("build", "--project", Project);
            await Json("publish", "--project", Project, "--profile", "Site", "--yes");
            File.WriteAllText(temp["project/exports/production/index.html"], "changed");
            await Json("publish", "--project", Project, "--profile", "Site", "--yes");
            // rollback-connector needs --yes, and a profile that isn't a WordPress connector fails
            // with 1 even when --yes is given.
            Assert.Equal(1, (await Run("rollback-connector", "--project", Project, "--profile", "Site")).Code);
            Assert.Equal(1, (await Run("rollback-connector", "--project", Project, "--profile", "Local production export", "--yes")).Code);
            Assert.True((await Json("rollback-connector", "--project", Project, "--profile", "Site", "--yes")).GetProperty("success").GetBoolean());
            // After the rollback, the live index.html is the first build's again, not the changed
            // text.
            Assert.NotEqual("changed", File.ReadAllText(temp["wordpress/demo/index.html"]));
        }
        finally { new WindowsCredentialStore().Delete(key); }
    }

    [Fact]
    public async Task ListsShowWorldsAssetsAndDataSources()
    {
        await Create("VALDETIX Jobs parity acceptance");
        // Exactly one world is flagged as the initial world.
        Assert.Equal(1, (await Json("list-worlds", "--project", Project)).EnumerateArray().Count(x => x.GetProperty("initial").GetBoolean()));
        Assert.Equal(0, (await Json("list-assets", "--project", Project)).GetArrayLength());
        Assert.Equal("jobs-snapshot", (await Json("list-data-sources", "--project", Project))[0].GetProperty("id").GetString());
    }

    [Fact]
    public async Task PreviewDataReadsTheSourceAndCapturesOnlyWithYes()
    {
        await Create("VALDETIX Jobs parity acceptance");
        // The template's jobs snapshot yields 18 records.
        Assert.Equal(18, (await Json("preview-data", "--project", Project, "--source", "jobs-snapshot")).GetProperty("count").GetInt32());
        // Capturing a snapshot writes to the project, so without --yes it is refused with 1. With
        // --yes it records data-cache/jobs-snapshot.snapshot.json as the offline snapshot.
        Assert.Equal(1, (await Run("preview-data", "--project", Project, "--source", "jobs-snapshot", "--capture-snapshot")).Code);
        await Json("preview-data", "--project", Project, "--source", "jobs-snapshot", "--capture-snapshot", "--yes");
        Assert.Equal("data-cache/jobs-snapshot.snapshot.json", (await new ProjectStore().OpenAsync(Project)).DataSources[0].OfflineSnapshotRelativePath);
    }

    [Fact]
    public async Task OptimizeReportsThenRemovesUnusedAssetsAndWritesMobileVariants()
    {
        await Create();
        using (var bitmap = new SKBitmap(400, 400))
        using (var data = bitmap.Encode(SKEncodedImageFormat.Png, 100)) File.WriteAllBytes(temp["poster.png"], data.ToArray());
        File.WriteAllText(temp["unused.obj"], "f 1 2 3\n");
        var poster = await new AssetImporter().ImportAsync(Project, temp["poster.png"]);
        var unused = await new AssetImporter().ImportAsync(Project, temp["unused.obj"]);
        // Only the poster is placed in the world, so the OBJ is the one unused asset.
        await EditProject(p => { p.Assets.AddRange([poster, unused]); p.Worlds[0].Entities.Add(SceneCommands.CreateFromAsset(poster, new Vector3Data())); });

        // Without --yes, optimize only reports: dryRun is true, the unused asset is listed, and
        // the project still holds both assets.
        var report = await Json("optimize", "--project", Project, "--mobile");
        Assert.True(report.GetProperty("dryRun").GetBoolean());
        Assert.Equal(unused.Id, report.GetProperty("unusedAssets")[0].GetProperty("id").GetString());
        Assert.Equal(2, (await new ProjectStore().OpenAsync(Project)).Assets.Count);

        // With --yes, the unused asset leaves the project and the disk, and the poster gains one
        // WebP variant. Exactly one backup with before-optimize in its name is written.
        await Json("optimize", "--project", Project, "--mobile", "--yes");
        var asset = Assert.Single((await new ProjectStore().OpenAsync(Project)).Assets);
        Assert.Equal("image/webp", Assert.Single(asset.Variants).MediaType);
        Assert.False(File.Exists(Path.Combine(Project, unused.RelativePath)));
        Assert.Single(Directory.GetFiles(temp["project/backups"], "*before-optimize*"));
    }
}
