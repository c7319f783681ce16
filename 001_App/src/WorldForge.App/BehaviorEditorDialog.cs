/*
 * Modal WPF editor for a behavior: a name, a triggering event and an ordered list of actions, each
 * with a type and a JSON object of parameters. The list box is bound to Result.Actions, so +
 * ACTION and REMOVE change that list directly and then refresh the view. Selecting an action loads
 * its type and parameter text into the editor. APPLY parses the text, writes both values back to
 * the selected action and reports success or the parse error in a status line. SAVE applies any
 * pending edit first, then fills in defaults and requires at least one action before setting
 * DialogResult.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using WorldForge.Core;

namespace WorldForge.App;

public sealed class BehaviorEditorDialog : Window
{
    private static readonly string[] Types =
    {
        "ShowPrompt","ShowPanel","OpenUi","OpenInventory","OpenQuestJournal","OpenMap","AddItem","RemoveItem","StartQuest","AdvanceQuest",
        "ChooseQuestBranch","SetQuestState","RunScript","ChangeWorld","OpenUrl","PlayAudio","PlayVideo","StartAnimation","SetAnimationState",
        "SetAnimationParameter","StartCutscene","SetVisibility","SetMaterial","Pickup","CallApi","StartActivity"
    };
    private readonly TextBox name = new(), eventName = new(), parameters = new() { AcceptsReturn=true, FontFamily = new("Cascadia Code,Consolas"), MinHeight=120, VerticalScrollBarVisibility=ScrollBarVisibility.Auto };
    /// <summary>
    /// DisplayMemberPath shows each action by its Type, so the list reads as a sequence of action
    /// names.
    /// </summary>
    private readonly ListBox actions = new() { DisplayMemberPath = "Type", MinHeight = 120 };
    private readonly ComboBox actionType = new();
    private readonly TextBlock state = new();
    public BehaviorDocument Result { get; private set; }

    public BehaviorEditorDialog(BehaviorDocument source)
    {
        DialogUi.Prepare(this);
        Result = DialogUi.Clone(source);
        Title = "Visual Behavior & Action Editor"; Width = 760; Height = 650; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        name.Text = Result.Name; eventName.Text = Result.Event; actionType.ItemsSource = Types;
        Grid root = new() { Margin = new Thickness(12) };
        root.ColumnDefinitions.Add(new() { Width = new GridLength(240) }); root.ColumnDefinitions.Add(new());
        root.RowDefinitions.Add(new() { Height = GridLength.Auto }); root.RowDefinitions.Add(new()); root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        StackPanel meta = new(); meta.Children.Add(DialogUi.Label("Behavior name")); meta.Children.Add(name); meta.Children.Add(DialogUi.Label("Event: click, enter, exit, interact, load")); meta.Children.Add(eventName);
        Grid.SetColumnSpan(meta, 2); root.Children.Add(meta);
        DockPanel list = new() { Margin = new Thickness(0,10,8,8) }; WrapPanel buttons = new(); buttons.Children.Add(DialogUi.Button("+ ACTION", Add)); buttons.Children.Add(DialogUi.Button("REMOVE", Remove)); DockPanel.SetDock(buttons, Dock.Bottom); list.Children.Add(buttons); list.Children.Add(actions); Grid.SetRow(list,1); root.Children.Add(list);
        StackPanel editor = new() { Margin = new Thickness(8,10,0,8) }; editor.Children.Add(DialogUi.Label("Action type")); editor.Children.Add(actionType); editor.Children.Add(DialogUi.Label("Action parameters (JSON object)")); editor.Children.Add(parameters); editor.Children.Add(DialogUi.Button("APPLY TO SELECTED ACTION", UpdateAction)); editor.Children.Add(state); Grid.SetRow(editor,1); Grid.SetColumn(editor,1); root.Children.Add(editor);
        StackPanel final = new() { Orientation=Orientation.Horizontal, HorizontalAlignment=HorizontalAlignment.Right }; final.Children.Add(DialogUi.Button("SAVE BEHAVIOR", Save)); final.Children.Add(DialogUi.Button("CANCEL", (_,_)=>Close())); Grid.SetRow(final,2); Grid.SetColumnSpan(final,2); root.Children.Add(final); Content=root;
        // SelectionChanged is wired before the first item is selected. That way, selecting index 0
        // when actions exist immediately loads that action into the editor.
        actions.ItemsSource=Result.Actions; actions.SelectionChanged += (_,_)=>LoadAction(); actions.SelectedIndex = Result.Actions.Count>0?0:-1;
    }
    /// <summary>
    /// A new action starts as a ShowPrompt with a text parameter. Selecting the new last item loads
    /// it into the editor, and Items.Refresh redraws the list after the collection changes.
    /// </summary>
    private void Add(object s, RoutedEventArgs e) { Result.Actions.Add(new ActionDocument { Type="ShowPrompt", Parameters=new JsonObject{["text"]="Interaction triggered"}}); actions.Items.Refresh(); actions.SelectedIndex=Result.Actions.Count-1; }
    /// <summary>
    /// Removing the selected action clears the selection. LoadAction then returns early, so the
    /// editor keeps the removed action's values until another action is picked.
    /// </summary>
    private void Remove(object s, RoutedEventArgs e) { if (actions.SelectedItem is ActionDocument action) { Result.Actions.Remove(action); actions.Items.Refresh(); } }
    private void LoadAction()
    {
        if (actions.SelectedItem is not ActionDocument action) return;
        // Parameters are shown serialized with the project's JSON options so that they can be
        // edited as text.
        actionType.SelectedItem = action.Type; parameters.Text = action.Parameters.ToJsonString(ProjectJson.Options);
    }
    private void UpdateAction(object s, RoutedEventArgs e)
    {
        if (actions.SelectedItem is not ActionDocument action) return;
        // When no type is selected, the action keeps its current type. JSON text of null becomes
        // an empty object. Type is assigned before parsing, so a parse error, including text that
        // is not an object, still stores the new type but keeps the old Parameters.
        try { action.Type = actionType.SelectedItem?.ToString() ?? action.Type; action.Parameters = JsonSerializer.Deserialize<JsonObject>(parameters.Text, ProjectJson.Options) ?? new JsonObject(); actions.Items.Refresh(); state.Text="Action valid"; }
        catch (Exception ex) { state.Text = "Invalid parameters · " + ex.Message; }
    }
    private void Save(object s, RoutedEventArgs e)
    {
        // Pending edits of the selected action are applied first. The status text is the only
        // success signal, so a parse failure stops the save and leaves its message visible.
        if (actions.SelectedItem is not null) { UpdateAction(s,e); if (state.Text != "Action valid") return; }
        // A blank name defaults to Interaction and a blank event to click. Events are trimmed and
        // lower-cased, so " Enter " is stored as enter.
        Result.Name = string.IsNullOrWhiteSpace(name.Text)?"Interaction":name.Text.Trim(); Result.Event=string.IsNullOrWhiteSpace(eventName.Text)?"click":eventName.Text.Trim().ToLowerInvariant();
        // An empty action list blocks the save and shows a message instead.
        if (Result.Actions.Count==0) { state.Text="A behavior needs at least one action."; return; }
        DialogResult=true;
    }
}
