/*
 * Covers ProjectStore save and open for every template, backups, autosave recovery, package export
 * and import, and schema migration, plus ProjectHistory undo and redo. Each test uses its own
 * TempFolder, and the order of calls inside a test is part of what is checked, such as autosaving
 * before recovering.
 */
using System.IO.Compression;
using WorldForge.Core;

namespace WorldForge.Tests;

public sealed class ProjectStoreTests
{
    [Fact]
    public async Task EveryTemplateSavesOpensAndValidatesWithoutErrors()
    {
        using var temp = new TempFolder();
        var store = new ProjectStore();
        foreach (var template in ProjectTemplates.Names)
        {
            var root = temp[SafePaths.SanitizeFileName(template)];
            var project = ProjectTemplates.Create(template, template);
            await store.SaveAsync(root, project, createBackup: false);
            // Template data files are written after the save so validation can find them; only
            // Error and Fatal issues fail, and the failure message lists their codes.
            await ProjectTemplates.MaterializeTemplateFilesAsync(root, template);
            var opened = await store.OpenAsync(root);
            Assert.Equal(project.Id, opened.Id);
            Assert.Equal(project.Worlds.Count, opened.Worlds.Count);
            Assert.True(File.Exists(Path.Combine(root, "worlds", project.Worlds[0].Id + ".json")));
            var errors = new ProjectValidator().Validate(opened, root).Where(x => x.Severity is "Error" or "Fatal");
            Assert.True(!errors.Any(), template + ": " + string.Join("; ", errors.Select(x => x.Code)));
        }
    }

    [Fact]
    public async Task SaveSnapshotsTheEarlierFileAndAutosaveRecovers()
    {
        using var temp = new TempFolder();
        var store = new ProjectStore();
        var (project, root) = await store.CreateAsync(temp["site"], "Site");
        project.Name = "Renamed";
        await store.SaveAsync(root, project);
        // Saving after the rename leaves exactly one backup, which still holds the name from
        // before the rename.
        var backup = Assert.Single(Directory.GetFiles(Path.Combine(root, "backups")));
        Assert.Equal("Site", ProjectJson.Deserialize(File.ReadAllText(backup)).Name);

        // Recovery returns false while no autosave exists; after an autosave, opening still shows
        // the last saved name until recovery runs.
        Assert.False(await store.RecoverAutosaveAsync(root));
        project.Name = "Autosaved";
        await store.AutosaveAsync(root, project);
        Assert.Equal("Renamed", (await store.OpenAsync(root)).Name);
        Assert.True(await store.RecoverAutosaveAsync(root));
        Assert.Equal("Autosaved", (await store.OpenAsync(root)).Name);
    }

    [Fact]
    public async Task PackageRoundTripsAndRefusesAnUnsafePath()
    {
        using var temp = new TempFolder();
        var store = new ProjectStore();
        var (project, root) = await store.CreateAsync(temp["site"], "Packaged");
        await store.ExportPackageAsync(root, temp["site.zip"]);
        var imported = await store.ImportPackageAsync(temp["site.zip"], temp["copy"]);
        Assert.Equal(project.Id, (await store.OpenAsync(imported)).Id);
        // A dangling symbolic link makes package export throw, with no partial archive left.
        File.CreateSymbolicLink(temp["site/missing.txt"], temp["nowhere.txt"]);
        await Assert.ThrowsAnyAsync<IOException>(() => store.ExportPackageAsync(root, temp["broken.zip"]));
        Assert.Empty(Directory.GetFiles(temp.Path, "broken.zip*"));

        using (var zip = ZipFile.Open(temp["evil.zip"], ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("../escaped.txt").Open())) writer.Write("x");
        await Assert.ThrowsAsync<InvalidDataException>(() => store.ImportPackageAsync(temp["evil.zip"], temp["evil"]));
        Assert.False(File.Exists(temp["escaped.txt"]));
    }

    [Fact]
    public async Task OpenMigratesAnOlderSchemaAndRefusesANewerOne()
    {
        using var temp = new TempFolder();
        var project = ProjectTemplates.Create("Old", "Portfolio");
        // Schema 0 is migrated to the current schema on open, while one above current is refused
        // with a message containing "newer".
        project.SchemaVersion = 0;
        Directory.CreateDirectory(temp["old"]);
        File.WriteAllText(temp["old/project.json"], ProjectJson.Serialize(project));
        Assert.Equal(WorldForgeVersion.ProjectSchema, (await new ProjectStore().OpenAsync(temp["old"])).SchemaVersion);

        project.SchemaVersion = WorldForgeVersion.ProjectSchema + 1;
        File.WriteAllText(temp["old/project.json"], ProjectJson.Serialize(project));
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => new ProjectStore().OpenAsync(temp["old"]));
        Assert.Contains("newer", error.Message);
    }
}

public sealed class ProjectHistoryTests
{
    [Fact]
    public void UndoAndRedoRestoreTheRecordedSnapshots()
    {
        var history = new ProjectHistory();
        var project = ProjectTemplates.Create("History", "Portfolio");
        // Undo with nothing recorded returns null; Record snapshots the project before the rename,
        // so undo gives back the old name with the record's label.
        Assert.Null(history.Undo(project));
        history.Record(project, "Rename");
        project.Name = "Renamed";

        var undone = history.Undo(project)!.Value;
        Assert.Equal(("History", "Rename"), (undone.Project.Name, undone.Label));
        Assert.Null(history.Undo(undone.Project));
        var redone = history.Redo(undone.Project)!.Value;
        Assert.Equal("Renamed", redone.Project.Name);

        // Recording after an undo and redo leaves nothing to redo, and undo for a different
        // project returns null.
        history.Record(redone.Project, "Another edit");
        Assert.Null(history.Redo(redone.Project));
        Assert.Null(history.Undo(ProjectTemplates.Create("Other", "Portfolio")));
    }
}
