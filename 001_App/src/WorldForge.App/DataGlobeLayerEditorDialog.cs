/*
 * Shows a modal WPF editor for a data globe stored as a JsonObject: globe-wide radius, colours and
 * spin at the top, a list of layers on the left, and the fields of the selected layer on the
 * right. All edits go to Result, taken from DialogUi.Clone of the source, and its "layers" array
 * is read and written through the Layers property. Picking a row in the list loads that layer into
 * the fields through LoadLayer. The fields are written back only by ApplyLayer, which validates
 * them first. Save runs ApplyLayer again, clamps the globe values, checks layer IDs and then sets
 * DialogResult.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WorldForge.Core;
namespace WorldForge.App;

public sealed class DataGlobeLayerEditorDialog : Window
{
    /// <summary>
    /// Globe-wide inputs. Their text is converted and clamped only in Save.
    /// </summary>
    private readonly TextBox radius = new(), shellColor = new(), atmosphereColor = new(), rotationSpeed = new();
    private readonly ListBox layers = new() { MinHeight = 360 };
    /// <summary>
    /// The object initializer below belongs only to records, the last field in this declaration, so
    /// only the records box is multi-line and monospaced.
    /// </summary>
    private readonly TextBox layerId = new(), layerName = new(), layerColor = new(),
        opacity = new(), size = new(), altitude = new(), records = new()
    { AcceptsReturn = true, AcceptsTab = true, MinHeight = 220, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
      HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, FontFamily = new("Cascadia Code,Consolas"), FontSize = 12 };
    private readonly ComboBox layerType = new() { ItemsSource = new[] { "points", "arcs", "rings", "labels", "heat" } };
    private readonly CheckBox enabled = new() { Content = "Layer enabled" };
    private readonly TextBlock state = new() { TextWrapping = TextWrapping.Wrap, Margin = new(4, 8, 4, 4) };
    public JsonObject Result { get; private set; }
    /// <summary>
    /// Returns Result["layers"] when it is an array. Otherwise it stores a new empty array under
    /// that key and returns it, which replaces a missing or non-array value.
    /// </summary>
    private JsonArray Layers
    {
        get
        {
            if (Result["layers"] is JsonArray existing) return existing;
            var created = new JsonArray(); Result["layers"] = created; return created;
        }
    }

    public DataGlobeLayerEditorDialog(JsonObject source)
    {
        DialogUi.Prepare(this);
        Result = DialogUi.Clone(source);
        Title = "Data Globe Layer Editor"; Width = 1040; Height = 860;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Missing keys fall back to defaults that match the fallbacks Save passes to Parse.
        radius.Text = Result["radius"]?.ToString() ?? "2.4";
        shellColor.Text = Result["color"]?.ToString() ?? "#092C4C";
        atmosphereColor.Text = Result["atmosphereColor"]?.ToString() ?? "#25D9E7";
        rotationSpeed.Text = Result["rotationSpeed"]?.ToString() ?? "0.08";
        radius.ToolTip = "Globe radius in WorldForge scene units.";
        shellColor.ToolTip = "Hex colour for the globe shell.";
        atmosphereColor.ToolTip = "Hex colour for the transparent atmosphere.";
        rotationSpeed.ToolTip = "Signed radians per second. Use zero for a stationary globe.";
        layerId.ToolTip = "Stable layer identifier used by project data and runtime evidence.";
        layerName.ToolTip = "Human-readable layer name.";
        layerType.ToolTip = "Points and heat draw markers; arcs connect coordinates; rings pulse a location; labels draw readable text.";
        layerColor.ToolTip = "Default layer colour. A record may override it with its own color field.";
        opacity.ToolTip = "Layer opacity from 0 to 1.";
        size.ToolTip = "Marker, ring, label or heat size in globe-relative units.";
        altitude.ToolTip = "Distance above the globe as a fraction of globe radius.";
        records.ToolTip = "JSON array of records. Every record needs lat/lng. Arc records also need endLat/endLng. Optional fields: label, value and color.";
        var grid = new Grid { Margin = new(14) };
        grid.RowDefinitions.Add(new() { Height = GridLength.Auto }); grid.RowDefinitions.Add(new()); grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        grid.ColumnDefinitions.Add(new() { Width = new(285) }); grid.ColumnDefinitions.Add(new());
        var settings = new StackPanel();
        settings.Children.Add(new TextBlock
        {
            Text = "LAYERED DATA GLOBE", FontSize = 20, FontWeight = FontWeights.Bold,
            Foreground = (Brush)Application.Current.Resources["Accent"]
        });
        settings.Children.Add(new TextBlock
        {
            Text = "Author geographic points, routes, rings, labels and heat values. All coordinates are validated and exported as native Three.js geometry.",
            TextWrapping = TextWrapping.Wrap, Foreground = (Brush)Application.Current.Resources["Muted"],
            Margin = new(0, 2, 0, 8)
        });
        Add(settings, "Radius / rotation speed", DialogUi.Row(radius, rotationSpeed));
        Add(settings, "Shell / atmosphere colours", DialogUi.Row(shellColor, atmosphereColor));
        Grid.SetColumnSpan(settings, 2); grid.Children.Add(settings);
        var left = new DockPanel { Margin = new(0, 12, 10, 8) };
        var buttons = new WrapPanel();
        buttons.Children.Add(Button("+ LAYER", AddLayer, "Create a working sample layer of the selected type."));
        buttons.Children.Add(Button("DUPLICATE", DuplicateLayer, "Clone the selected layer with a new stable ID."));
        buttons.Children.Add(Button("REMOVE", RemoveLayer, "Remove the selected layer from the globe."));
        DockPanel.SetDock(buttons, Dock.Top); left.Children.Add(buttons); left.Children.Add(layers);
        Grid.SetRow(left, 1); grid.Children.Add(left);
        var editor = new StackPanel { Margin = new(10, 12, 0, 8) };
        Add(editor, "Stable ID / layer name", DialogUi.Row(layerId, layerName));
        Add(editor, "Layer type", layerType);
        editor.Children.Add(enabled);
        Add(editor, "Colour / opacity", DialogUi.Row(layerColor, opacity));
        Add(editor, "Size / altitude", DialogUi.Row(size, altitude));
        Add(editor, "Geographic records", records);
        var apply = Button("APPLY LAYER", ApplyLayerClick, "Validate and apply these settings to the selected layer.");
        editor.Children.Add(apply); editor.Children.Add(state);
        var scroll = new ScrollViewer { Content = editor, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetRow(scroll, 1); Grid.SetColumn(scroll, 1); grid.Children.Add(scroll);
        var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        actions.Children.Add(Button("SAVE GLOBE", Save, "Validate and save the complete globe definition."));
        actions.Children.Add(Button("CANCEL", (_, _) => Close(), "Close without applying changes."));
        Grid.SetRow(actions, 2); Grid.SetColumnSpan(actions, 2); grid.Children.Add(actions);
        Content = grid;
        // Changing the list selection, including the changes RefreshLayers makes, reloads the
        // editor fields from the chosen layer.
        layers.SelectionChanged += (_, _) => LoadLayer();
        layerType.SelectionChanged += (_, _) => UpdateRecordHint();
        // With the -2 sentinel and nothing selected yet, RefreshLayers selects index 0 whenever
        // there are layers.
        RefreshLayers(-2);
        if (Layers.Count > 0) layers.SelectedIndex = 0;
    }

    private static void Add(Panel panel, string label, UIElement control) { panel.Children.Add(DialogUi.Label(label)); panel.Children.Add(control); }
    private static Button Button(string text, RoutedEventHandler handler, string tip) { var b = DialogUi.Button(text, handler); b.ToolTip = tip; return b; }
    /// <summary>
    /// Parses with the invariant culture, and NumberStyles.Float has no thousands separator. So
    /// "2.4" gives 2.4, while "2,4" fails and returns the fallback.
    /// </summary>
    private static double Parse(string value, double fallback) => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;
    /// <summary>
    /// Passes only when the value under key parses to a finite number within ±limit, inclusive.
    /// With limit 90, 90 passes and 90.1 fails. A missing key parses "" to NaN, which fails.
    /// </summary>
    private static bool Coordinate(JsonObject record, string key, double limit) => Parse(record[key]?.ToString() ?? "", double.NaN) is var v && double.IsFinite(v) && Math.Abs(v) <= limit;

    /// <summary>
    /// The value -2 means keep the current selection; any other value is the index to select. A
    /// negative index becomes 0, and an index past the end is clamped. With 3 layers, 7 selects
    /// index 2.
    /// </summary>
    private void RefreshLayers(int select = -2)
    {
        var old = select == -2 ? layers.SelectedIndex : select;
        // Rows are numbered from 01. An empty circle marks a layer whose enabled is false. The
        // name falls back to the id, and elements that are not objects show as INVALID LAYER.
        layers.ItemsSource = Layers.Select((node, index) => node is JsonObject layer
            ? $"{index + 1:00}  {(layer["enabled"]?.GetValue<bool>() == false ? "○" : "●")}  {layer["name"] ?? layer["id"]}  [{layer["type"]}]"
            : $"{index + 1:00}  INVALID LAYER").ToList();
        layers.SelectedIndex = Layers.Count == 0 ? -1 : Math.Clamp(old < 0 ? 0 : old, 0, Layers.Count - 1);
    }
    /// <summary>
    /// Null when nothing is selected, the index is out of range, or the selected element is not a
    /// JsonObject.
    /// </summary>
    private JsonObject? Selected => layers.SelectedIndex >= 0 && layers.SelectedIndex < Layers.Count ? Layers[layers.SelectedIndex] as JsonObject : null;
    private void LoadLayer()
    {
        if (Selected is not { } layer) return;
        layerId.Text = layer["id"]?.ToString() ?? ""; layerName.Text = layer["name"]?.ToString() ?? "";
        // Setting the type fires UpdateRecordHint. Its hint is then replaced by the record count
        // set at the end of this method.
        layerType.SelectedItem = layer["type"]?.ToString() ?? "points";
        enabled.IsChecked = layer["enabled"]?.GetValue<bool>() ?? true;
        layerColor.Text = layer["color"]?.ToString() ?? "#25D9E7"; opacity.Text = layer["opacity"]?.ToString() ?? "1";
        size.Text = layer["size"]?.ToString() ?? ".07"; altitude.Text = layer["altitude"]?.ToString() ?? ".02";
        // Shows the records as JSON text. A missing or non-array value shows as an empty array.
        records.Text = (layer["records"] as JsonArray ?? new JsonArray()).ToJsonString(ProjectJson.Options);
        state.Text = $"{(layer["records"] as JsonArray)?.Count ?? 0} record(s) loaded";
    }
    private void UpdateRecordHint()
    {
        var type = layerType.SelectedItem?.ToString() ?? "points";
        state.Text = type == "arcs" ? "Arc records: lat, lng, endLat, endLng; optional label and color." : "Records: lat, lng; optional label, value and color.";
    }
    /// <summary>
    /// Returns one valid record, so a new layer passes ApplyLayer as it stands. Arcs get end
    /// coordinates, labels get no value, and every other type gets the point form with value 1.
    /// </summary>
    private JsonArray Sample(string type) => type switch
    {
        "arcs" => [new JsonObject { ["lat"] = -26.2041, ["lng"] = 28.0473, ["endLat"] = -33.9249, ["endLng"] = 18.4241, ["label"] = "Route" }],
        "labels" => [new JsonObject { ["lat"] = -26.2041, ["lng"] = 28.0473, ["label"] = "Johannesburg" }],
        _ => [new JsonObject { ["lat"] = -26.2041, ["lng"] = 28.0473, ["label"] = "Johannesburg", ["value"] = 1 }]
    };
    private void AddLayer(object? sender, RoutedEventArgs e)
    {
        var type = layerType.SelectedItem?.ToString() ?? "points";
        // The type comes from the combo list or "points", so it is never empty. Its first letter
        // is capitalised, so "arcs" becomes "Arcs layer". Labels get size .34 and every other type
        // .07.
        Layers.Add(new JsonObject { ["id"] = Ids.New("globe-layer"), ["name"] = char.ToUpperInvariant(type[0]) + type[1..] + " layer",
            ["type"] = type, ["enabled"] = true, ["color"] = "#25D9E7", ["opacity"] = 1.0,
            ["size"] = type == "labels" ? .34 : .07, ["altitude"] = .02, ["records"] = Sample(type) });
        RefreshLayers(Layers.Count - 1);
    }
    private void DuplicateLayer(object? sender, RoutedEventArgs e)
    {
        if (Selected is null) return;
        // A new ID is generated so the copy does not clash with the original in Save's uniqueness
        // check.
        var copy = DialogUi.Clone(Selected); copy["id"] = Ids.New("globe-layer"); copy["name"] = (copy["name"]?.ToString() ?? "Layer") + " copy";
        Layers.Add(copy); RefreshLayers(Layers.Count - 1);
    }
    private void RemoveLayer(object? sender, RoutedEventArgs e)
    {
        // Keeps the same position after removal. Removing index 2 of 3 selects the new last row,
        // 1. Removing the only layer passes -1, which leaves the list unselected.
        var old = layers.SelectedIndex; if (old < 0) return; Layers.RemoveAt(old); RefreshLayers(Math.Min(old, Layers.Count - 1));
    }
    private void ApplyLayerClick(object? sender, RoutedEventArgs e) => ApplyLayer();
    /// <summary>
    /// Every check that can throw runs before the first write to the layer, so a failed apply
    /// leaves the stored layer unchanged. Returns false with the reason shown in the status line.
    /// </summary>
    private bool ApplyLayer()
    {
        if (Selected is not { } layer) { state.Text = "Select or add a layer first."; return false; }
        try
        {
            var parsed = JsonNode.Parse(records.Text) as JsonArray ?? throw new JsonException("Records must be a JSON array.");
            // The arc check follows the type chosen in the combo box, not the type stored on the
            // layer. A layer switched to arcs therefore needs end coordinates before it can be
            // applied.
            var arcs = layerType.SelectedItem?.ToString() == "arcs";
            // Because && binds tighter than ||, endLat and endLng are checked only for arc layers.
            // The record number in the message counts from 1.
            for (var i = 0; i < parsed.Count; i++)
                if (parsed[i] is not JsonObject record || !Coordinate(record, "lat", 90) || !Coordinate(record, "lng", 180) || arcs && (!Coordinate(record, "endLat", 90) || !Coordinate(record, "endLng", 180)))
                    throw new JsonException($"Record {i + 1} needs lat (-90 to 90) and lng (-180 to 180){(arcs ? ", and endLat/endLng for an arc" : "")}.");
            var id = layerId.Text.Trim();
            if (string.IsNullOrWhiteSpace(id)) throw new InvalidOperationException("Stable ID is required.");
            // A blank name falls back to the trimmed ID.
            layer["id"] = id; layer["name"] = string.IsNullOrWhiteSpace(layerName.Text) ? id : layerName.Text.Trim();
            layer["type"] = layerType.SelectedItem?.ToString() ?? "points"; layer["enabled"] = enabled.IsChecked == true;
            // Unparseable numbers take their defaults and are then clamped. Opacity 1.5 becomes 1,
            // size never drops below .002, and altitude stays within 0 to 10.
            layer["color"] = layerColor.Text.Trim(); layer["opacity"] = Math.Clamp(Parse(opacity.Text, 1), 0, 1);
            layer["size"] = Math.Max(.002, Parse(size.Text, .07)); layer["altitude"] = Math.Clamp(Parse(altitude.Text, .02), 0, 10);
            // The refresh rebuilds the list row and reloads the fields from the stored layer. The
            // status is set after it so LoadLayer's record-count message does not replace it.
            layer["records"] = parsed; RefreshLayers(layers.SelectedIndex); state.Text = $"Layer valid · {parsed.Count} record(s)"; return true;
        }
        catch (Exception ex) { state.Text = "Layer not applied · " + ex.Message; return false; }
    }
    private void Save(object? sender, RoutedEventArgs e)
    {
        // Applies pending edits to the selected layer first. If they are invalid, the save stops
        // and the status shows why.
        if (layers.SelectedIndex >= 0 && !ApplyLayer()) return;
        Result["radius"] = Math.Clamp(Parse(radius.Text, 2.4), .1, 10000);
        Result["color"] = shellColor.Text.Trim(); Result["atmosphereColor"] = atmosphereColor.Text.Trim();
        Result["rotationSpeed"] = Math.Clamp(Parse(rotationSpeed.Text, .08), -10, 10);
        var ids = Layers.OfType<JsonObject>().Select(x => x["id"]?.ToString() ?? "").ToList();
        // IDs are compared ignoring case, so "Roads" and "roads" count as duplicates. Non-object
        // layers are not checked.
        if (ids.Any(string.IsNullOrWhiteSpace) || ids.Distinct(StringComparer.OrdinalIgnoreCase).Count() != ids.Count) { state.Text = "Every layer needs a unique stable ID."; return; }
        // Setting DialogResult closes the dialog and reports success to the ShowDialog caller,
        // which reads the edited globe from Result.
        DialogResult = true;
    }
}
