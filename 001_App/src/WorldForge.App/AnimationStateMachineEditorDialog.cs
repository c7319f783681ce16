/*
 * Edits a JSON animation state machine (a states array, a transitions array, an initial state name
 * and a parameters object) on a private clone of the caller's object. Each list box shows one-line
 * summaries built from the JSON arrays. Selecting an entry copies its fields into the edit boxes,
 * and APPLY writes the boxes back into that same JSON object. Every change then goes through
 * Refresh, which rebuilds both lists and the node strip from the arrays. Save checks the
 * parameters JSON, the state names and the initial state before it stores them and sets
 * DialogResult, and Result refers to the working clone throughout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WorldForge.Core;

namespace WorldForge.App;

/// <summary>Animation state-graph editor that saves a portable state-machine contract.</summary>
public sealed class AnimationStateMachineEditorDialog : Window
{
    /// <summary>
    /// Working copy that every handler changes in place; Result refers to this same object.
    /// </summary>
    private readonly JsonObject value;
    private readonly ListBox states = new();
    private readonly ListBox transitions = new();
    private readonly WrapPanel graph = new();
    private readonly TextBox initial = new(), parameters = new();
    private readonly TextBox stateName = new(), clip = new(), speed = new(), blend = new();
    private readonly CheckBox loop = new() { Content = "Loop clip" };
    private readonly TextBox from = new(), to = new(), parameter = new(), compareValue = new(), exitTime = new();
    private readonly ComboBox op = new() { ItemsSource = new[] { "equals", "notEquals", "greater", "greaterOrEqual", "less", "lessOrEqual", "triggered" }, SelectedIndex = 0 };
    public JsonObject Result { get; private set; }
    /// <summary>
    /// Creates the array on first access when the key is missing or holds something other than an
    /// array, so callers can always Add and RemoveAt; a string stored under "states" would be
    /// replaced by an empty array.
    /// </summary>
    private JsonArray States => value["states"] as JsonArray ?? (JsonArray)(value["states"] = new JsonArray());
    private JsonArray Transitions => value["transitions"] as JsonArray ?? (JsonArray)(value["transitions"] = new JsonArray());
    public AnimationStateMachineEditorDialog(JsonObject source)
    {
        DialogUi.Prepare(this);
        // Edits go to a clone, so the caller's source object is never changed by this dialog.
        value = DialogUi.Clone(source); Result = value;
        Title = "Animation State Machine"; Width = 1120; Height = 820; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        initial.Text = value["initialState"]?.ToString() ?? "Idle";
        // A missing or non-object "parameters" value starts the editor at "{}"; an existing object
        // is shown in the project's JSON formatting.
        parameters.Text = (value["parameters"] as JsonObject)?.ToJsonString(ProjectJson.Options) ?? "{}";
        Tool(initial, "State entered when this entity loads.");
        Tool(parameters, "Typed JSON parameters used by transition conditions. Values may be booleans, numbers or strings.");
        Tool(clip, "Animation clip name. It can reference an imported GLB/FBX clip or a WorldForge timeline on this entity.");
        Tool(blend, "Cross-fade duration in seconds.");
        Tool(exitTime, "Normalized source-clip time from 0 to 1 before this transition may occur. Zero transitions immediately.");

        Grid grid = new() { Margin = new Thickness(14) };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Rows hold the header, a fixed 120-pixel strip of state nodes, the two editors sharing
        // the remaining space, and the footer.
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(120) });
        grid.RowDefinitions.Add(new RowDefinition());
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());

        StackPanel header = new();
        header.Children.Add(new TextBlock { Text = "ANIMATION STATE GRAPH", Foreground = (Brush)Application.Current.Resources["Accent"], FontSize = 22, FontWeight = FontWeights.Bold });
        header.Children.Add(new TextBlock { Text = "Author named states, typed parameters and deterministic transitions. Runtime cross-fades real Three.js AnimationActions and records the active state as browser evidence.", Foreground = (Brush)Application.Current.Resources["Muted"], TextWrapping = TextWrapping.Wrap });
        header.Children.Add(DialogUi.Label("Initial state")); header.Children.Add(initial);
        Grid.SetColumnSpan(header, 2); grid.Children.Add(header);

        ScrollViewer graphScroll = new() { Content = graph, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, Margin = new Thickness(0, 10, 0, 8) };
        Grid.SetRow(graphScroll, 1); Grid.SetColumnSpan(graphScroll, 2); grid.Children.Add(graphScroll);

        UIElement left = BuildStates(); Grid.SetRow(left, 2); grid.Children.Add(left);
        UIElement right = BuildTransitions(); Grid.SetRow(right, 2); Grid.SetColumn(right, 1); grid.Children.Add(right);

        StackPanel footer = new();
        footer.Children.Add(DialogUi.Label("Parameters JSON")); footer.Children.Add(parameters);
        WrapPanel actions = new() { HorizontalAlignment = HorizontalAlignment.Right };
        Button saveButton = DialogUi.Button("SAVE STATE MACHINE", Save);
        saveButton.ToolTip = "Validate and save the complete state graph.";
        actions.Children.Add(saveButton);
        actions.Children.Add(DialogUi.Button("CANCEL", (_, _) => Close()));
        footer.Children.Add(actions);
        Grid.SetRow(footer, 3); Grid.SetColumnSpan(footer, 2); grid.Children.Add(footer);
        Content = grid;
        // Initial fill with nothing selected in either list.
        Refresh();
    }
    private UIElement BuildStates()
    {
        Grid grid = new();
        grid.Margin = new Thickness(0, 0, 8, 0);
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        // Refresh replaces ItemsSource and sets SelectedIndex, which raises this event, so the
        // edit boxes are reloaded after every add, apply or remove.
        states.SelectionChanged += (_, _) => LoadState();
        grid.Children.Add(states);
        StackPanel panel = new();
        panel.Margin = new Thickness(8, 0, 0, 0);
        Add(panel, "State name", stateName); Add(panel, "Clip / timeline name", clip);
        Add(panel, "Playback speed / blend seconds", DialogUi.Row(speed, blend));
        panel.Children.Add(loop);
        WrapPanel buttons = new();
        buttons.Children.Add(DialogUi.Button("+ STATE", AddState));
        buttons.Children.Add(DialogUi.Button("APPLY", UpdateState));
        buttons.Children.Add(DialogUi.Button("REMOVE", RemoveState));
        panel.Children.Add(buttons);
        Grid.SetRow(panel, 0); Grid.SetColumn(panel, 1); grid.Children.Add(panel);
        return grid;
    }
    private UIElement BuildTransitions()
    {
        Grid grid = new();
        grid.Margin = new Thickness(8, 0, 0, 0);
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        transitions.SelectionChanged += (_, _) => LoadTransition();
        grid.Children.Add(transitions);
        StackPanel panel = new();
        panel.Margin = new Thickness(8, 0, 0, 0);
        Add(panel, "From state (* means any) / to state", DialogUi.Row(from, to));
        Add(panel, "Parameter", parameter);
        panel.Children.Add(DialogUi.Label("Condition operator")); panel.Children.Add(op);
        Add(panel, "Comparison value / normalized exit time", DialogUi.Row(compareValue, exitTime));
        WrapPanel buttons = new();
        buttons.Children.Add(DialogUi.Button("+ TRANSITION", AddTransition));
        buttons.Children.Add(DialogUi.Button("APPLY", UpdateTransition));
        buttons.Children.Add(DialogUi.Button("REMOVE", RemoveTransition));
        panel.Children.Add(buttons);
        Grid.SetRow(panel, 0); Grid.SetColumn(panel, 1); grid.Children.Add(panel);
        return grid;
    }
    private static void Add(Panel panel, string label, UIElement control)
    {
        panel.Children.Add(DialogUi.Label(label));
        panel.Children.Add(control);
    }
    private static void Tool(FrameworkElement element, string text) => element.ToolTip = text;
    /// <summary>
    /// Parses with invariant culture, so "1.5" is read on every machine while "1,5" fails and
    /// yields the fallback.
    /// </summary>
    private static double Number(string text, double fallback) => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double result) ? result : fallback;
    /// <summary>
    /// Types a comparison value by trying bool first, then number, then text: "true" or "True"
    /// becomes a boolean, "3" the double 3, "run" a string, and an empty box an empty string.
    /// </summary>
    private static JsonNode Scalar(string text)
    {
        if (bool.TryParse(text, out bool boolean)) return JsonValue.Create(boolean);
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number)) return JsonValue.Create(number);
        return JsonValue.Create(text);
    }
    /// <summary>
    /// Maps the list's selection to the array element by index, giving null when nothing is
    /// selected, the index is out of range or the element is not an object.
    /// </summary>
    private JsonObject SelectedState => states.SelectedIndex >= 0 && states.SelectedIndex < States.Count ? States[states.SelectedIndex] as JsonObject : null;
    private JsonObject SelectedTransition => transitions.SelectedIndex >= 0 && transitions.SelectedIndex < Transitions.Count ? Transitions[transitions.SelectedIndex] as JsonObject : null;
    /// <summary>
    /// Both lists are rebuilt from the arrays on each call. The clamp keeps the requested selection
    /// in range, and with an empty array the bounds are -1 and -1, so the result is no selection.
    /// </summary>
    private void Refresh(int stateIndex = -1, int transitionIndex = -1)
    {
        states.ItemsSource = States.OfType<JsonObject>().Select(x => $"{x["name"]}  [{x["clip"]}]").ToList();
        // Missing keys render as empty text in the summary line.
        transitions.ItemsSource = Transitions.OfType<JsonObject>().Select(x => $"{x["from"]} → {x["to"]} · {x["parameter"]} {x["operator"]} {x["value"]}").ToList();
        states.SelectedIndex = Math.Clamp(stateIndex, -1, States.Count - 1);
        transitions.SelectedIndex = Math.Clamp(transitionIndex, -1, Transitions.Count - 1);
        DrawGraph();
    }
    /// <summary>
    /// Draws one card per state, highlighting the one whose name exactly equals the trimmed
    /// initial-state text. It runs only from Refresh, so typing in the initial box does not move
    /// the highlight until the next change.
    /// </summary>
    private void DrawGraph()
    {
        graph.Children.Clear();
        string selected = initial.Text.Trim();
        foreach (JsonObject item in States.OfType<JsonObject>())
        {
            string name = item["name"]?.ToString() ?? "State";
            // Wildcard "*" transitions count toward every state: two transitions from Idle plus
            // one from "*" show "3 transition(s)" on Idle.
            int outgoing = Transitions.OfType<JsonObject>().Count(x => x["from"]?.ToString() == "*" || x["from"]?.ToString() == name);
            Border node = new() { Background = (Brush)Application.Current.Resources[name == selected ? "Accent" : "Card"], BorderBrush = (Brush)Application.Current.Resources["Border"], BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(12), Margin = new Thickness(5), MinWidth = 150 };
            node.Child = new TextBlock { Text = $"{(name == selected ? "▶ " : "")}{name}\n{item["clip"]}\n{outgoing} transition(s)", Foreground = (Brush)Application.Current.Resources["Text"], TextWrapping = TextWrapping.Wrap };
            graph.Children.Add(node);
        }
    }
    private void AddState(object s, RoutedEventArgs e)
    {
        // The default name counts existing states, so with two states it is "State 3". This can
        // repeat an existing name after removals, and Save then rejects the duplicate.
        States.Add(new JsonObject { ["id"] = Ids.New("anim-state"), ["name"] = "State " + (States.Count + 1), ["clip"] = "", ["speed"] = 1, ["loop"] = true, ["blendSeconds"] = .2 });
        // Selecting the new last entry loads its defaults into the edit boxes.
        Refresh(States.Count - 1);
    }
    private void LoadState()
    {
        JsonObject item = SelectedState;
        if (item is null) return;
        // Absent keys fall back to the same defaults that AddState writes.
        stateName.Text = item["name"]?.ToString() ?? ""; clip.Text = item["clip"]?.ToString() ?? ""; speed.Text = item["speed"]?.ToString() ?? "1"; blend.Text = item["blendSeconds"]?.ToString() ?? ".2";
        loop.IsChecked = item["loop"]?.GetValue<bool>() ?? true;
    }
    private void UpdateState(object s, RoutedEventArgs e)
    {
        JsonObject item = SelectedState;
        // A blank name makes APPLY do nothing, without a message.
        if (item is null || string.IsNullOrWhiteSpace(stateName.Text)) return;
        string oldName = item["name"]?.ToString();
        // Speed is held to 0.01–100 and blend to 0–10 seconds, and unparsable text takes the
        // defaults, so speed "0" is stored as 0.01 and "abc" as 1.
        item["name"] = stateName.Text.Trim(); item["clip"] = clip.Text.Trim(); item["speed"] = Math.Clamp(Number(speed.Text, 1), .01, 100); item["blendSeconds"] = Math.Clamp(Number(blend.Text, .2), 0, 10); item["loop"] = loop.IsChecked == true;
        // A rename rewrites matching from/to fields, comparing exactly and case-sensitively, so
        // transitions keep pointing at the state; "*" entries are untouched.
        if (oldName != item["name"]?.ToString())
        {
            foreach (JsonObject transition in Transitions.OfType<JsonObject>())
            {
                if (transition["from"]?.ToString() == oldName) transition["from"] = item["name"]?.ToString();
                if (transition["to"]?.ToString() == oldName) transition["to"] = item["name"]?.ToString();
            }
        }
        // Keeps the state selection but clears the transition selection, because transitionIndex
        // defaults to -1.
        Refresh(states.SelectedIndex);
    }
    private void RemoveState(object s, RoutedEventArgs e)
    {
        int index = states.SelectedIndex;
        if (index < 0) return;
        // The name is read before RemoveAt, because SelectedState looks the element up by index
        // and would otherwise find the next state.
        string removedName = SelectedState?["name"]?.ToString();
        States.RemoveAt(index);
        // Walks backwards so RemoveAt does not shift elements that are still to be checked.
        // Transitions that touch the removed state are deleted, while wildcard "from" entries
        // stay.
        for (int i = Transitions.Count - 1; i >= 0; i--)
            if (Transitions[i] is JsonObject transition && (transition["from"]?.ToString() == removedName || transition["to"]?.ToString() == removedName)) Transitions.RemoveAt(i);
        // Selects the state that moved into the freed slot, or the new last one when the tail was
        // removed.
        Refresh(Math.Min(index, States.Count - 1));
    }
    private void AddTransition(object s, RoutedEventArgs e)
    {
        // A new transition starts as a self-loop on the first state, or on "Idle" when there are
        // no states, and fires when "moving" equals true with no exit-time wait.
        string state = States.OfType<JsonObject>().FirstOrDefault()?["name"]?.ToString() ?? "Idle";
        Transitions.Add(new JsonObject { ["id"] = Ids.New("anim-transition"), ["from"] = state, ["to"] = state, ["parameter"] = "moving", ["operator"] = "equals", ["value"] = true, ["exitTime"] = 0 });
        Refresh(-1, Transitions.Count - 1);
    }
    private void LoadTransition()
    {
        JsonObject item = SelectedTransition;
        if (item is null) return;
        from.Text = item["from"]?.ToString() ?? ""; to.Text = item["to"]?.ToString() ?? ""; parameter.Text = item["parameter"]?.ToString() ?? "";
        op.SelectedItem = item["operator"]?.ToString() ?? "equals"; compareValue.Text = item["value"]?.ToString() ?? ""; exitTime.Text = item["exitTime"]?.ToString() ?? "0";
    }
    private void UpdateTransition(object s, RoutedEventArgs e)
    {
        JsonObject item = SelectedTransition;
        if (item is null) return;
        // from and to are stored as typed, with no check against existing state names. The value
        // is typed through Scalar, and exitTime is held to 0–1, so "1.5" becomes 1 and unparsable
        // text becomes 0.
        item["from"] = from.Text.Trim(); item["to"] = to.Text.Trim(); item["parameter"] = parameter.Text.Trim(); item["operator"] = op.SelectedItem?.ToString() ?? "equals"; item["value"] = Scalar(compareValue.Text.Trim()); item["exitTime"] = Math.Clamp(Number(exitTime.Text, 0), 0, 1);
        // Clears the state selection and keeps the edited transition selected.
        Refresh(-1, transitions.SelectedIndex);
    }
    private void RemoveTransition(object s, RoutedEventArgs e)
    {
        int index = transitions.SelectedIndex;
        if (index < 0) return;
        // After removal the selection stays at the same position, or moves to the new last
        // transition.
        Transitions.RemoveAt(index); Refresh(-1, Math.Min(index, Transitions.Count - 1));
    }
    private void Save(object s, RoutedEventArgs e)
    {
        JsonObject parameterObject;
        // Malformed JSON and valid JSON that is not an object both end here with a warning, and
        // nothing is saved.
        try { parameterObject = JsonNode.Parse(parameters.Text) as JsonObject ?? throw new InvalidDataException("Parameters must be a JSON object."); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Invalid parameters", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        List<string> names = States.OfType<JsonObject>().Select(x => x["name"]?.ToString() ?? "").ToList();
        // Needs at least one state, no blank names, and names unique without regard to case, so
        // "Idle" and "idle" conflict.
        if (names.Count == 0 || names.Any(string.IsNullOrWhiteSpace) || names.Distinct(StringComparer.OrdinalIgnoreCase).Count() != names.Count)
        { MessageBox.Show("State names must be present and unique.", "Invalid states", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        // The initial state is matched without regard to case but saved exactly as typed, and
        // transitions are not checked here.
        if (!names.Contains(initial.Text.Trim(), StringComparer.OrdinalIgnoreCase)) { MessageBox.Show("Initial state must name an existing state.", "Invalid initial state", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        // Setting DialogResult closes the dialog and reports success to the code that opened it.
        value["initialState"] = initial.Text.Trim(); value["parameters"] = parameterObject; Result = value; DialogResult = true;
    }
}
