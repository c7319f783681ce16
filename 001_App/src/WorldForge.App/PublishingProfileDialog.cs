/*
 * Modal WPF form for a publishing profile: name, kind, local destination, SFTP or WordPress host,
 * port, user, remote root, credential key, and a password or application password. The kind box
 * lists every PublishKind value. The constructor copies Result into the controls, and SAVE parses
 * and normalizes them back before setting DialogResult to true. The password is exposed only
 * through Secret and is never written into Result.
 */
using System.Windows;
using System.Windows.Controls;
using WorldForge.Core;

namespace WorldForge.App;

public sealed class PublishingProfileDialog : Window
{
    private readonly TextBox name = new(), destination = new(), host = new(), port = new(), user = new(), remote = new(), key = new();
    private readonly PasswordBox secret = new();
    private readonly ComboBox kind = new();
    public PublishingProfile Result { get; private set; }
    public string Secret => secret.Password;
    public PublishingProfileDialog(PublishingProfile source)
    {
        DialogUi.Prepare(this); Result = DialogUi.Clone(source); Title = "Publishing Profile"; Width = 560; Height = 730; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        StackPanel stack = new() { Margin = new Thickness(15) }; kind.ItemsSource = Enum.GetValues<PublishKind>();
        // The port is shown as plain text and parsed again on save.
        name.Text = Result.Name; kind.SelectedItem = Result.Kind; destination.Text = Result.Destination; host.Text = Result.Host; port.Text = Result.Port.ToString(); user.Text = Result.UserName; remote.Text = Result.RemoteRoot; key.Text = Result.CredentialKey;
        Add(stack,"Profile name",name); Add(stack,"Destination folder or ZIP path",destination); stack.Children.Add(DialogUi.Label("Kind")); stack.Children.Add(kind);
        Add(stack,"SFTP host or WordPress site URL",host); Add(stack,"SFTP port",port); Add(stack,"SFTP or WordPress user",user); Add(stack,"SFTP remote root or Connector destination slug",remote); Add(stack,"Windows Credential Manager key",key); Add(stack,"Password / WordPress Application Password (stored securely; leave blank to keep existing)",secret);
        WrapPanel actions = new() { HorizontalAlignment=HorizontalAlignment.Right }; actions.Children.Add(DialogUi.Button("SAVE", Save)); actions.Children.Add(DialogUi.Button("CANCEL", (_,_)=>Close())); stack.Children.Add(actions);
        ScrollViewer scroller = new() { Content = stack }; Content = scroller;
    }
    private static void Add(Panel p, string label, Control c) { p.Children.Add(DialogUi.Label(label)); p.Children.Add(c); }
    private void Save(object s, RoutedEventArgs e)
    {
        Result.Name = name.Text.Trim(); Result.Kind = kind.SelectedItem is PublishKind k ? k : PublishKind.LocalFolder; Result.Destination = destination.Text.Trim(); Result.Host = host.Text.Trim(); Result.Port = int.TryParse(port.Text, out var parsed)?parsed:22; Result.UserName=user.Text.Trim(); Result.RemoteRoot=remote.Text.Trim().Replace('\\','/'); Result.CredentialKey=key.Text.Trim();
        // Only SFTP and WordPress Connector profiles with a blank key get a derived one: publish-
        // followed by the sanitized profile id. Other kinds keep whatever key was typed, even a
        // blank one.
        if (Result.Kind is PublishKind.Sftp or PublishKind.WordPressConnector && string.IsNullOrWhiteSpace(Result.CredentialKey)) Result.CredentialKey="publish-"+SafePaths.SanitizeFileName(Result.Id);
        DialogResult=true;
    }
}
