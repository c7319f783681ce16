/*
 * Edits a navmesh surface entity's settings in a modal window. It works on a JSON clone of the
 * entity's data: text boxes are turned into clamped numeric settings, NavMeshBaker.Bake receives
 * that clone, and the stored vertices and triangles are drawn scaled onto a canvas. Save applies
 * the settings again and sets DialogResult true. Result points at the clone from construction
 * onward, so callers must check DialogResult to tell a save from a cancel.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Text.Json.Nodes;
using WC = System.Windows.Controls;
using WorldForge.Core;

namespace WorldForge.App;

public sealed class NavMeshSurfaceEditorDialog : Window
{
    private readonly WorldDocument world; private readonly EntityDocument entity;
    /// <summary>
    /// A clone of the caller's JSON, so edits and bakes never touch the source object itself.
    /// </summary>
    private readonly JsonObject value;
    private readonly WC.TextBox width=new(),depth=new(),cell=new(),radius=new(),walkableY=new(),maxCells=new();
    private readonly WC.CheckBox show=new() { Content = "Show baked polygons in editor preview" };
    private readonly WC.TextBlock status=new() { TextWrapping = TextWrapping.Wrap };
    private readonly Canvas preview=new() { Height=330, Background=System.Windows.Media.Brushes.Black };
    public JsonObject Result { get; private set; }

    public NavMeshSurfaceEditorDialog(JsonObject source,WorldDocument world,EntityDocument entity)
    {
        // The clone must exist before the S calls below, since they read from it.
        DialogUi.Prepare(this); this.world=world; this.entity=entity; value=DialogUi.Clone(source); Result=value;
        Title="Navmesh Surface · "+entity.Name; Width=920; Height=760; WindowStartupLocation=WindowStartupLocation.CenterOwner;
        // Each box shows the stored value's text, or the default when the key is absent;
        // showInEditor defaults to true.
        width.Text=S("width","30"); depth.Text=S("depth","30"); cell.Text=S("cellSize",".75"); radius.Text=S("agentRadius",".35"); walkableY.Text=S("walkableY","0"); maxCells.Text=S("maxCells","20000"); show.IsChecked=value["showInEditor"]?.GetValue<bool>()??true;
        Tool(width,"World-space navmesh width centered on this entity."); Tool(depth,"World-space navmesh depth centered on this entity.");
        Tool(cell,"Bake resolution. Smaller cells produce more polygons and use more memory."); Tool(radius,"Clearance added around every NavigationObstacle for this class of agent.");
        Tool(walkableY,"Vertical offset from the surface entity used for baked vertices."); Tool(maxCells,"Hard safety bound preventing accidental huge bakes.");
        var grid=new Grid { Margin=new Thickness(16) }; grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(330)}); grid.ColumnDefinitions.Add(new ColumnDefinition());
        var controls=new StackPanel(); controls.Children.Add(new TextBlock { Text="POLYGON NAVMESH BAKER",FontSize=22,FontWeight=FontWeights.Bold,Foreground=(System.Windows.Media.Brush)Application.Current.Resources["Accent"]});
        controls.Children.Add(new TextBlock { Text="Bake deterministic walkable triangles from the surface bounds and every enabled NavigationObstacle. Runtime routes across triangle adjacency and falls back safely when a point is outside the mesh.",TextWrapping=TextWrapping.Wrap,Foreground=(System.Windows.Media.Brush)Application.Current.Resources["Muted"],Margin=new Thickness(3,4,3,12)});
        Add(controls,"Width / depth",DialogUi.Row(width,depth)); Add(controls,"Cell size / agent radius",DialogUi.Row(cell,radius)); Add(controls,"Walkable Y / maximum cells",DialogUi.Row(walkableY,maxCells));
        controls.Children.Add(show);
        var bake=DialogUi.Button("BAKE NAVMESH",Bake); bake.ToolTip="Generate indexed walkable triangles now from the current world obstacles.";
        controls.Children.Add(bake);
        controls.Children.Add(status);
        var actions=new WrapPanel { HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(0,18,0,0)};
        actions.Children.Add(DialogUi.Button("SAVE SURFACE",Save)); actions.Children.Add(DialogUi.Button("CANCEL",(_,_)=>Close()));
        controls.Children.Add(actions);
        grid.Children.Add(controls);
        var right=new DockPanel { Margin=new Thickness(16,0,0,0) };
        right.Children.Add(new TextBlock { Text="BAKED POLYGON PREVIEW",Foreground=(System.Windows.Media.Brush)Application.Current.Resources["Accent"],FontWeight=FontWeights.Bold,Margin=new Thickness(3,0,3,8)});
        // right.Children[^1] is the header just added; docking it to the top lets the preview
        // canvas fill the rest of the panel.
        DockPanel.SetDock(right.Children[^1],Dock.Top); right.Children.Add(preview); Grid.SetColumn(right,1); grid.Children.Add(right);
        // Shows any bake that is already stored in the source data.
        Content=grid; UpdateStatus(); DrawPreview();
    }

    private string S(string key,string fallback)=>value[key]?.ToString()??fallback;
    private static void Add(Panel panel,string label,UIElement control){panel.Children.Add(DialogUi.Label(label));panel.Children.Add(control);} private static void Tool(FrameworkElement e,string text)=>e.ToolTip=text;
    /// <summary>
    /// Parses with the invariant culture, so "0.75" works under any locale. Thousands separators
    /// are not allowed, so "1,5" falls back to the default.
    /// </summary>
    private static double D(string text,double fallback)=>double.TryParse(text,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out var result)?result:fallback;
    private void ApplySettings()
    {
        // Each setting is clamped to its range, for example width "5000" becomes 2000 and an empty
        // box becomes 30.
        value["width"]=Math.Clamp(D(width.Text,30),.5,2000);
        value["depth"]=Math.Clamp(D(depth.Text,30),.5,2000);
        value["cellSize"]=Math.Clamp(D(cell.Text,.75),.1,20);
        value["agentRadius"]=Math.Clamp(D(radius.Text,.35),0,20);
        value["walkableY"]=Math.Clamp(D(walkableY.Text,0),-10000,10000);
        // The cast truncates, so "250.9" becomes 250, and "1" is raised to 4.
        value["maxCells"]=Math.Clamp((int)D(maxCells.Text,20000),4,100000);
        value["showInEditor"]=show.IsChecked == true;
    }
    private void Bake(object s,RoutedEventArgs e)
    {
        try
        {
            // Settings are written first so the baker sees the current box values rather than the
            // stored ones.
            ApplySettings();
            var result=NavMeshBaker.Bake(world,entity,value);
            status.Text=$"BAKED · {result.WalkableCells:N0} walkable cells · {result.BlockedCells:N0} blocked · {result.Vertices:N0} vertices · {result.Triangles:N0} triangles\nSHA-256 source {result.SourceHash}";
            // Redraws from the vertices and triangles now held in value.
            DrawPreview();
        }
        catch(Exception ex){status.Text="FAILED · "+ex.Message;}
    }
    private void UpdateStatus()
    {
        // A missing or empty triangles array counts as not baked; a missing walkableCells shows as
        // 0.
        var triangles=value["triangles"] as JsonArray; status.Text=triangles==null||triangles.Count==0?"Not baked. Configure bounds and click BAKE NAVMESH.":$"Stored bake · {value["walkableCells"] ?? 0} walkable cells · {triangles.Count:N0} triangles\n{value["bakedUtc"]}";
    }
    private void DrawPreview()
    {
        preview.Children.Clear();
        // Draws nothing unless both arrays exist and there is at least one vertex.
        if(value["vertices"] is not JsonArray vertices || value["triangles"] is not JsonArray triangles || vertices.Count==0) return;
        // Scale comes from the current text boxes, not the stored width and depth.
        double widthValue=Math.Clamp(D(width.Text,30),.5,2000),depthValue=Math.Clamp(D(depth.Text,30),.5,2000); preview.Width=540;
        System.Windows.Point Point(int index)
        {
            var point = vertices[index] as JsonArray;
            double x = D(point?[0]?.ToString() ?? "0", 0) - entity.Transform.Position.X;
            double z = D(point?[2]?.ToString() ?? "0", 0) - entity.Transform.Position.Z;
            // Maps entity-relative x and z into the 540 by 330 canvas; with width 30, x = 7.5
            // gives (0.25 + 0.5) × 540 = 405, and points outside the bounds land off-canvas.
            return new(((x / widthValue) + .5) * 540, ((z / depthValue) + .5) * 330);
        }
        // Draws at most 20000 triangles, skips entries that are not arrays or have fewer than
        // three indices, and uses only the first three indices.
        foreach(var triangle in triangles.OfType<JsonArray>().Take(20000)) if(triangle.Count>=3)
        {
            var poly=new System.Windows.Shapes.Polygon{Points=new(new[]{Point(triangle[0].GetValue<int>()),Point(triangle[1].GetValue<int>()),Point(triangle[2].GetValue<int>())}),Fill=new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(75,49,215,229)),Stroke=new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(150,49,215,229)),StrokeThickness=.35};
            preview.Children.Add(poly);
        }
    }
    /// <summary>
    /// Applying the settings again keeps edits made after the last bake; setting DialogResult
    /// closes the modal window.
    /// </summary>
    private void Save(object s,RoutedEventArgs e){ApplySettings();Result=value;DialogResult=true;}
}
