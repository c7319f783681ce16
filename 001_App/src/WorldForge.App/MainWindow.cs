/*
 * Runs the editor's main window. It keeps the open project, its root folder, an unsaved-changes
 * flag and the current world, entity and quest selections in fields. Each project action (new,
 * open, recent, save as, package import or export) goes through the project store and then calls
 * LoadWorkspaceAsync, which rebinds every list and panel to the loaded project. Choosing a world
 * runs RefreshWorld, which clears the entity selection and reloads the inspector. World and entity
 * choices are also passed to the preview through Send, while AI job updates and the autosave timer
 * change the window from their own callbacks.
 */
using Microsoft.Web.WebView2.Core;
using WorldForge.Core;
using System.Globalization;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WorldForge.App;

public partial class MainWindow : Window
{
    private readonly ProjectStore store = new();
    private readonly ProjectValidator validator = new();
    private readonly ProjectHistory history = new();
    private readonly AssetImporter importer = new();
    private readonly WebsiteExporter exporter = new();
    private readonly AiJobManager ai = new();
    /// <summary>
    /// Every 45 seconds the tick handler checks whether there is anything to autosave. It writes
    /// only when there are unsaved edits, the project's Autosave setting is on, and a root folder
    /// is known.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer autosave = new() { Interval = TimeSpan.FromSeconds(45) };
    private List<EntityDocument> entityClipboard = [];
    private AiProviderConfiguration httpAi = new() { ProviderId = "worldforge.http", DisplayName = "External asset provider" };
    /// <summary>
    /// The inspectorLoading flag is set only while LoadInspector copies the entity's values into
    /// the inspector fields.
    /// </summary>
    private WorldForgeProject? project; private WorldDocument? world; private EntityDocument? entity; private string? root; private bool dirty; private bool inspectorLoading; private bool monacoReady; private PreviewServer? preview; private AiGenerationRecord? aiJob; private UiDocument? selectedUi;
    private Point assetDragStart; private bool assetDragArmed;
    /// <summary>
    /// These fields hold quest-graph drag state: the node being dragged, the pointer start point,
    /// the node's original X and Y, and whether this drag has been recorded yet.
    /// </summary>
    private QuestGraph? selectedQuest; private QuestNode? selectedQuestNode; private QuestTransition? selectedQuestTransition; private QuestNode? draggedQuestNode; private Point questDragStart; private double questDragOriginX; private double questDragOriginY; private bool questDragRecorded;

    public MainWindow(string? startPath = null)
    {
        InitializeComponent();
        // Tooltips are assigned on Loaded because VisualChildren walks the live visual tree, and
        // that tree is complete only once the window has loaded.
        Loaded += (_, _) => ApplyControlTooltips();
        ComponentType.ItemsSource = ComponentTypes.All;
        ComponentType.SelectedIndex = 0;
        FillChoices();
        QuestNodeKindCombo.ItemsSource = Enum.GetValues<QuestNodeKind>();
        QuestTransitionCondition.ItemsSource = Enum.GetValues<QuestConditionKind>();
        // Dispatcher.Invoke runs the update on the window's thread, so the handler can change the
        // progress controls whatever thread raises JobChanged. The raising thread waits until the
        // update is done.
        ai.JobChanged += (_, record) => Dispatcher.Invoke(() =>
        {
            aiJob = record; AiProgress.Value = record.ProgressPercent;
            AiState.Text = $"{record.State} · {record.Status}"; RefreshAiJobs(record);
        });
        // The handler is async void, so it catches its own errors. A failed autosave appears as a
        // status message and does not reach the dispatcher.
        autosave.Tick += async (_, _) => { if (dirty && project?.Settings.Autosave == true && root != null) { try { await store.AutosaveAsync(root, project); Status("Autosaved recovery state"); } catch (Exception ex) { Status("Autosave failed: " + ex.Message); } } };
        autosave.Start();
        Closing += ClosingWindow;
        PreviewKeyDown += Hotkey;
        // Monaco is set up before any project loads. After that, either the last session is
        // recovered or, when a start path was given, that path is opened.
        Loaded += async (_, _) => { await InitializeMonacoAsync(); await (startPath is null ? RecoverLastSessionAsync() : OpenProjectPathAsync(startPath)); };
    }

    /// <summary>
    /// Accepts either a project folder or a file inside it. For example,
    /// "C:\Worlds\Demo\project.json" gives the root "C:\Worlds\Demo", while a folder path is used
    /// as its own full path. Errors become a status message and are not thrown.
    /// </summary>
    public async Task OpenProjectPathAsync(string path)
    {
        try
        {
            var folder = Directory.Exists(path) ? Path.GetFullPath(path) : Path.GetDirectoryName(Path.GetFullPath(path))!;
            // If OpenAsync throws, the previous project and root stay unchanged, because both
            // assignments come after the await.
            project = await store.OpenAsync(path); root = folder; dirty = false;
            await LoadWorkspaceAsync();
            Status("Project opened from command line");
        }
        catch (Exception ex) { Status("Could not open project: " + ex.Message); }
    }

    /// <summary>
    /// Steps: confirm that unsaved work may be discarded, ask for a name and template, then ask for
    /// a parent folder. Cancelling either dialog stops before anything is created on disk.
    /// </summary>
    private async void New_Click(object s, RoutedEventArgs e)
    {
        if (!ConfirmDiscard()) return;
        var setup = new NewProjectDialog { Owner = this };
        if (setup.ShowDialog() != true) return;
        var chooser = new Microsoft.Win32.OpenFolderDialog { Title = "Choose a parent folder for the new WorldForge project" };
        if (chooser.ShowDialog() != true) return;
        var name = setup.ProjectName;
        // The project name is passed through SanitizeFileName before it becomes part of the path,
        // and UniqueFolder then chooses the final root.
        root = UniqueFolder(Path.Combine(chooser.FolderName, SafePaths.SanitizeFileName(name)));
        Directory.CreateDirectory(root);
        // Each standard project folder is resolved through ResolveWithin against the new root
        // before it is created.
        foreach (var folder in ProjectStore.ProjectFolders) Directory.CreateDirectory(SafePaths.ResolveWithin(root, folder));
        project = ProjectTemplates.Create(name, setup.TemplateName);
        // The project file is written before the template's files are materialized into the same
        // root. Only after both steps is the project marked clean and loaded.
        await store.SaveAsync(root, project, false);
        await ProjectTemplates.MaterializeTemplateFilesAsync(root, setup.TemplateName);
        dirty = false;
        await LoadWorkspaceAsync();
        Status($"Project created from the working {setup.TemplateName} template");
    }

    private void ApplyControlTooltips()
    {
        // Button text is looked up without regard to case, so a button labelled "Save as" still
        // matches "SAVE AS".
        var labels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["NEW"] = "Create a project from a complete editable starter template.",
            ["OPEN"] = "Open an existing project.json file.",
            ["RECENT"] = "Reopen the most recently used project.",
            ["SAVE"] = "Save atomically and create a version snapshot.",
            ["SAVE AS"] = "Copy this project safely to a new folder.",
            ["IMPORT"] = "Import a project package with traversal protection.",
            ["EXPORT"] = "Package the editable project and its assets.",
            ["UNDO"] = "Undo the last recorded project edit.",
            ["REDO"] = "Reapply the most recently undone edit.",
            ["LIVE PREVIEW"] = "Run the current project through the local browser preview server.",
            ["BUILD"] = "Create a production website export and validation report.",
            ["VALIDATE"] = "Check worlds, portals, assets, scripts, budgets and publishing settings.",
            ["+ WORLD"] = "Add a world with a working spawn, ground, lighting and kiosk.",
            ["DUP"] = "Duplicate the selected world with fresh stable identifiers.",
            ["DEL"] = "Delete the selected world after reference checks.",
            ["IMPORT ASSET"] = "Import an allowed media or model file, hash it and record licence metadata.",
            ["FIND MISSING"] = "Locate broken or missing asset references.",
            ["ADD TO WORLD"] = "Create an entity from the selected asset in the current world.",
            ["MOVE"] = "Move selected objects with the transform gizmo.",
            ["ROTATE"] = "Rotate selected objects with the transform gizmo.",
            ["SCALE"] = "Resize selected objects with the transform gizmo.",
            ["FOCUS"] = "Move the editor camera to the selected object.",
            ["FRAME ALL"] = "Fit the entire current world in the editor camera.",
            ["DUPLICATE"] = "Duplicate the selected object with new identifiers.",
            ["COPY"] = "Copy selected objects to the internal clipboard.",
            ["PASTE"] = "Paste copied objects into the current world.",
            ["GROUP"] = "Parent selected objects under a group.",
            ["UNGROUP"] = "Release the selected group's children.",
            ["DELETE"] = "Delete the current selection after confirmation.",
            ["CONNECT WITH PORTAL"] = "Create a validated portal from this world to another.",
            ["SET AS INITIAL WORLD"] = "Make this the first world visitors enter.",
            ["APPLY ENVIRONMENT"] = "Apply sky, fog, weather and time-of-day settings.",
            ["CANCEL"] = "Cancel without applying changes.",
        };

        foreach (var button in VisualChildren<Button>(this))
        {
            // Spaces are trimmed, a leading ▶ is removed, and the text is trimmed again. For
            // example, "▶ Live preview" becomes "Live preview" and matches "LIVE PREVIEW". A
            // button without content gets an empty label.
            var label = button.Content?.ToString()?.Trim().TrimStart('▶').Trim() ?? "";
            // A mapped tip replaces any tooltip the button already had. The generic text below is
            // used only when the button has no tooltip and a non-empty label.
            if (labels.TryGetValue(label, out var tip)) { button.ToolTip = tip; continue; }
            if (button.ToolTip == null && label.Length > 0)
                button.ToolTip = $"Run {label.ToLowerInvariant()} for the current selection or project.";
        }
        // Combo boxes and check boxes keep any tooltip they already have and receive a generic one
        // only when they have none.
        foreach (var combo in VisualChildren<ComboBox>(this))
            if (combo.ToolTip == null) combo.ToolTip = "Choose an option for the current editor context.";
        foreach (var check in VisualChildren<CheckBox>(this))
            if (check.ToolTip == null) check.ToolTip = "Turn this project or editor option on or off.";
    }

    /// <summary>
    /// Walks the tree depth-first and lazily, yielding each matching element before its own
    /// descendants. Callers can stop early without visiting the rest of the tree.
    /// </summary>
    private static IEnumerable<T> VisualChildren<T>(DependencyObject parent) where T : DependencyObject
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T match) yield return match;
            foreach (var nested in VisualChildren<T>(child)) yield return nested;
        }
    }

    private async void Open_Click(object s, RoutedEventArgs e)
    {
        if (!ConfirmDiscard()) return;
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Open WorldForge project", Filter = "WorldForge project|project.json|All files|*.*" };
        if (dialog.ShowDialog() != true) return;
        // The root is the folder that contains the chosen project.json.
        var folder = Path.GetDirectoryName(dialog.FileName);
        // When opening fails, the method returns before root is reassigned, so the previous
        // project and root remain loaded.
        try { project = await store.OpenAsync(dialog.FileName); } catch (Exception ex) { Status("Could not open project: " + ex.Message); return; }
        root = folder; dirty = false;
        await LoadWorkspaceAsync(); Status("Project opened and references validated");
    }
    private async void Recent_Click(object s, RoutedEventArgs e)
    {
        // ReadLastProject returning null means no stored path, and that case only shows a status
        // message.
        var recent = ReadLastProject(); if (recent == null) { Status("No recent project is available"); return; } await OpenProjectPathAsync(recent);
    }
    /// <summary>
    /// Does nothing without both a project and a root.
    /// </summary>
    private async void Save_Click(object s, RoutedEventArgs e) { if (project == null || root == null) return; await SaveAsync(); Status("Saved atomically with version snapshot"); }
    private async void SaveAs_Click(object s, RoutedEventArgs e)
    {
        // Save As asks only for a destination parent folder. The new root is that folder plus the
        // sanitized project name, made unique.
        if (project == null || root == null) return; var chooser = new Microsoft.Win32.OpenFolderDialog { Title = "Choose Save As destination" }; if (chooser.ShowDialog() != true) return;
        var target = UniqueFolder(Path.Combine(chooser.FolderName, SafePaths.SanitizeFileName(project.Name)));
        await store.ExportPackageAsync(root, Path.Combine(Path.GetTempPath(), project.Id + ".worldforge.zip")); // safe snapshot independent of Save As path
        // The temporary package is imported into the new folder, root switches to that copy, and
        // the copy is saved and reloaded. Later saves go to the new location.
        var package = Path.Combine(Path.GetTempPath(), project.Id + ".worldforge.zip"); await store.ImportPackageAsync(package, target); root = target; await SaveAsync(); await LoadWorkspaceAsync();
    }
    private async void ImportProject_Click(object s, RoutedEventArgs e)
    {
        if (!ConfirmDiscard()) return;
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Import WorldForge package", Filter = "WorldForge package|*.worldforge.zip;*.zip" };
        if (dialog.ShowDialog() != true) return; var chooser = new Microsoft.Win32.OpenFolderDialog { Title = "Choose destination folder" };
        // Both extensions are removed from the package name, so "Demo.worldforge.zip" becomes
        // "Demo.worldforge" and then "Demo", which names the target folder.
        if (chooser.ShowDialog() != true) return; var target = UniqueFolder(Path.Combine(chooser.FolderName, Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(dialog.FileName))));
        // The new folder is opened through OpenProjectPathAsync, so any open error is reported as
        // status text.
        await store.ImportPackageAsync(dialog.FileName, target); await OpenProjectPathAsync(target); Status("Project package imported safely");
    }
    private async void ExportProject_Click(object s, RoutedEventArgs e)
    {
        if (project == null || root == null) return;
        // The suggested file name is the sanitized project name followed by ".worldforge.zip".
        var dialog = new Microsoft.Win32.SaveFileDialog { Title = "Export WorldForge project package", Filter = "WorldForge package|*.worldforge.zip", FileName = SafePaths.SanitizeFileName(project.Name) + ".worldforge.zip" };
        if (dialog.ShowDialog() != true) return; await store.ExportPackageAsync(root, dialog.FileName); Status("Project package exported");
    }
    /// <summary>
    /// The dirty flag is cleared only after the store call finishes. If saving throws, the project
    /// stays marked unsaved.
    /// </summary>
    private async Task SaveAsync() { if (project != null && root != null) { await store.SaveAsync(root, project, true); dirty = false; RefreshCaption(); } }

    private async Task LoadWorkspaceAsync()
    {
        if (project == null) return;
        WorldList.ItemsSource = project.Worlds; RefreshAssets(); PrefabList.ItemsSource = project.Prefabs; PublishProfile.ItemsSource = project.PublishingProfiles; PublishProfile.SelectedIndex = 0;
        QuestGraphList.ItemsSource = project.QuestGraphs;
        // The initial world is preferred, then the first world. With no worlds, world is null and
        // RefreshWorld returns without doing anything.
        world = project.Worlds.FirstOrDefault(x => x.Id == project.InitialWorldId) ?? project.Worlds.FirstOrDefault(); WorldList.SelectedItem = world;
        UiList.ItemsSource = project.UiDocuments; DataSourceList.ItemsSource = project.DataSources; DataBindingList.ItemsSource = project.DataBindings;
        // Settings and the world view are filled before validation and the resource-budget text,
        // so those read the newly loaded project. SaveLastProject records it for Recent.
        LoadSettings(); RefreshWorld(); RefreshCodeDocuments(); RefreshCaption(); ValidateNow(); SaveLastProject(); ResourceBudgetText.Text = ResourceUse(out _);
        // The preview is started before the empty-viewport placeholder is hidden and before the
        // first quest graph is selected.
        await StartPreviewAsync(true);
        ViewportEmpty.Visibility = Visibility.Collapsed; selectedQuest = project.QuestGraphs.FirstOrDefault(); QuestGraphList.SelectedItem = selectedQuest; RefreshQuestGraph();
        RefreshAiJobs();
    }
    /// <summary>
    /// Example stats line: two worlds with 3 and 4 entities and 5 assets give "2 worlds · 7
    /// entities · 5 assets".
    /// </summary>
    private void RefreshCaption() { ProjectCaption.Text = project == null ? "No project loaded" : $"{project.Name}  ·  {root}"; DirtyMark.Text = dirty ? "● UNSAVED" : ""; StatsText.Text = project is null ? "" : $"{project.Worlds.Count} worlds  ·  {project.Worlds.Sum(x => x.Entities.Count)} entities  ·  {project.Assets.Count} assets"; }
    private void RefreshWorld()
    {
        // ItemsSource is set to null before the new query is assigned, so the list rebuilds even
        // when the source is equivalent. Fog density uses the invariant culture, so the field
        // shows "0.02" rather than a culture-specific form like "0,02".
        if (world is null) return; EntityList.ItemsSource = null; EntityList.ItemsSource = FilteredEntities(); BackgroundColor.Text = world.Environment.BackgroundColor; FogDensity.Text = world.Environment.FogDensity.ToString(CultureInfo.InvariantCulture);
        // Lists the destination world id of every Portal component in this world. A null
        // destination shows as an empty string.
        PortalList.ItemsSource = world.Entities.SelectMany(e => e.Components.Where(c => c.Type == "Portal").Select(c => c.Properties["destinationWorldId"]?.ToString() ?? ""));
        DrawWorldGraph();
        // The first camera bookmark is selected, or -1 when the world has none.
        CameraBookmarkCombo.ItemsSource = null; CameraBookmarkCombo.ItemsSource = world.CameraBookmarks; CameraBookmarkCombo.SelectedIndex = world.CameraBookmarks.Count > 0 ? 0 : -1;
        // The entity selection is cleared because it belonged to the previously shown world.
        entity = null; LoadInspector(); RefreshCodeDocuments();
    }
    /// <summary>
    /// A blank search shows every entity. Otherwise an entity matches when its name or any
    /// component type contains the text, ignoring case, so "portal" finds a "Portal" component.
    /// With no world, the result is empty.
    /// </summary>
    private IEnumerable<EntityDocument> FilteredEntities() { string? q = SearchBox.Text?.Trim(); return world?.Entities.Where(x => string.IsNullOrWhiteSpace(q) || x.Name.Contains(q, StringComparison.OrdinalIgnoreCase) || x.Components.Any(c => c.Type.Contains(q, StringComparison.OrdinalIgnoreCase))) ?? []; }
    private void Search_TextChanged(object s, TextChangedEventArgs e) { if (world != null) { EntityList.ItemsSource = null; EntityList.ItemsSource = FilteredEntities(); } }
    /// <summary>
    /// A world chosen in the list is also sent to the preview as a setWorld message with its id.
    /// </summary>
    private void World_SelectionChanged(object s, SelectionChangedEventArgs e) { if (WorldList.SelectedItem is not WorldDocument selected) return; world = selected; RefreshWorld(); Send(new { type = "setWorld", id = selected.Id }); }
    private void Entity_SelectionChanged(object s, SelectionChangedEventArgs e) { entity = EntityList.SelectedItem as EntityDocument; LoadInspector(); if (entity != null) Send(new { type = "selectEntity", id = entity.Id }); }
    private void LoadInspector()
    {
        // With no entity, every field gets F(null), the check boxes become null, and both
        // component lists are unbound.
        inspectorLoading = true; var t = entity?.Transform; EntityName.Text = entity?.Name ?? ""; PosX.Text = F(t?.Position.X); PosY.Text = F(t?.Position.Y); PosZ.Text = F(t?.Position.Z); RotX.Text = F(t?.Rotation.X); RotY.Text = F(t?.Rotation.Y); RotZ.Text = F(t?.Rotation.Z); ScaleX.Text = F(t?.Scale.X); ScaleY.Text = F(t?.Scale.Y); ScaleZ.Text = F(t?.Scale.Z); VisibleCheck.IsChecked = entity?.Visible; LockedCheck.IsChecked = entity?.Locked; ComponentList.ItemsSource = null; ComponentList.ItemsSource = entity?.Components; BehaviorList.ItemsSource = null; BehaviorList.ItemsSource = entity?.Behaviors; inspectorLoading = false;
    }
}
