/*
 * Modal WPF form for editing an external AI provider's endpoint, model and credential key, plus an
 * API secret typed into a password box. The constructor fills the text boxes from Result. SAVE
 * writes the trimmed text back into Result and sets DialogResult to true, which closes the window,
 * and the caller then reads Result and Secret. CANCEL only closes the window and leaves
 * DialogResult unset.
 */
using System.Windows;
using System.Windows.Controls;
using WorldForge.Core;

namespace WorldForge.App;

public sealed class AiConfigurationDialog : Window
{
    private readonly TextBox endpoint = new(), model = new(), key = new();
    private readonly PasswordBox secret = new();
    public AiProviderConfiguration Result { get; private set; }
    /// <summary>
    /// The secret is never put into Result, so callers must read it here. It is an empty string if
    /// nothing was typed.
    /// </summary>
    public string Secret => secret.Password;

    public AiConfigurationDialog(AiProviderConfiguration source)
    {
        DialogUi.Prepare(this);
        Result = DialogUi.Clone(source);
        Title = "External AI Provider"; Width = 580; Height = 440; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        endpoint.Text = Result.Endpoint; model.Text = Result.Model; key.Text = Result.CredentialKey;
        StackPanel stack = new() { Margin = new Thickness(16) };
        stack.Children.Add(new TextBlock { Text="Provider adapter expects a JSON response containing an HTTPS assetUrl. Plain HTTP is accepted only for localhost.", TextWrapping=TextWrapping.Wrap, Margin=new Thickness(3,3,3,12) });
        Add(stack, "Endpoint", endpoint); Add(stack, "Model", model); Add(stack, "Credential key", key); Add(stack, "API secret (stored in Windows Credential Manager, never in project)", secret);
        WrapPanel actions = new() { HorizontalAlignment = HorizontalAlignment.Right };
        actions.Children.Add(DialogUi.Button("SAVE", Save)); actions.Children.Add(DialogUi.Button("CANCEL", (_,_) => Close()));
        stack.Children.Add(actions); Content = stack;
    }
    private static void Add(Panel p, string label, Control c) { p.Children.Add(DialogUi.Label(label)); p.Children.Add(c); }
    private void Save(object s, RoutedEventArgs e)
    {
        Result.Endpoint = endpoint.Text.Trim(); Result.Model = model.Text.Trim(); Result.CredentialKey = key.Text.Trim();
        // A blank credential key falls back to one built from the provider id. For example, a
        // provider id that sanitizes to local gives ai-local.
        if (string.IsNullOrWhiteSpace(Result.CredentialKey)) Result.CredentialKey = "ai-" + SafePaths.SanitizeFileName(Result.ProviderId);
        DialogResult = true;
    }
}
