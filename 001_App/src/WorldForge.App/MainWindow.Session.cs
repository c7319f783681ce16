using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WorldForge.Core;

namespace WorldForge.App;

public partial class MainWindow
{
    private void FillChoices()
    {
        // UiKind must hold ComboBoxItems, because the UI editor casts its items to ComboBoxItem
        // and reads Content.
        static ComboBoxItem[] Items(params string[] names) => [.. names.Select(x => new ComboBoxItem { Content = x })];
        SpaceCombo.ItemsSource = new[] { "World", "Local" }; SpaceCombo.SelectedIndex = 0;
        ViewCombo.ItemsSource = Items("Perspective", "Top", "Front", "Right"); ViewCombo.SelectedIndex = 0;
        DeviceCombo.ItemsSource = Items("DESKTOP", "TABLET", "MOBILE"); DeviceCombo.SelectedIndex = 0;
        UiKind.ItemsSource = Items("Hud", "Panel", "ProductPanel", "JobPanel", "ContactForm", "LoginPanel");
        // The order matters: GenerateAi_Click treats index 1 as the HTTP provider.
        AiProvider.ItemsSource = new[] { new ProceduralGeometryProvider().DisplayName, "External HTTP provider (Configure)" }; AiProvider.SelectedIndex = 0;
        AiCapability.ItemsSource = Enum.GetValues<AiCapability>(); AiCapability.SelectedIndex = 0;
        AiJobList.DisplayMemberPath = nameof(AiGenerationRecord.Prompt);
        ComponentList.DisplayMemberPath = nameof(SceneComponent.Type);
        QuestTransitionList.DisplayMemberPath = nameof(QuestTransition.Label);
        foreach (var list in new ItemsControl[] { WorldList, EntityList, AssetList, PrefabList, BehaviorList, UiList, DataSourceList, DataBindingList, PublishProfile }) list.DisplayMemberPath = "Name";
    }

    private void Status(string text) => StatusText.Text = text;

    private void Record(string label) { if (project != null) history.Record(project, label); }

    /// <summary>
    /// The preview restart is fire-and-forget. Pass false when the viewport already shows the
    /// change.
    /// </summary>
    private void Changed(bool refreshPreview)
    {
        dirty = true;
        RefreshCaption();
        ResourceBudgetText.Text = ResourceUse(out _);
        if (refreshPreview) _ = StartPreviewAsync(true);
    }

    private bool ConfirmDiscard() => !dirty || MessageBox.Show(this, "Discard the unsaved changes to this project?", "Unsaved changes", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;

    private void ClosingWindow(object? sender, CancelEventArgs e)
    {
        // Cancelling the close leaves autosave and the preview running.
        if (!ConfirmDiscard()) { e.Cancel = true; return; }
        autosave.Stop();
        // Disposal is started but not awaited, so closing does not wait for the preview server.
        _ = preview?.DisposeAsync();
    }

    private async void Hotkey(object sender, KeyEventArgs e)
    {
        // F5 works anywhere, including text boxes, and needs no modifier.
        if (e.Key == Key.F5) { e.Handled = true; await StartPreviewAsync(false); return; }
        if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) return;
        // Inside a text box, Ctrl+Z and Ctrl+Y are left to the box's own undo. Ctrl+S, Ctrl+O and
        // Ctrl+N still act.
        var typing = e.OriginalSource is System.Windows.Controls.Primitives.TextBoxBase;
        RoutedEventHandler? command = e.Key switch
        {
            Key.S => Save_Click, Key.O => Open_Click, Key.N => New_Click,
            Key.Y when !typing => Redo_Click,
            Key.Z when !typing => Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? Redo_Click : Undo_Click,
            _ => null
        };
        if (command is null) return;
        e.Handled = true;
        command(this, new RoutedEventArgs());
    }

    private async void Undo_Click(object s, RoutedEventArgs e) => await RestoreAsync(project is null ? null : history.Undo(project), "Undid ", "Nothing to undo");
    private async void Redo_Click(object s, RoutedEventArgs e) => await RestoreAsync(project is null ? null : history.Redo(project), "Redid ", "Nothing to redo");
    private async Task RestoreAsync((WorldForgeProject Project, string Label)? step, string done, string nothing)
    {
        if (step is not { } restored) { Status(nothing); return; }
        // The restored snapshot differs from disk, so it counts as unsaved.
        project = restored.Project; dirty = true;
        await LoadWorkspaceAsync();
        // The label is lowercased, giving e.g. "Undid edit quest node".
        Status(done + restored.Label.ToLowerInvariant());
    }

    private string? ReadLastProject()
    {
        try
        {
            // The state file holds {"lastProject": path}. A missing file or key gives null. A
            // non-object document or a non-string value throws, which the filter below catches.
            var path = File.Exists(AppStateFile) ? JsonNode.Parse(File.ReadAllText(AppStateFile))?["lastProject"]?.GetValue<string>() : null;
            // A remembered folder is used only while its project file still exists.
            return path != null && File.Exists(Path.Combine(path, ProjectStore.ProjectFileName)) ? path : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException) { return null; }
    }

    private void SaveLastProject()
    {
        if (root == null) return;
        // The folder is created first, because WriteAllText fails when the directory is missing.
        Directory.CreateDirectory(Path.GetDirectoryName(AppStateFile)!);
        File.WriteAllText(AppStateFile, new JsonObject { ["lastProject"] = root }.ToJsonString());
    }

    private async Task RecoverLastSessionAsync()
    {
        // Recovery runs only when no project is open yet.
        if (root != null || ReadLastProject() is not { } last) return;
        var autosaved = Path.Combine(last, ".autosave", "project.autosave.json");
        // The offer is made only when the autosave is newer than the saved project file. The
        // folder is opened afterwards whether or not the user accepts.
        if (File.Exists(autosaved) && File.GetLastWriteTimeUtc(autosaved) > File.GetLastWriteTimeUtc(Path.Combine(last, ProjectStore.ProjectFileName))
            && MessageBox.Show(this, $"{last} has autosaved changes newer than its last save. Recover them?", "Recover autosave", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            await store.RecoverAutosaveAsync(last);
        await OpenProjectPathAsync(last);
    }

    private static string UniqueFolder(string path)
    {
        var candidate = path;
        // The suffix is appended to the original path, not stacked. "Demo" becomes "Demo (2)",
        // then "Demo (3)". A file with the same name also counts as taken.
        for (var n = 2; Directory.Exists(candidate) || File.Exists(candidate); n++) candidate = $"{path} ({n})";
        return candidate;
    }

    private static EntityDocument CloneEntity(EntityDocument source) => DialogUi.Clone(source);

    private static void Reseed(EntityDocument copy)
    {
        copy.Id = Ids.New("entity");
        foreach (var component in copy.Components) component.Id = Ids.New("component");
        foreach (var behavior in copy.Behaviors)
        {
            behavior.Id = Ids.New("behavior");
            foreach (var action in behavior.Actions) action.Id = Ids.New("action");
        }
    }

    /// <summary>
    /// Two passes are needed. Every entity gets its new ID before any reference is rewritten, so a
    /// parent or reference pointing at an entity later in the list is still mapped. TryAdd keeps
    /// the first mapping when two entities share an old ID.
    /// </summary>
    private static void Reseed(WorldDocument copy)
    {
        copy.Id = Ids.New("world");
        foreach (var bookmark in copy.CameraBookmarks) bookmark.Id = Ids.New("camera");
        var ids = new Dictionary<string, string>();
        foreach (var entity in copy.Entities) { var old = entity.Id; Reseed(entity); ids.TryAdd(old, entity.Id); }
        foreach (var entity in copy.Entities)
        {
            // A parent that is not among the copied entities keeps its original ID.
            if (ids.TryGetValue(entity.ParentId, out var parent)) entity.ParentId = parent;
            // Any string at any depth in component properties or action parameters that equals an
            // old entity ID is switched to the copy's ID.
            foreach (var component in entity.Components) Remap(component.Properties, ids);
            foreach (var action in entity.Behaviors.SelectMany(x => x.Actions)) Remap(action.Parameters, ids);
        }
    }

    private static void Remap(JsonNode? node, Dictionary<string, string> ids)
    {
        // Only string values are replaced, and only on an exact match with an old entity ID. Keys
        // are never rewritten. Other strings and numbers are left alone.
        static string? Mapped(JsonNode? value, Dictionary<string, string> ids) => value is JsonValue text && text.TryGetValue<string>(out var old) && ids.TryGetValue(old, out var id) ? id : null;
        if (node is JsonObject obj)
            foreach (var (key, value) in obj.ToList()) { if (Mapped(value, ids) is { } id) obj[key] = id; else Remap(value, ids); }
        else if (node is JsonArray array)
            for (var i = 0; i < array.Count; i++) { if (Mapped(array[i], ids) is { } id) array[i] = id; else Remap(array[i], ids); }
    }

    private string ResourceUse(out string detail)
    {
        if (project is null) { detail = ""; return ""; }
        // Math.Max(1, …) keeps a zero budget from dividing by zero.
        long triangles = project.Assets.Sum(x => x.PolygonCount), triangleBudget = Math.Max(1, project.Settings.MobileTriangleBudget);
        long textures = project.Assets.Where(x => x.MediaType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)).Sum(x => x.ByteLength), textureBudget = Math.Max(1, project.Settings.MobileTextureBudgetMb) * 1024L * 1024L;
        detail = $"Triangles: {triangles:N0} of the {triangleBudget:N0} mobile budget.\nTextures: {textures / 1048576.0:0.#} MB of the {textureBudget / 1048576} MB mobile budget.";
        // Integer percentages truncate and can exceed 100. 99,999 of 100,000 triangles shows 99%,
        // and 150,000 shows 150%.
        return $"▲ {triangles * 100 / triangleBudget}% · ▦ {textures * 100 / textureBudget}%";
    }

    private void ResourceBudget_Click(object sender, MouseButtonEventArgs e)
    {
        if (project is null) return;
        ResourceBudgetText.Text = ResourceUse(out var detail);
        MessageBox.Show(this, detail, "Mobile resource budgets", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void RefreshAiJobs(AiGenerationRecord? record = null)
    {
        AiJobList.ItemsSource = ai.Jobs;
        if (record != null) AiJobList.SelectedItem = record;
    }

    private void AiJob_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (AiJobList.SelectedItem is not AiGenerationRecord record) return;
        // The selected record becomes aiJob, which Cancel, Retry and Reject act on.
        aiJob = record; AiProgress.Value = record.ProgressPercent; AiState.Text = $"{record.State} · {record.Status}";
        // Blank entries are dropped, so absent fields leave no empty lines.
        AiApprovalSummary.Text = string.Join("\n", new[]
        {
            $"{record.ProviderId} · {record.Capability} · {record.Prompt}",
            record.OutputBytes > 0 ? $"{Path.GetFileName(record.OutputAssetId)} · {record.OutputBytes:N0} bytes · SHA-256 {record.OutputSha256}" : "",
            record.ReportedCost is { } cost ? $"Reported cost {cost} {record.CostCurrency}" : record.EstimatedCost is { } limit ? $"Approved maximum {limit} {record.CostCurrency}" : "",
            record.Provenance, string.Join("\n", record.Warnings), record.Error
        }.Where(x => x.Length > 0));
        AiCreator.Text = record.Creator; AiLicence.Text = record.Licence; AiSourceUrl.Text = record.SourceUrl;
    }

    private void GenerateAi_Click(object sender, RoutedEventArgs e)
    {
        if (root is null) { Status("Open a project before generating assets"); return; }
        // Index 1 selects the HTTP provider; any other index uses procedural geometry.
        IAiAssetProvider provider = AiProvider.SelectedIndex == 1 ? new HttpAiAssetProvider(httpAi.ProviderId, httpAi.DisplayName, Enum.GetNames<AiCapability>()) : new ProceduralGeometryProvider();
        var credentials = new WindowsCredentialStore();
        // An unconfigured provider stops here, before any job is started.
        if (!provider.IsConfigured(httpAi, credentials, out var reason)) { AiState.Text = "NOT CONFIGURED · " + reason; return; }
        var request = new AiGenerationRequest
        {
            Capability = AiCapability.SelectedItem?.ToString() ?? nameof(Core.AiCapability.TextTo3D), Prompt = AiPrompt.Text.Trim(), ProjectRoot = root,
            ApprovedMaximumCost = decimal.TryParse(AiMaxCost.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out var cost) ? cost : null
        };
        RefreshAiJobs(ai.Start(provider, request, httpAi, credentials));
    }

    private void CancelAi_Click(object sender, RoutedEventArgs e) { if (aiJob != null && !ai.Cancel(aiJob.Id)) Status("The job is no longer running"); }

    private void RetryAi_Click(object sender, RoutedEventArgs e)
    {
        if (aiJob == null) return;
        if (ai.Retry(aiJob.Id) is { } retry) RefreshAiJobs(retry);
        else Status("Only failed, cancelled or rejected jobs can be retried");
    }

    private void RejectAi_Click(object sender, RoutedEventArgs e)
    {
        if (aiJob == null) return;
        Status(ai.Reject(aiJob.Id) ? "Generated asset rejected; nothing was imported" : "Only a job awaiting approval can be rejected");
    }
}
