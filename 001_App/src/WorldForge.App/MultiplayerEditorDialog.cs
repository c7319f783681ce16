/*
 * Edits the multiplayer settings of one component. The constructor fills checkboxes, text boxes
 * and a role list from a JSON object, and Save validates the inputs and writes them back. Result
 * starts as what DialogUi.Clone returns for the source. The Text and Bool helpers read it with
 * per-key fallbacks to fill the controls, and Save overwrites its keys only after every check
 * passes. A failed check shows a message in the state block and keeps the window open; success
 * sets DialogResult so the caller can read Result.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WorldForge.App;

/// <summary>Native editor for the provider-neutral multiplayer presence and chat adapter.</summary>
public sealed class MultiplayerEditorDialog : Window
{
    private readonly CheckBox enabled = new() { Content = "Enable presence connection" };
    private readonly CheckBox chat = new() { Content = "Enable text chat" };
    private readonly CheckBox moderation = new() { Content = "Enable moderation commands" };
    /// <summary>
    /// Free-text inputs: maxLength and reconnect hold integers as text and are parsed only in Save,
    /// so the boxes accept anything until then.
    /// </summary>
    private readonly TextBox endpoint = new(), room = new(), displayName = new(), maxLength = new(), reconnect = new();
    private readonly ComboBox role = new();
    /// <summary>
    /// Shows the message from a failed Save; it sits just above the buttons.
    /// </summary>
    private readonly TextBlock state = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 10, 4, 4) };
    /// <summary>
    /// Written only by Save after all checks pass, so after a cancel or a rejected save its keys
    /// still hold what Clone returned.
    /// </summary>
    public JsonObject Result { get; private set; }

    public MultiplayerEditorDialog(JsonObject source)
    {
        // Result must be assigned before the Text and Bool calls below, which read from it.
        DialogUi.Prepare(this); Result = DialogUi.Clone(source);
        Title = "Multiplayer Presence, Chat & Moderation"; Width = 650; Height = 700; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Defaults apply per key: a missing flag, or one that cannot be read as a bool, leaves
        // presence and moderation off and chat on.
        enabled.IsChecked = Bool("enabled", false); chat.IsChecked = Bool("chatEnabled", true); moderation.IsChecked = Bool("moderationEnabled", false);
        endpoint.Text = Text("endpoint", "ws://127.0.0.1:49124"); room.Text = Text("roomId", "worldforge-demo"); displayName.Text = Text("displayName", "Explorer"); maxLength.Text = Text("maxMessageLength", "500"); reconnect.Text = Text("reconnectSeconds", "5");
        // If the stored role is not one of these four strings, the combo box has no selection, and
        // Save then writes member.
        role.ItemsSource = new[] { "viewer", "member", "moderator", "admin" }; role.SelectedItem = Text("role", "member");
        enabled.ToolTip = "Connect only when the exported experience loads. Disabled projects perform no network activity."; endpoint.ToolTip = "Use WSS in production. Unencrypted WS is accepted only for localhost staging."; room.ToolTip = "Stable room identifier, 1-100 characters."; displayName.ToolTip = "Default display name sent to the adapter; the server remains authoritative."; role.ToolTip = "Requested role. A real server must authenticate and authorize it; the client cannot grant itself power."; chat.ToolTip = "Show the responsive, text-safe chat panel."; moderation.ToolTip = "Expose mute, unmute and kick commands for server-authorized moderator/admin roles."; maxLength.ToolTip = "Maximum accepted chat length, 1-4000 characters."; reconnect.ToolTip = "Reconnect delay from 1 to 300 seconds.";
        StackPanel panel = new() { Margin = new Thickness(18) };
        panel.Children.Add(new TextBlock { Text = "MULTIPLAYER ADAPTER", FontSize = 21, FontWeight = FontWeights.Bold, Foreground = (Brush)Application.Current.Resources["Accent"] });
        panel.Children.Add(new TextBlock { Text = "Configure a provider-neutral WebSocket room for presence, chat and moderation. WorldForge sends no credential and never treats the client role as authorization; production servers must authenticate independently.", TextWrapping = TextWrapping.Wrap, Foreground = (Brush)Application.Current.Resources["Muted"], Margin = new Thickness(0, 3, 0, 10) });
        panel.Children.Add(enabled);
        Add(panel, "WSS endpoint", endpoint); Add(panel, "Room ID / display name", DialogUi.Row(room, displayName));
        panel.Children.Add(DialogUi.Label("Requested role")); panel.Children.Add(role); panel.Children.Add(chat); panel.Children.Add(moderation);
        Add(panel, "Maximum message length / reconnect seconds", DialogUi.Row(maxLength, reconnect));
        panel.Children.Add(new TextBlock { Text = "Messages are length-bounded and rendered with textContent. The adapter accepts only known message types, limits peers/history, and exposes truthful connection evidence.", TextWrapping = TextWrapping.Wrap, Foreground = (Brush)Application.Current.Resources["Muted"], Margin = new Thickness(4, 14, 4, 8) });
        WrapPanel buttons = new() { HorizontalAlignment = HorizontalAlignment.Right };
        Button save = DialogUi.Button("SAVE MULTIPLAYER", Save); save.ToolTip = "Validate and save the adapter settings.";
        Button cancel = DialogUi.Button("CANCEL", (_, _) => Close()); cancel.ToolTip = "Close without changing this component.";
        buttons.Children.Add(save); buttons.Children.Add(cancel); panel.Children.Add(state); panel.Children.Add(buttons);
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    /// <summary>
    /// Returns the node's text, so a stored number 500 becomes "500"; only a missing key or JSON
    /// null uses the fallback.
    /// </summary>
    private string Text(string key, string fallback) => Result[key]?.ToString() ?? fallback;
    /// <summary>
    /// Only a value readable as a bool is used; a missing key, a non-value node or any other
    /// content gives the fallback.
    /// </summary>
    private bool Bool(string key, bool fallback) => Result[key] is JsonValue value && value.TryGetValue<bool>(out bool parsed) ? parsed : fallback;
    private static void Add(Panel panel, string label, System.Windows.UIElement control) { panel.Children.Add(DialogUi.Label(label)); panel.Children.Add(control); }

    private void Save(object? sender, RoutedEventArgs e)
    {
        // IsChecked is a nullable bool, so only an explicit true counts as enabled.
        bool on = enabled.IsChecked == true;
        if (on && (!Uri.TryCreate(endpoint.Text.Trim(), UriKind.Absolute, out Uri? uri) || (uri.Scheme != "wss" && (uri.Scheme != "ws" || !uri.IsLoopback))))
        { state.Text = "Production requires WSS; WS is allowed only for localhost staging."; return; }
        string roomId = room.Text.Trim();
        // Measured after trimming, so a room ID made only of spaces counts as empty and is
        // rejected.
        if (roomId.Length is < 1 or > 100) { state.Text = "Room ID must contain 1-100 characters."; return; }
        // Text that is not an integer silently falls back to 500 or 5 and then passes. Only parsed
        // numbers out of range, such as 0 or 4001, are rejected.
        int length = int.TryParse(maxLength.Text, out int max) ? max : 500, delay = int.TryParse(reconnect.Text, out int seconds) ? seconds : 5;
        if (length is < 1 or > 4000 || delay is < 1 or > 300) { state.Text = "Check message and reconnect limits."; return; }
        // All checks run before this line, so a rejected save changes no keys. The display name is
        // trimmed but not checked. Setting DialogResult to true closes the dialog with a true
        // result.
        Result["enabled"] = on; Result["endpoint"] = endpoint.Text.Trim(); Result["roomId"] = roomId; Result["displayName"] = displayName.Text.Trim(); Result["role"] = role.SelectedItem?.ToString() ?? "member"; Result["chatEnabled"] = chat.IsChecked == true; Result["moderationEnabled"] = moderation.IsChecked == true; Result["maxMessageLength"] = length; Result["reconnectSeconds"] = delay; DialogResult = true;
    }
}
