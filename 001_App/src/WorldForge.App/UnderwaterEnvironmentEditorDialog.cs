/*
 * Edits an underwater volume and its caustic effect. The constructor loads eleven text boxes from
 * a JSON object through Bind, and Save parses, range-checks and writes the values back. Result
 * starts as what DialogUi.Clone returns for the source, and its keys change only in Save, after
 * every range check passes. A failure shows a message in the state block and keeps the window
 * open. Numbers are parsed with the invariant culture, so decimals use a dot whatever the system
 * locale.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WorldForge.App;

/// <summary>Native editor for bounded underwater atmosphere and caustic shader calculation.</summary>
public sealed class UnderwaterEnvironmentEditorDialog : Window
{
    /// <summary>
    /// The colour boxes hold free text such as #062D46; Save trims them but does not check their
    /// format.
    /// </summary>
    private readonly TextBox width = new(), depth = new(), waterLevel = new(), floorY = new(), deepColor = new(), fogColor = new(), fogDensity = new(), causticsColor = new(), intensity = new(), scale = new(), speed = new();
    private readonly TextBlock state = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 10, 4, 4) };
    public JsonObject Result { get; private set; }

    public UnderwaterEnvironmentEditorDialog(JsonObject source)
    {
        DialogUi.Prepare(this);
        // Result has to be set before the Bind calls, which read existing values from it.
        Result = DialogUi.Clone(source);
        Title = "Underwater Atmosphere & Caustics";
        Width = 650; Height = 760; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Bind(width, "width", "60", "Width of the underwater volume and caustic receiver plane."); Bind(depth, "depth", "60", "Depth of the underwater volume and caustic receiver plane."); Bind(waterLevel, "waterLevel", "8", "Camera height below which the underwater fog and colour become active."); Bind(floorY, "floorY", "0.02", "Local height of the caustic projection plane above the seabed."); Bind(deepColor, "deepColor", "#062D46", "Background colour while the camera is inside this underwater volume."); Bind(fogColor, "fogColor", "#0A5571", "Exponential underwater fog colour."); Bind(fogDensity, "fogDensity", "0.035", "Fog density from 0 to 0.5."); Bind(causticsColor, "causticsColor", "#75E8FF", "Colour of locally generated caustic light patterns."); Bind(intensity, "causticsIntensity", "0.75", "Caustic brightness from 0 to 5. Quality profiles adjust the effective value."); Bind(scale, "causticsScale", "4", "Pattern frequency from greater than 0 to 100."); Bind(speed, "causticsSpeed", "0.55", "Signed animation speed from -10 to 10.");
        StackPanel panel = new() { Margin = new Thickness(18) };
        panel.Children.Add(new TextBlock { Text = "UNDERWATER RENDERING", FontSize = 21, FontWeight = FontWeights.Bold, Foreground = (Brush)Application.Current.Resources["Accent"] });
        panel.Children.Add(new TextBlock { Text = "Configure a bounded underwater atmosphere and a real animated procedural caustic shader. No texture download or external service is required.", TextWrapping = TextWrapping.Wrap, Foreground = (Brush)Application.Current.Resources["Muted"], Margin = new Thickness(0, 3, 0, 10) });
        Add(panel, "Volume width / depth", DialogUi.Row(width, depth)); Add(panel, "Water level / caustic floor Y", DialogUi.Row(waterLevel, floorY)); Add(panel, "Deep background / fog colour", DialogUi.Row(deepColor, fogColor)); Add(panel, "Fog density", fogDensity); Add(panel, "Caustics colour / intensity", DialogUi.Row(causticsColor, intensity)); Add(panel, "Caustics scale / speed", DialogUi.Row(scale, speed));
        panel.Children.Add(new TextBlock { Text = "Low quality keeps the shader but reduces its brightness; Balanced uses 75%; High uses the authored intensity. The exported runtime reports the active volume, shader time, effective intensity and quality.", TextWrapping = TextWrapping.Wrap, Foreground = (Brush)Application.Current.Resources["Muted"], Margin = new Thickness(4, 14, 4, 8) });
        WrapPanel buttons = new() { HorizontalAlignment = HorizontalAlignment.Right };
        Button save = DialogUi.Button("SAVE UNDERWATER", Save); save.ToolTip = "Validate and save the underwater volume and caustic shader settings.";
        Button cancel = DialogUi.Button("CANCEL", (_, _) => Close()); cancel.ToolTip = "Close without changing this component.";
        buttons.Children.Add(save); buttons.Children.Add(cancel); panel.Children.Add(state); panel.Children.Add(buttons);
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    /// <summary>
    /// Shows the stored value's text, for example 60 for a number, or the fallback when the key is
    /// missing or JSON null; the tooltip is attached here too.
    /// </summary>
    private void Bind(TextBox box, string key, string fallback, string tip) { box.Text = Result[key]?.ToString() ?? fallback; box.ToolTip = tip; }
    private static void Add(Panel panel, string label, System.Windows.UIElement control) { panel.Children.Add(DialogUi.Label(label)); panel.Children.Add(control); }
    /// <summary>
    /// With the invariant culture, "0.035" parses everywhere while "0,035" fails. Any unparsable
    /// text yields the fallback instead of an error.
    /// </summary>
    private static double Parse(TextBox box, double fallback) => double.TryParse(box.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : fallback;

    private void Save(object? sender, RoutedEventArgs e)
    {
        // The fallbacks match the constructor defaults, so a blank or non-numeric box silently
        // saves the default: an empty width saves 60.
        double w = Parse(width, 60), d = Parse(depth, 60), density = Parse(fogDensity, .035), i = Parse(intensity, .75), s = Parse(scale, 4), v = Parse(speed, .55);
        // Bounds: width and depth in (0, 100000], fog density in [0, 0.5], intensity in [0, 5],
        // scale in (0, 100], speed in [-10, 10]. For example, scale 0 or intensity 5.1 fails, and
        // speed -10 passes.
        if (w <= 0 || d <= 0 || w > 100000 || d > 100000 || density < 0 || density > .5 || i < 0 || i > 5 || s <= 0 || s > 100 || Math.Abs(v) > 10)
        { state.Text = "Check volume, fog and caustic ranges before saving."; return; }
        // Water level and floor Y are parsed but not range-checked. Numbers are stored as JSON
        // numbers even where the source held text, and setting DialogResult to true closes the
        // dialog.
        Result["width"] = w; Result["depth"] = d; Result["waterLevel"] = Parse(waterLevel, 8); Result["floorY"] = Parse(floorY, .02); Result["deepColor"] = deepColor.Text.Trim(); Result["fogColor"] = fogColor.Text.Trim(); Result["fogDensity"] = density; Result["causticsColor"] = causticsColor.Text.Trim(); Result["causticsIntensity"] = i; Result["causticsScale"] = s; Result["causticsSpeed"] = v; DialogResult = true;
    }
}
