/*
 * Manages a project folder on disk: creating its standard layout, loading and validating
 * project.json, saving with optional timestamped backups, autosaving to a side folder, and zipping
 * the folder out or extracting a zip in. Saving writes project.json first, then one JSON file per
 * world and prefab plus each script's text, all through AtomicFiles. Paths built from ids, reasons
 * and archive entries are resolved through SafePaths.ResolveWithin against the root.
 * RecoverAutosaveAsync feeds the autosave copy back through SaveAsync, so recovery also snapshots
 * the project.json it replaces.
 */
using System.IO.Compression;
using System.Text.Json;

namespace WorldForge.Core;

public sealed class ProjectStore
{
    public const string ProjectFileName = "project.json";
    /// <summary>
    /// Created on both create and every save; export leaves out exports, backups and .autosave.
    /// </summary>
    public static readonly string[] ProjectFolders =
    [
        "worlds", "prefabs", "scripts", "styles", "assets/models", "assets/textures", "assets/images", "assets/audio", "assets/video", "runtime", "exports", "backups", ".autosave"
    ];

    public async Task<(WorldForgeProject Project, string Root)> CreateAsync(string root, string name, CancellationToken cancellationToken = default)
    {
        root = SafePaths.NormalizeRoot(root);
        Directory.CreateDirectory(root);
        foreach (var folder in ProjectFolders) Directory.CreateDirectory(SafePaths.ResolveWithin(root, folder));
        var project = ProjectTemplates.Create(name, "Business landing world");
        // With createBackup false, a project.json already present at this root is overwritten
        // without a snapshot.
        await SaveAsync(root, project, createBackup: false, cancellationToken);
        return (project, root);
    }

    public async Task<WorldForgeProject> OpenAsync(string rootOrProjectFile, CancellationToken cancellationToken = default)
    {
        // Accepts either a project folder, which resolves to its project.json, or a path to the
        // file itself.
        var projectFile = Directory.Exists(rootOrProjectFile) ? Path.Combine(rootOrProjectFile, ProjectFileName) : Path.GetFullPath(rootOrProjectFile);
        if (!File.Exists(projectFile)) throw new FileNotFoundException("WorldForge project.json was not found.", projectFile);
        var json = await File.ReadAllTextAsync(projectFile, cancellationToken);
        var project = ProjectJson.Deserialize(json);
        // Migration runs before validation so the validator sees the current shape; validation is
        // given the folder that holds project.json.
        project = ProjectMigrator.Migrate(project);
        var issues = new ProjectValidator().Validate(project, Path.GetDirectoryName(projectFile));
        // Only Fatal issues abort loading, and their messages are joined one per line; issues of
        // any other severity are not reported here.
        if (issues.Any(x => x.Severity == "Fatal")) throw new InvalidDataException(string.Join(Environment.NewLine, issues.Where(x => x.Severity == "Fatal").Select(x => x.Message)));
        return project;
    }

    public async Task SaveAsync(string root, WorldForgeProject project, bool createBackup = true, CancellationToken cancellationToken = default)
    {
        root = SafePaths.NormalizeRoot(root);
        Directory.CreateDirectory(root);
        foreach (var folder in ProjectFolders) Directory.CreateDirectory(SafePaths.ResolveWithin(root, folder));
        var destination = Path.Combine(root, ProjectFileName);
        // The snapshot copies the previous project.json before it is overwritten.
        if (createBackup && File.Exists(destination)) await CreateSnapshotAsync(root, "save", cancellationToken);
        // The timestamp is set on the caller's project object, so the caller sees it change.
        project.ModifiedUtc = DateTimeOffset.UtcNow;
        await AtomicFiles.WriteTextAsync(destination, ProjectJson.Serialize(project), cancellationToken);
        // Split files come after project.json; files for worlds or prefabs no longer in the
        // project are left in place.
        await WriteSplitDocumentsAsync(root, project, cancellationToken);
    }

    public async Task AutosaveAsync(string root, WorldForgeProject project, CancellationToken cancellationToken = default)
    {
        var folder = SafePaths.ResolveWithin(root, ".autosave");
        Directory.CreateDirectory(folder);
        // Autosave leaves project.json and ModifiedUtc untouched; recovery.json holds only
        // identity and timestamp metadata.
        await AtomicFiles.WriteTextAsync(Path.Combine(folder, "project.autosave.json"), ProjectJson.Serialize(project), cancellationToken);
        await AtomicFiles.WriteTextAsync(Path.Combine(folder, "recovery.json"), JsonSerializer.Serialize(new { project.Id, project.Name, project.ModifiedUtc, SavedUtc = DateTimeOffset.UtcNow }, ProjectJson.Options), cancellationToken);
    }

    public async Task<bool> RecoverAutosaveAsync(string root, CancellationToken cancellationToken = default)
    {
        var file = SafePaths.ResolveWithin(root, ".autosave/project.autosave.json");
        if (!File.Exists(file)) return false;
        // The autosave copy is not migrated or validated before it is saved, and its files remain
        // after recovery.
        var project = ProjectJson.Deserialize(await File.ReadAllTextAsync(file, cancellationToken));
        await SaveAsync(root, project, createBackup: true, cancellationToken);
        return true;
    }

    public async Task<string> CreateSnapshotAsync(string root, string reason, CancellationToken cancellationToken = default)
    {
        root = SafePaths.NormalizeRoot(root);
        var source = Path.Combine(root, ProjectFileName);
        // Returns an empty string when there is no project.json to copy.
        if (!File.Exists(source)) return "";
        var safeReason = SafePaths.SanitizeFileName(reason);
        // Timestamps resolve to the second, so two snapshots with the same reason in one second
        // share a name and the later one replaces the earlier.
        var destination = SafePaths.ResolveWithin(root, $"backups/{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}-{safeReason}.worldforge.json");
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        await using var input = File.OpenRead(source);
        await using var output = File.Create(destination);
        await input.CopyToAsync(output, cancellationToken);
        return destination;
    }

    public async Task ExportPackageAsync(string root, string zipPath, CancellationToken cancellationToken = default)
    {
        root = SafePaths.NormalizeRoot(root);
        zipPath = Path.GetFullPath(zipPath);
        Directory.CreateDirectory(Path.GetDirectoryName(zipPath)!);
        // The archive is built under a unique temporary name beside the target, so an existing zip
        // is only replaced once the new one is complete.
        var temp = zipPath + ".tmp-" + Guid.NewGuid().ToString("N");
        if (File.Exists(temp)) File.Delete(temp);
        var writing = Task.Run(() =>
        {
            using (var zip = ZipFile.Open(temp, ZipArchiveMode.Create))
            {
                foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var relative = Path.GetRelativePath(root, file).Replace('\\', '/');
                    // Prefixes are matched after converting separators to '/', ignoring case.
                    if (relative.StartsWith("exports/", StringComparison.OrdinalIgnoreCase)
                        || relative.StartsWith("backups/", StringComparison.OrdinalIgnoreCase)
                        || relative.StartsWith(".autosave/", StringComparison.OrdinalIgnoreCase)) continue;
                    zip.CreateEntryFromFile(file, relative, CompressionLevel.Optimal);
                }
            }
        }, cancellationToken);
        try { await writing; }
        catch { File.Delete(temp); throw; }
        File.Move(temp, zipPath, true);
    }

    public async Task<string> ImportPackageAsync(string zipPath, string destinationRoot, CancellationToken cancellationToken = default)
    {
        zipPath = Path.GetFullPath(zipPath);
        destinationRoot = SafePaths.NormalizeRoot(destinationRoot);
        Directory.CreateDirectory(destinationRoot);
        using var archive = ZipFile.OpenRead(zipPath);
        // Entry count is capped at 50000, and declared uncompressed sizes are summed before each
        // extraction against a 10 GiB limit.
        if (archive.Entries.Count > 50_000) throw new InvalidDataException("Project package contains too many entries.");
        long total = 0;
        foreach (var entry in archive.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            total += entry.Length;
            if (total > 10L * 1024 * 1024 * 1024) throw new InvalidDataException("Project package exceeds the 10 GB extraction limit.");
            // Entries with an empty Name are directory entries; folders are created on demand for
            // files instead.
            if (string.IsNullOrEmpty(entry.Name)) continue;
            string target;
            try { target = SafePaths.ResolveWithin(destinationRoot, entry.FullName); }
            catch (InvalidOperationException ex) { throw new InvalidDataException("Project package contains an unsafe path.", ex); }
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            await using var source = entry.Open();
            // CreateNew throws if the file already exists, so importing over existing files fails
            // instead of overwriting them, and files already extracted stay behind.
            await using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true);
            await source.CopyToAsync(output, cancellationToken);
        }
        // Checked only after extraction, so a package without project.json still leaves its files
        // in the destination.
        if (!File.Exists(Path.Combine(destinationRoot, ProjectFileName))) throw new InvalidDataException("Package did not contain project.json.");
        return destinationRoot;
    }

    private static async Task WriteSplitDocumentsAsync(string root, WorldForgeProject project, CancellationToken cancellationToken)
    {
        foreach (var world in project.Worlds)
        {
            var file = SafePaths.ResolveWithin(root, "worlds/" + world.Id + ".json");
            await AtomicFiles.WriteTextAsync(file, JsonSerializer.Serialize(world, ProjectJson.Options), cancellationToken);
        }

        foreach (var prefab in project.Prefabs)
        {
            var file = SafePaths.ResolveWithin(root, "prefabs/" + prefab.Id + ".json");
            await AtomicFiles.WriteTextAsync(file, JsonSerializer.Serialize(prefab, ProjectJson.Options), cancellationToken);
        }

        foreach (var script in project.Scripts)
        {
            // Script paths are taken relative to the project root as stored, and the contents are
            // written as plain text.
            var file = SafePaths.ResolveWithin(root, script.RelativePath);
            await AtomicFiles.WriteTextAsync(file, script.Contents, cancellationToken);
        }
    }
}
