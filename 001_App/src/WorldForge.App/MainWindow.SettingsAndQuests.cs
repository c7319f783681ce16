/*
 * Handles the main window's viewport messages, build and package commands, project settings,
 * responsive UI documents and the quest graph editor. Messages posted from the WebView2 page
 * arrive as JSON and are dispatched by their "type" field to selection, transform, camera
 * bookmark, measurement and asset drop handling. The edit handlers share a pattern: read the
 * editor controls, call Record with a label, write into the loaded project, then call Changed and
 * often ValidateNow. The quest editor keeps selectedQuest, selectedQuestNode and
 * selectedQuestTransition in step with three lists, and RefreshQuestGraph, LoadQuestNode and
 * LoadQuestTransition cascade to reload the editors from that state.
 */
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using System.ComponentModel;
using System.Globalization;
using System.Net.Http;
using System.Net.WebSockets;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WorldForge.Core;

namespace WorldForge.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each branch is a separate if on the "type" string, and a message runs only the branch whose
    /// type it carries. A missing "type", malformed JSON, a missing required property or a wrong
    /// value kind throws, and the catch shows the error in the status bar instead of stopping the
    /// viewport.
    /// </summary>
    private void WebMessage(object? s, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            using var doc = JsonDocument.Parse(e.WebMessageAsJson);
            var m = doc.RootElement;
            var type = m.GetProperty("type").GetString();
            // An id with no matching entity, or no loaded world, sets the selection to null.
            if (type == "selected" && m.TryGetProperty("entityId", out var id)) EntityList.SelectedItem = world?.Entities.FirstOrDefault(x => x.Id == id.GetString());
            // The transform is deserialized before Record is called, so a payload that fails to
            // parse throws into the catch without recording or changing the entity.
            if (type == "transform" && entity is not null && m.TryGetProperty("transform", out var t)) { var transform = JsonSerializer.Deserialize<Transform3>(t.GetRawText(), ProjectJson.Options)!; Record("Transform gizmo"); entity.Transform = transform; LoadInspector(); Changed(false); }
            if (type == "cameraCaptured" && world is not null)
            {
                // GetProperty throws when "position" or "target" is absent, so a capture with
                // either missing is reported through the catch. A JSON null deserializes to the
                // origin.
                var pos = JsonSerializer.Deserialize<Vector3Data>(m.GetProperty("position").GetRawText(), ProjectJson.Options) ?? new Vector3Data(0,0,0);
                var target = JsonSerializer.Deserialize<Vector3Data>(m.GetProperty("target").GetRawText(), ProjectJson.Options) ?? new Vector3Data(0,0,0);
                // The name counts existing bookmarks: with two saved, the new one is "View 3".
                // Without "fieldOfView" the bookmark uses 60.
                var bookmark = new CameraBookmark { Name = $"View {world.CameraBookmarks.Count + 1}", Position = pos, Target = target, FieldOfView = m.TryGetProperty("fieldOfView", out var fovElement) ? fovElement.GetDouble() : 60 };
                Record("Capture camera bookmark");
                world.CameraBookmarks.Add(bookmark);
                Changed(false);
                // RefreshWorld runs before the combo selection so the combo can be reloaded with
                // the new bookmark before it is chosen.
                RefreshWorld();
                CameraBookmarkCombo.SelectedItem = bookmark;
                Status($"Saved camera view {bookmark.Name}");
            }
            // The "0.###" format keeps at most three decimals: 2.34567 is shown as "2.346" and 5
            // as "5".
            if (type == "measured" && m.TryGetProperty("distance", out var distance)) Status($"Measured {distance.GetDouble():0.###} world units");
            if (type == "assetDropped" && m.TryGetProperty("assetId", out var assetId) && m.TryGetProperty("position", out var position))
            {
                var point = JsonSerializer.Deserialize<Vector3Data>(position.GetRawText(), ProjectJson.Options) ?? new Vector3Data(0,0,0);
                // A JSON null asset id is passed on as an empty string.
                PlaceAsset(assetId.GetString() ?? "", point, "viewport drop");
            }
            // A missing or null "message" falls back to "Working".
            if (type == "status") Status(m.TryGetProperty("message", out var msg) ? msg.GetString() ?? "Working" : "Working");
        }
        catch (Exception ex) { Status("Viewport message ignored · " + ex.Message); }
    }
    private async void Preview_Click(object sender, RoutedEventArgs e) { await StartPreviewAsync(false); Status("Live browser preview running locally"); }
    /// <summary>
    /// Exports into exports/production, resolved under the project root, and shows the result. The
    /// progress bar spins while the export is awaited, then reads 100 on success or 0 on failure,
    /// where the issue messages are listed one per line. ValidateNow runs either way.
    /// </summary>
    private async void Build_Click(object sender, RoutedEventArgs e)
    {
        if (project is null || root is null) return;
        BuildProgress.IsIndeterminate = true; BuildState.Text = "Validating and exporting production website…";
        var report = await exporter.ExportAsync(root, project, SafePaths.ResolveWithin(root, "exports/production"), new(), default);
        BuildProgress.IsIndeterminate = false; BuildProgress.Value = report.Success ? 100 : 0;
        BuildState.Text = report.Success ? $"Complete · {report.Files.Count} files · {report.TotalBytes:N0} bytes" : string.Join(Environment.NewLine, report.Issues.Select(x => x.Message));
        ValidateNow();
    }
    /// <summary>
    /// Packages the production export into a zip named after the project. An export runs first only
    /// when the export directory does not exist; an existing directory is packaged as it stands. A
    /// failed export shows its issues and stops before packaging.
    /// </summary>
    private async void Package_Click(object sender, RoutedEventArgs e)
    {
        if (root is null) return;
        var exportDir = SafePaths.ResolveWithin(root, "exports/production");
        if (!Directory.Exists(exportDir))
        {
            var report = await exporter.ExportAsync(root, project!, exportDir, new(), default);
            if (!report.Success) { BuildState.Text = string.Join(Environment.NewLine, report.Issues.Select(x => x.Message)); return; }
        }
        // The project name is passed through SanitizeFileName, with "world" used when there is no
        // project.
        var zip = SafePaths.ResolveWithin(root, "exports/" + SafePaths.SanitizeFileName(project?.Name ?? "world") + ".zip");
        await exporter.PackageAsync(exportDir, zip, default);
        BuildState.Text = "Package ready · " + zip;
    }
    /// <summary>
    /// Copies project settings, SEO and PWA fields into the settings controls. Integers are written
    /// with the invariant culture so the text does not depend on the user's locale.
    /// </summary>
    private void LoadSettings()
    {
        if (project is null) return;
        ControllerCombo.ItemsSource = Enum.GetValues<PlayerControllerType>(); ControllerCombo.SelectedItem = project.Settings.Controller;
        QualityProfileCombo.ItemsSource = Enum.GetValues<QualityProfile>(); QualityProfileCombo.SelectedItem = project.Settings.QualityProfile; AutoTargetFps.Text = project.Settings.AutoQualityTargetFps.ToString(CultureInfo.InvariantCulture);
        // Tone mapping offers a fixed set of five names. A stored value outside this list leaves
        // the combo with no matching item.
        PostProcessingEnabled.IsChecked = project.Settings.PostProcessingEnabled; ToneMappingCombo.ItemsSource = new[] {"none", "linear", "reinhard", "cineon", "aces"}; ToneMappingCombo.SelectedItem = project.Settings.ToneMapping;
        Exposure.Text = F(project.Settings.Exposure); BloomStrength.Text = F(project.Settings.BloomStrength); BloomRadius.Text = F(project.Settings.BloomRadius); BloomThreshold.Text = F(project.Settings.BloomThreshold);
        MovementSpeed.Text = F(project.Settings.MovementSpeed); MouseSensitivity.Text = F(project.Settings.MouseSensitivity); TouchControls.IsChecked = project.Settings.TouchControls;
        ShadowsEnabled.IsChecked = project.Settings.Shadows; ReducedMotion.IsChecked = project.Settings.ReducedMotionDefault;
        SeoTitle.Text = project.Seo.Title; SeoDescription.Text = project.Seo.Description; CanonicalUrl.Text = project.Seo.CanonicalUrl; OpenGraphTitle.Text = project.Seo.OpenGraphTitle;
        PwaEnabled.IsChecked = project.Pwa.Enabled; PwaName.Text = project.Pwa.Name;
        TextureBudget.Text = project.Settings.MobileTextureBudgetMb.ToString(CultureInfo.InvariantCulture); TriangleBudget.Text = project.Settings.MobileTriangleBudget.ToString(CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Writes the settings controls back into the project, clamping each number to a range. For
    /// integer fields, text that does not parse keeps the current value, so "abc" in the frame rate
    /// box changes nothing while "150" becomes 120.
    /// </summary>
    private void ApplySettings_Click(object sender, RoutedEventArgs e)
    {
        if (project is null) return;
        Record("Edit project settings");
        project.Settings.Controller = ControllerCombo.SelectedItem is PlayerControllerType controller ? controller : project.Settings.Controller;
        project.Settings.QualityProfile = QualityProfileCombo.SelectedItem is QualityProfile quality ? quality : project.Settings.QualityProfile;
        // Target frame rate is held between 30 and 120.
        project.Settings.AutoQualityTargetFps = int.TryParse(AutoTargetFps.Text, out var autoFps) ? Math.Clamp(autoFps, 30, 120) : project.Settings.AutoQualityTargetFps;
        // A checkbox in its indeterminate (null) state counts as unchecked here and in the other
        // checkbox fields.
        project.Settings.PostProcessingEnabled = PostProcessingEnabled.IsChecked == true;
        project.Settings.ToneMapping = ToneMappingCombo.SelectedItem?.ToString() ?? project.Settings.ToneMapping;
        // Ranges: exposure 0.1 to 5, bloom strength 0 to 5, bloom radius and threshold 0 to 1. D
        // receives the current value as its second argument.
        project.Settings.Exposure = Math.Clamp(D(Exposure.Text, project.Settings.Exposure), .1, 5);
        project.Settings.BloomStrength = Math.Clamp(D(BloomStrength.Text, project.Settings.BloomStrength), 0, 5);
        project.Settings.BloomRadius = Math.Clamp(D(BloomRadius.Text, project.Settings.BloomRadius), 0, 1);
        project.Settings.BloomThreshold = Math.Clamp(D(BloomThreshold.Text, project.Settings.BloomThreshold), 0, 1);
        // Movement speed is held between 0.1 and 100, mouse sensitivity between 0.05 and 10.
        project.Settings.MovementSpeed = Math.Clamp(D(MovementSpeed.Text, project.Settings.MovementSpeed), .1, 100);
        project.Settings.MouseSensitivity = Math.Clamp(D(MouseSensitivity.Text, project.Settings.MouseSensitivity), .05, 10);
        project.Settings.TouchControls = TouchControls.IsChecked == true;
        project.Settings.Shadows = ShadowsEnabled.IsChecked == true;
        project.Settings.ReducedMotionDefault = ReducedMotion.IsChecked == true;
        // Mobile texture budget is clamped to 16 to 4096 MB and the triangle budget to 1,000 to
        // 20,000,000.
        project.Settings.MobileTextureBudgetMb = int.TryParse(TextureBudget.Text, out var texture) ? Math.Clamp(texture, 16, 4096) : project.Settings.MobileTextureBudgetMb;
        project.Settings.MobileTriangleBudget = int.TryParse(TriangleBudget.Text, out var triangle) ? Math.Clamp(triangle, 1000, 20000000) : project.Settings.MobileTriangleBudget;
        project.Seo.Title = SeoTitle.Text.Trim(); project.Seo.Description = SeoDescription.Text.Trim(); project.Seo.CanonicalUrl = CanonicalUrl.Text.Trim(); project.Seo.OpenGraphTitle = OpenGraphTitle.Text.Trim();
        project.Pwa.Enabled = PwaEnabled.IsChecked == true; project.Pwa.Name = PwaName.Text.Trim();
        Changed(true); ValidateNow();
    }
    private void AddUi_Click(object sender, RoutedEventArgs e)
    {
        if (project is null) return;
        Record("Add UI document");
        // New documents are numbered from the current count, start as a "Hud" kind, and carry
        // responsive, desktop and mobile flags set to true.
        var ui = new UiDocument { Name = $"Interface {project.UiDocuments.Count + 1}", Kind = "Hud", Properties = new JsonObject { ["responsive"] = true, ["desktop"] = true, ["mobile"] = true } };
        // Items.Refresh rebuilds the list view so the added document appears before it is
        // selected.
        project.UiDocuments.Add(ui); UiList.Items.Refresh(); UiList.SelectedItem = ui; Changed(false);
    }
    private void RemoveUi_Click(object sender, RoutedEventArgs e)
    {
        if (project is null || UiList.SelectedItem is not UiDocument ui) return;
        Record("Remove UI document");
        // The editor fields and selectedUi are cleared so a later Apply cannot write to the
        // removed document.
        project.UiDocuments.Remove(ui); UiList.Items.Refresh(); selectedUi = null; UiName.Clear(); UiProperties.Clear(); Changed(false);
    }
    private void Ui_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A null selection returns early and leaves the editor fields as they were.
        selectedUi = UiList.SelectedItem as UiDocument;
        if (selectedUi is null) return;
        UiName.Text = selectedUi.Name;
        // The kind is matched case-insensitively against the combo items' content; an unknown kind
        // leaves the combo without a selection.
        UiKind.SelectedItem = UiKind.Items.Cast<System.Windows.Controls.ComboBoxItem>().FirstOrDefault(x => string.Equals(x.Content?.ToString(), selectedUi.Kind, StringComparison.OrdinalIgnoreCase));
        UiProperties.Text = selectedUi.Properties.ToJsonString(ProjectJson.Options);
    }
    /// <summary>
    /// The properties text is parsed before Record, so invalid JSON reports an error in the status
    /// bar and leaves the document unchanged. A JSON null literal becomes an empty object. A blank
    /// name or an unselected kind keeps the current value.
    /// </summary>
    private void ApplyUi_Click(object sender, RoutedEventArgs e)
    {
        if (project is null || selectedUi is null) return;
        try
        {
            var json = JsonSerializer.Deserialize<JsonObject>(UiProperties.Text, ProjectJson.Options) ?? new JsonObject();
            Record("Edit responsive UI");
            selectedUi.Name = string.IsNullOrWhiteSpace(UiName.Text) ? selectedUi.Name : UiName.Text.Trim();
            selectedUi.Kind = (UiKind.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? selectedUi.Kind;
            selectedUi.Properties = json; UiList.Items.Refresh(); Changed(true); Status("Responsive UI definition applied");
        }
        catch (Exception error) { Status("UI properties are invalid JSON: " + error.Message); }
    }

    /// <summary>
    /// Choosing a graph selects its first node and clears the transition selection, then reloads
    /// the whole quest editor.
    /// </summary>
    private void QuestGraph_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        selectedQuest = QuestGraphList.SelectedItem as QuestGraph;
        selectedQuestNode = selectedQuest?.Nodes.FirstOrDefault();
        selectedQuestTransition = null;
        RefreshQuestGraph();
    }
    private void QuestNode_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        selectedQuestNode = QuestNodeList.SelectedItem as QuestNode;
        selectedQuestTransition = null;
        LoadQuestNode();
        // The canvas redraw is skipped while a node is being dragged.
        if (draggedQuestNode is null) DrawQuestGraph();
    }
    private void QuestTransition_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        selectedQuestTransition = QuestTransitionList.SelectedItem as QuestTransition;
        LoadQuestTransition();
    }
    /// <summary>
    /// Setting ItemsSource to null before assigning it again makes the list rebind even when it is
    /// the same collection instance.
    /// </summary>
    private void RefreshQuestGraph()
    {
        QuestGraphName.Text = selectedQuest?.Name ?? "";
        QuestGraphDescription.Text = selectedQuest?.Description ?? "";
        QuestNodeList.ItemsSource = null; QuestNodeList.ItemsSource = selectedQuest?.Nodes; QuestNodeList.SelectedItem = selectedQuestNode;
        LoadQuestNode(); DrawQuestGraph();
    }
    /// <summary>
    /// With no node selected, the fields are blanked and both quantities show 1.
    /// </summary>
    private void LoadQuestNode()
    {
        var node = selectedQuestNode;
        QuestNodeName.Text = node?.Name ?? ""; QuestNodeKindCombo.SelectedItem = node?.Kind; QuestNodeDescription.Text = node?.Description ?? "";
        QuestRequiredItem.Text = node?.RequiredItemId ?? ""; QuestRequiredQuantity.Text = (node?.RequiredQuantity ?? 1).ToString(CultureInfo.InvariantCulture);
        QuestRewardItem.Text = node?.RewardItemId ?? ""; QuestRewardName.Text = node?.RewardItemName ?? ""; QuestRewardQuantity.Text = (node?.RewardQuantity ?? 1).ToString(CultureInfo.InvariantCulture);
        QuestTransitionList.ItemsSource = null; QuestTransitionList.ItemsSource = node?.Transitions;
        // Transition targets list every node in the graph except the current one, so a node cannot
        // be picked as its own target here.
        QuestTransitionTarget.ItemsSource = selectedQuest?.Nodes.Where(x => x.Id != node?.Id).ToList();
        QuestTransitionList.SelectedItem = selectedQuestTransition; LoadQuestTransition();
    }
    private void LoadQuestTransition()
    {
        // With no transition selected, the editor shows the defaults: label "Continue", condition
        // Always, quantity 1. The target is resolved by id and is null when that node no longer
        // exists.
        var edge = selectedQuestTransition;
        QuestTransitionTarget.SelectedItem = selectedQuest?.Nodes.FirstOrDefault(x => x.Id == edge?.TargetNodeId);
        QuestTransitionLabel.Text = edge?.Label ?? "Continue"; QuestTransitionCondition.SelectedItem = edge?.Condition ?? QuestConditionKind.Always;
        QuestConditionKey.Text = edge?.ConditionKey ?? ""; QuestConditionValue.Text = edge?.ConditionValue ?? "";
        QuestConditionQuantity.Text = (edge?.RequiredQuantity ?? 1).ToString(CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Builds a graph that works as soon as it is added: a start node at (40, 80) linked by a
    /// "Complete" transition to a complete node at (300, 80), with the start node recorded as
    /// StartNodeId.
    /// </summary>
    private void AddQuestGraph_Click(object sender, RoutedEventArgs e)
    {
        if (project is null) return;
        Record("Add quest graph");
        var start = new QuestNode { Name = "Quest start", Kind = QuestNodeKind.Start, Description = "Introduce the quest.", GraphX = 40, GraphY = 80 };
        var complete = new QuestNode { Name = "Quest complete", Kind = QuestNodeKind.Complete, Description = "The quest is complete.", GraphX = 300, GraphY = 80 };
        start.Transitions.Add(new QuestTransition { TargetNodeId = complete.Id, Label = "Complete" });
        var graph = new QuestGraph { Name = $"Quest {project.QuestGraphs.Count + 1}", StartNodeId = start.Id, Nodes = [start, complete] };
        project.QuestGraphs.Add(graph); QuestGraphList.Items.Refresh(); QuestGraphList.SelectedItem = graph; Changed(true); Status("Created a working start-to-complete quest graph");
    }
    private void RemoveQuestGraph_Click(object sender, RoutedEventArgs e)
    {
        if (project is null || selectedQuest is null) return;
        // Removal needs the user's confirmation. References to the graph's id elsewhere are left
        // alone for validation to report.
        if (MessageBox.Show($"Remove quest '{selectedQuest.Name}'? Components or actions using its ID will be reported by validation.", "Remove quest", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        Record("Remove quest graph"); project.QuestGraphs.Remove(selectedQuest); QuestGraphList.Items.Refresh();
        // The first remaining graph becomes selected, or none when the list is now empty.
        selectedQuest = project.QuestGraphs.FirstOrDefault(); QuestGraphList.SelectedItem = selectedQuest; Changed(true); ValidateNow();
    }
    private void ApplyQuestGraph_Click(object sender, RoutedEventArgs e)
    {
        if (selectedQuest is null) return;
        Record("Edit quest graph");
        // A blank name keeps the old one; the description is always overwritten, trimmed.
        selectedQuest.Name = string.IsNullOrWhiteSpace(QuestGraphName.Text) ? selectedQuest.Name : QuestGraphName.Text.Trim();
        selectedQuest.Description = QuestGraphDescription.Text.Trim(); QuestGraphList.Items.Refresh(); Changed(true); DrawQuestGraph();
    }
    private void AddQuestNode_Click(object sender, RoutedEventArgs e)
    {
        if (selectedQuest is null) return;
        Record("Add quest node");
        var index = selectedQuest.Nodes.Count;
        // New nodes are laid out four per row, 220 apart across and 120 down. Index 5 gives X = 60
        // + 1 * 220 = 280 and Y = 45 + 1 * 120 = 165.
        var node = new QuestNode { Name = $"Objective {index + 1}", GraphX = 60 + index % 4 * 220, GraphY = 45 + index / 4 * 120, WorldId = world?.Id ?? "" };
        selectedQuest.Nodes.Add(node);
        // A graph without a start node takes the new node as its start and marks it Start.
        if (string.IsNullOrWhiteSpace(selectedQuest.StartNodeId)) { selectedQuest.StartNodeId = node.Id; node.Kind = QuestNodeKind.Start; }
        selectedQuestNode = node; RefreshQuestGraph(); QuestNodeList.SelectedItem = node; Changed(true);
    }
    private void SetQuestStart_Click(object sender, RoutedEventArgs e)
    {
        if (selectedQuest is null || selectedQuestNode is null) return;
        Record("Set quest start node"); selectedQuest.StartNodeId = selectedQuestNode.Id;
        // Only a node of kind Fail is switched to Start; any other kind is kept as it is.
        if (selectedQuestNode.Kind == QuestNodeKind.Fail) selectedQuestNode.Kind = QuestNodeKind.Start;
        Changed(true); RefreshQuestGraph();
    }
    private void RemoveQuestNode_Click(object sender, RoutedEventArgs e)
    {
        if (selectedQuest is null || selectedQuestNode is null) return;
        Record("Remove quest node");
        // The id is read before removal because selectedQuestNode is replaced below.
        var removedId = selectedQuestNode.Id;
        selectedQuest.Nodes.Remove(selectedQuestNode);
        // Transitions on the remaining nodes that point at the removed node are deleted so no edge
        // is left without a target.
        foreach (var node in selectedQuest.Nodes) node.Transitions.RemoveAll(x => x.TargetNodeId == removedId);
        // When the start node is removed, the first remaining node takes its place, or StartNodeId
        // becomes empty if no nodes remain.
        if (selectedQuest.StartNodeId == removedId) selectedQuest.StartNodeId = selectedQuest.Nodes.FirstOrDefault()?.Id ?? "";
        selectedQuestNode = selectedQuest.Nodes.FirstOrDefault(); Changed(true); RefreshQuestGraph(); ValidateNow();
    }
    private void ApplyQuestNode_Click(object sender, RoutedEventArgs e)
    {
        if (selectedQuestNode is null) return;
        Record("Edit quest node");
        selectedQuestNode.Name = string.IsNullOrWhiteSpace(QuestNodeName.Text) ? selectedQuestNode.Name : QuestNodeName.Text.Trim();
        selectedQuestNode.Kind = QuestNodeKindCombo.SelectedItem is QuestNodeKind kind ? kind : selectedQuestNode.Kind;
        // Quantities are clamped to 1 through 999999. Text that does not parse resets them to 1
        // rather than keeping the old value, so "0" and "x" both give 1.
        selectedQuestNode.Description = QuestNodeDescription.Text.Trim(); selectedQuestNode.RequiredItemId = QuestRequiredItem.Text.Trim(); selectedQuestNode.RequiredQuantity = int.TryParse(QuestRequiredQuantity.Text, out var requiredQuantity) ? Math.Clamp(requiredQuantity, 1, 999999) : 1;
        selectedQuestNode.RewardItemId = QuestRewardItem.Text.Trim(); selectedQuestNode.RewardItemName = QuestRewardName.Text.Trim(); selectedQuestNode.RewardQuantity = int.TryParse(QuestRewardQuantity.Text, out var rewardQuantity) ? Math.Clamp(rewardQuantity, 1, 999999) : 1;
        Changed(true); RefreshQuestGraph(); ValidateNow();
    }
}
