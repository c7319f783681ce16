/*
 * Handles world-level edits (portals, the initial world, environment settings), a code view, a
 * world graph and commands for the preview viewport. The code view lists the project, each world
 * and each script under the keys "project", "world:<id>" and "script:<id>". It shows the selected
 * item in a WebView2-hosted Monaco page once that page posts "monacoReady", and in the AvalonEdit
 * CodeEditor until then or after a failure. Applying the code parses the text and replaces the
 * matching object in project. Viewport commands are posted as JSON to the Viewport WebView, which
 * StartPreviewAsync points at a freshly exported preview.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using WorldForge.Core;
namespace WorldForge.App;

public partial class MainWindow : Window
{
    private void AddPortal_Click(object s, RoutedEventArgs e)
    {
        // Needs at least two worlds. The target is the first world, in list order, whose Id
        // differs from the current one.
        if (project == null || world == null || project.Worlds.Count < 2) return;
        var target = project.Worlds.First(x => x.Id != world.Id);
        Record("Connect portal");
        // The Portal component's destinationWorldId is what DrawWorldGraph reads to draw an edge
        // between the two worlds.
        world.Entities.Add(new EntityDocument
        {
            Name = "Portal to " + target.Name,
            Transform = new() { Position = new(0, 1.5, -5) },
            Components = [
                new SceneComponent { Type = "Portal", Properties = new JsonObject { ["destinationWorldId"] = target.Id, ["prompt"] = "Enter " + target.Name, ["transition"] = "fade" } },
                new SceneComponent { Type = "Mesh", Properties = new JsonObject { ["geometry"] = "torus", ["color"] = "#25D9E7" } }
            ]
        });
        Changed(true); RefreshWorld();
    }
    private void SetInitial_Click(object s, RoutedEventArgs e)
    {
        if (project == null || world == null) return;
        Record("Set initial world"); project.InitialWorldId = world.Id; Changed(false);
        Status(world.Name + " is the initial world");
    }
    private void WorldSettings_Changed(object s, RoutedEventArgs e)
    {
        if (project == null || world == null) return;
        Record("Edit world environment");
        world.Environment.BackgroundColor = BackgroundColor.Text;
        world.Environment.FogDensity = D(FogDensity.Text, world.Environment.FogDensity);
        Changed(true);
    }
    private void RefreshCodeDocuments()
    {
        if (project == null) return;
        // Keeps the selected key so the same document stays selected after the list is rebuilt.
        var previous = CodeDocumentCombo.SelectedItem is CodeDocument x ? x.Key : null;
        // The project entry is always first, so documents[0] below always exists.
        var documents = new List<CodeDocument> { new("project", "Project · project.json", "json") };
        documents.AddRange(project.Worlds.Select(x => new CodeDocument("world:" + x.Id, "World · " + x.Name, "json")));
        documents.AddRange(project.Scripts.Select(x => new CodeDocument("script:" + x.Id, "Script · " + x.Name, "javascript")));
        CodeDocumentCombo.ItemsSource = documents; CodeDocumentCombo.DisplayMemberPath = "Title";
        // Falls back in order: the previously selected key, then the current world, then the
        // project document.
        CodeDocumentCombo.SelectedItem = documents.FirstOrDefault(x => x.Key == previous) ?? documents.FirstOrDefault(x => x.Key == "world:" + world?.Id) ?? documents[0];
    }
    private async void CodeDocument_Changed(object s, SelectionChangedEventArgs e)
    {
        if (project == null || CodeDocumentCombo.SelectedItem is not CodeDocument doc) return;
        string text = ""; bool readOnly = false;
        if (doc.Key == "project") text = ProjectJson.Serialize(project);
        else if (doc.Key.StartsWith("world:"))
        {
            // Slicing from index 6 drops the "world:" prefix, so "world:abc" gives "abc". If that
            // world no longer exists, the editor shows empty text.
            var x = project.Worlds.FirstOrDefault(w => w.Id == doc.Key[6..]); if (x != null) text = JsonSerializer.Serialize(x, ProjectJson.Options);
        }
        else
        {
            // Slicing from index 7 drops the "script:" prefix.
            var script = project.Scripts.FirstOrDefault(x => x.Id == doc.Key[7..]);
            // Generated scripts open read-only, and ApplyCode_Click refuses to write them.
            if (script != null) { text = script.Contents; readOnly = script.Ownership == ScriptOwnership.Generated; }
        }
        await SetCodeDocumentAsync(text, doc.Language, readOnly);
        CodeState.Text = readOnly ? "Generated · read-only" : doc.Language;
    }
    private void NewScript_Click(object s, RoutedEventArgs e)
    {
        if (project == null) return; Record("Add script");
        // The number is the script count plus one, so with two scripts the new one is
        // behavior-3.js under scripts/extensions.
        var script = new ScriptRecord { Name = $"behavior-{project.Scripts.Count + 1}.js", RelativePath = $"scripts/extensions/behavior-{project.Scripts.Count + 1}.js", Ownership = ScriptOwnership.UserExtension };
        project.Scripts.Add(script); RefreshCodeDocuments();
        // Selects the new script's entry in the rebuilt list so it becomes the current code
        // document.
        CodeDocumentCombo.SelectedItem = ((IEnumerable<CodeDocument>)CodeDocumentCombo.ItemsSource).First(x => x.Key == "script:" + script.Id);
        Changed(false);
    }
    private async void ApplyCode_Click(object s, RoutedEventArgs e)
    {
        if (project == null || CodeDocumentCombo.SelectedItem is not CodeDocument doc) return;
        try
        {
            // Reads from Monaco when it is ready, otherwise from CodeEditor.
            var text = await GetCodeTextAsync(); Record("Apply code view changes");
            if (doc.Key == "project")
            {
                var parsed = ProjectJson.Deserialize(text);
                // The project Id must match, otherwise an exception stops the apply and its
                // message is shown in the code state.
                if (parsed.Id != project.Id) throw new InvalidDataException("Project stable ID cannot be changed in code view.");
                // Finds the current world again by Id in the parsed project, falling back to its
                // first world, or null when it has none.
                project = parsed; world = project.Worlds.FirstOrDefault(x => x.Id == world?.Id) ?? project.Worlds.FirstOrDefault();
                LoadWorkspaceAsync();
            }
            else if (doc.Key.StartsWith("world:"))
            {
                var parsed = JsonSerializer.Deserialize<WorldDocument>(text, ProjectJson.Options) ?? throw new InvalidDataException("World JSON is empty");
                // The Id in the JSON must equal the Id in the document key.
                if (parsed.Id != doc.Key[6..]) throw new InvalidDataException("World stable ID cannot be changed in code view.");
                // Looks up the world by Id. If it is missing, FindIndex returns -1, the indexer
                // throws, and the catch below reports the error.
                var index = project.Worlds.FindIndex(x => x.Id == parsed.Id);
                project.Worlds[index] = parsed; world = parsed; RefreshWorld();
            }
            else
            {
                var script = project.Scripts.First(x => x.Id == doc.Key[7..]);
                if (script.Ownership == ScriptOwnership.Generated) throw new InvalidOperationException("Generated code is read-only; create an extension script instead.");
                // Clearing Trusted goes with the "Review Required" status set on the next line.
                script.Contents = text; script.Trusted = false;
                CodeState.Text = "Applied · script marked Review Required";
            }
            // The script branch sets its own status, so only project and world applies report
            // "Valid · applied".
            if (!doc.Key.StartsWith("script:")) CodeState.Text = "Valid · applied";
            Changed(true);
        }
        catch (Exception ex) { CodeState.Text = "ERROR · " + ex.Message; }
    }
    private async void FormatCode_Click(object s, RoutedEventArgs e)
    {
        // With Monaco, the page's own format function does the work.
        if (monacoReady) { await MonacoEditor.ExecuteScriptAsync("window.worldForgeEditor.format()"); CodeState.Text = "Formatted by Monaco"; return; }
        // Without Monaco, formatting only works on JSON: the text is parsed and re-serialized with
        // ProjectJson.Options. Script text fails to parse, and the parser's message is shown
        // instead.
        try { using var document = JsonDocument.Parse(CodeEditor.Text); CodeEditor.Text = JsonSerializer.Serialize(document.RootElement, ProjectJson.Options); CodeState.Text = "Formatted"; }
        catch (Exception ex) { CodeState.Text = ex.Message; }
    }
    private async void FindCode_Click(object s, RoutedEventArgs e)
    {
        // Serializing the search text turns it into a quoted JavaScript string literal for the
        // script call.
        if (monacoReady) { await MonacoEditor.ExecuteScriptAsync("window.worldForgeEditor.find(" + JsonSerializer.Serialize(CodeSearch.Text) + ")"); return; }
        // Searches case-insensitively from the caret. If nothing is found, the search wraps to the
        // start of the text.
        var offset = CodeEditor.Text.IndexOf(CodeSearch.Text, CodeEditor.CaretOffset, StringComparison.OrdinalIgnoreCase);
        if (offset < 0) offset = CodeEditor.Text.IndexOf(CodeSearch.Text, StringComparison.OrdinalIgnoreCase);
        if (offset >= 0) { CodeEditor.Select(offset, CodeSearch.Text.Length); CodeEditor.ScrollToLine(CodeEditor.Document.GetLineByOffset(offset).LineNumber); }
    }
    private async Task InitializeMonacoAsync()
    {
        try
        {
            // Both monaco.html and vs/loader.js must exist under EditorAssets before the WebView
            // is set up.
            string assets = System.IO.Path.Combine(AppContext.BaseDirectory, "EditorAssets");
            if (!File.Exists(System.IO.Path.Combine(assets, "monaco.html")) || !File.Exists(System.IO.Path.Combine(assets, "vs", "loader.js")))
                throw new FileNotFoundException("Packaged Monaco assets are missing.");
            await MonacoEditor.EnsureCoreWebView2Async();
            // Maps the asset folder to the host name worldforge-editor.local, so the page below
            // loads from the local folder over an https URI.
            MonacoEditor.CoreWebView2.SetVirtualHostNameToFolderMapping("worldforge-editor.local", assets, CoreWebView2HostResourceAccessKind.DenyCors);
            MonacoEditor.CoreWebView2.WebMessageReceived += MonacoMessage;
            MonacoEditor.Source = new Uri("https://worldforge-editor.local/monaco.html");
        }
        catch (Exception ex) { UseCodeFallback("Monaco unavailable · " + ex.Message); }
    }
    /// <summary>
    /// Messages arrive as JSON with a "type" field. Messages that cannot be read are ignored by the
    /// empty catch.
    /// </summary>
    private void MonacoMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            using var document = JsonDocument.Parse(e.WebMessageAsJson);
            var type = document.RootElement.GetProperty("type").GetString();
            // On ready, Monaco replaces CodeEditor. The selection handler is then called directly
            // with empty change lists, so the current document loads into Monaco.
            if (type == "monacoReady") { monacoReady = true; MonacoEditor.Visibility = Visibility.Visible; CodeEditor.Visibility = Visibility.Collapsed; CodeDocument_Changed(this, new SelectionChangedEventArgs(Selector.SelectionChangedEvent, new List<object>(), new List<object>())); }
            else if (type == "monacoChanged") CodeState.Text = "Modified · Apply to project";
            else if (type == "monacoFailed") UseCodeFallback("Monaco failed to load");
        }
        catch { }
    }
    private void UseCodeFallback(string message)
    {
        // Clearing monacoReady sends every later code operation through CodeEditor.
        monacoReady = false;
        MonacoEditor.Visibility = Visibility.Collapsed;
        CodeEditor.Visibility = Visibility.Visible;
        CodeState.Text = message;
    }
    private async Task SetCodeDocumentAsync(string text, string language, bool readOnly)
    {
        // CodeEditor is always updated, even when Monaco is active, so the fallback already holds
        // the current text.
        CodeEditor.Text = text; CodeEditor.IsReadOnly = readOnly;
        if (!monacoReady) return;
        // Text and language are JSON-serialized so they arrive as valid JavaScript string
        // literals.
        await MonacoEditor.ExecuteScriptAsync($"window.worldForgeEditor.setDocument({JsonSerializer.Serialize(text)},{JsonSerializer.Serialize(language)},{(readOnly ? "true" : "false")})");
    }
    private async Task<string> GetCodeTextAsync()
    {
        if (!monacoReady) return CodeEditor.Text;
        // ExecuteScriptAsync returns the script's result as JSON, so the string is decoded below.
        // A null result becomes "".
        var value = await MonacoEditor.ExecuteScriptAsync("window.worldForgeEditor.getValue()");
        return JsonSerializer.Deserialize<string>(value) ?? "";
    }
    private void DrawWorldGraph()
    {
        if (project == null || WorldGraphCanvas == null) return;
        WorldGraphCanvas.Children.Clear();
        var worlds = project.Worlds; if (worlds.Count == 0) return;
        // Places the worlds evenly on a circle of radius 56 around (135, 78). With four worlds, i
        // = 1 gives angle π/2 and point (135, 134). The dictionary is keyed by world Id, so Ids
        // must be unique here.
        var coordinates = worlds.Select((w, i) => (world: w, point: new Point(135 + Math.Cos(i * Math.PI * 2 / worlds.Count) * 56, 78 + Math.Sin(i * Math.PI * 2 / worlds.Count) * 56))).ToDictionary(x => x.world.Id);
        // Edges are added before the boxes so the boxes are drawn on top of them.
        foreach (var src in worlds) foreach (var portal in src.Entities.SelectMany(e => e.Components).Where(c => c.Type == "Portal"))
        {
            var dest = portal.Properties["destinationWorldId"]?.ToString();
            // Portals whose destination is not a known world Id draw no edge.
            if (dest != null && coordinates.TryGetValue(dest, out var to))
            {
                var a = coordinates[src.Id].point; var line = new Line { X1 = a.X, Y1 = a.Y, X2 = to.point.X, Y2 = to.point.Y, Stroke = new SolidColorBrush(Color.FromRgb(37, 217, 231)), StrokeThickness = 2, Opacity = .7 };
                WorldGraphCanvas.Children.Add(line);
            }
        }
        foreach (var (wdoc, point) in coordinates.Values)
        {
            // The initial world gets a different fill colour from the others.
            var rect = new Border { Width = 86, Height = 36, CornerRadius = new(8), Background = new SolidColorBrush(wdoc.Id == project.InitialWorldId ? Color.FromRgb(85, 68, 182) : Color.FromRgb(24, 43, 66)), BorderBrush = new SolidColorBrush(Color.FromRgb(49, 215, 229)), BorderThickness = new(1), Child = new TextBlock { Text = wdoc.Name, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center, FontSize = 10 } };
            // Offsets by half the box size (43, 18) so each box is centred on its circle point.
            Canvas.SetLeft(rect, point.X - 43); Canvas.SetTop(rect, point.Y - 18);
            WorldGraphCanvas.Children.Add(rect);
        }
    }

    /// <summary>
    /// Remembers the last tool tag so Space_Changed can resend it with the new space. It starts as
    /// "translate".
    /// </summary>
    private object activeTool = "translate";
    private void Tool_Click(object s, RoutedEventArgs e) { if (s is Button b) Send(new { type = "setTool", tool = activeTool = b.Tag, space = SpaceCombo.SelectedIndex == 1 ? "local" : "world" }); }
    private void Space_Changed(object s, SelectionChangedEventArgs e) => Send(new { type = "setTool", tool = activeTool, space = SpaceCombo.SelectedIndex == 1 ? "local" : "world" });
    /// <summary>
    /// With snapping on, positions snap to 0.5, angles to 15 and scale to 0.1. With it off, all
    /// three are sent as 0.
    /// </summary>
    private void Snap_Changed(object s, RoutedEventArgs e) => Send(new { type = "setSnap", position = SnapCheck.IsChecked == true ? .5 : 0, angle = SnapCheck.IsChecked == true ? 15 : 0, scale = SnapCheck.IsChecked == true ? .1 : 0 });
    private void Focus_Click(object s, RoutedEventArgs e) => Send(new { type = "focus" });
    private void Frame_Click(object s, RoutedEventArgs e) => Send(new { type = "frame" });
    private void Play_Click(object s, RoutedEventArgs e) { Send(new { type = "setPlayback", action = "play" }); Status("Editor simulation playing"); }
    private void Pause_Click(object s, RoutedEventArgs e) { Send(new { type = "setPlayback", action = "pause" }); Status("Editor simulation paused"); }
    private void Step_Click(object s, RoutedEventArgs e) { Send(new { type = "setPlayback", action = "step" }); Status("Editor simulation advanced one frame"); }
    private void ResetPlay_Click(object s, RoutedEventArgs e) { Send(new { type = "setPlayback", action = "reset" }); Status("Editor simulation reset"); }
    private void Measure_Click(object s, RoutedEventArgs e) { Send(new { type = "setMeasurement", action = "start" }); Status("Measurement active · select two scene points"); }
    private void ClearMeasurements_Click(object s, RoutedEventArgs e) { Send(new { type = "setMeasurement", action = "clear" }); Status("Measurement guides cleared"); }
    private void CaptureCamera_Click(object s, RoutedEventArgs e) => Send(new { type = "captureCamera" });
    private void GoCamera_Click(object s, RoutedEventArgs e)
    {
        if (CameraBookmarkCombo.SelectedItem is not CameraBookmark c) return;
        // Passes the bookmark's position, target, field of view and orthographic flag unchanged to
        // the viewport.
        Send(new { type = "goCamera", position = c.Position, target = c.Target, fov = c.FieldOfView, orthographic = c.Orthographic });
        Status("Camera moved to " + c.Name);
    }
    private void DeleteCamera_Click(object s, RoutedEventArgs e)
    {
        if (world == null || CameraBookmarkCombo.SelectedItem is not CameraBookmark c) return;
        // Removes the bookmark from the current world, then refreshes so the bookmark list
        // updates.
        Record("Delete camera bookmark"); world.CameraBookmarks.Remove(c); Changed(false); RefreshWorld(); Status("Deleted camera view " + c.Name);
    }
    /// <summary>
    /// Sends the selected item's text in lower case, or null when no ComboBoxItem is selected.
    /// </summary>
    private void View_Changed(object s, SelectionChangedEventArgs e) => Send(new { type = "setView", view = (ViewCombo.SelectedItem as ComboBoxItem)?.Content?.ToString()?.ToLowerInvariant() });
    private void Device_Changed(object s, SelectionChangedEventArgs e)
    {
        if (Viewport == null) return;
        var value = (DeviceCombo.SelectedItem as ComboBoxItem)?.Content?.ToString();
        // DESKTOP stretches to the full width. Any other value centres the viewport.
        Viewport.HorizontalAlignment = value == "DESKTOP" ? HorizontalAlignment.Stretch : HorizontalAlignment.Center;
        // MOBILE is 390 wide and TABLET is 768. NaN means no fixed width for all other values.
        Viewport.Width = value == "MOBILE" ? 390 : value == "TABLET" ? 768 : double.NaN;
        Status((value ?? "Desktop") + " preview viewport");
    }
    private void Send(object message)
    {
        // Messages are dropped until Viewport's CoreWebView2 exists, which StartPreviewAsync sets
        // up.
        if (Viewport?.CoreWebView2 != null)
            Viewport.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(message, ProjectJson.Options));
    }
    private async Task StartPreviewAsync(bool editor)
    {
        if (project == null || root == null) return;
        try
        {
            // The preview output folder is resolved inside the project root.
            string output = SafePaths.ResolveWithin(root, "exports/.worldforge-preview");
            // The export is a non-production build that does not fail on errors. An export with no
            // files is treated as a failure below.
            var result = await exporter.ExportAsync(root, project, output, new BuildOptions { Production = false, FailOnErrors = false });
            if (result.Files.Count == 0) throw new InvalidDataException("Preview export produced no files.");
            // Any earlier preview is disposed before a new one starts.
            if (preview != null) await preview.DisposeAsync();
            preview = new();
            var uri = await preview.StartAsync(output);
            await Viewport.EnsureCoreWebView2Async();
            Viewport.CoreWebView2.Settings.AreDevToolsEnabled = true;
            // Removing the handler before adding it keeps a single WebMessage subscription across
            // repeated previews.
            Viewport.CoreWebView2.WebMessageReceived -= WebMessage;
            Viewport.CoreWebView2.WebMessageReceived += WebMessage;
            // Editor mode adds the query "?editor=1" to the preview URI.
            Viewport.Source = new Uri(uri + (editor ? "?editor=1" : ""));
        }
        catch (Exception ex) { Status("Preview failed: " + ex.Message); }
    }
}
