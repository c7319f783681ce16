/*
 * Modal WPF form for editing an asset record's display name, collection, search tags, licence,
 * attribution and favourite flag. Above the fields it shows a read-only summary of media type,
 * size, triangle count, usage count and SHA-256 hash. The constructor loads Result into the
 * controls. SAVE normalizes the inputs back into Result and sets DialogResult to true, which
 * closes the window.
 */
using System.Windows;
using System.Windows.Controls;
using WorldForge.Core;

namespace WorldForge.App;

public sealed class AssetMetadataDialog : Window
{
    private readonly TextBox name = new(), collection = new(), tags = new(), licence = new(), attribution = new();
    private readonly CheckBox favourite = new() { Content = "Favourite" };
    public AssetRecord Result { get; private set; }
    public AssetMetadataDialog(AssetRecord source, int usageCount)
    {
        DialogUi.Prepare(this); Result = DialogUi.Clone(source); Title = "Asset details"; Width = 620; Height = 570; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        name.Text = Result.Name; collection.Text = Result.Collection; tags.Text = string.Join(", ", Result.Tags); licence.Text = Result.Licence; attribution.Text = Result.Attribution; favourite.IsChecked = Result.IsFavourite;
        StackPanel stack = new() { Margin = new Thickness(16) };
        stack.Children.Add(new TextBlock { Text="ASSET LIBRARY RECORD", FontSize=21, FontWeight=FontWeights.Bold, Foreground=(System.Windows.Media.Brush)Application.Current.Resources["Accent"] });
        // The N0 format adds group separators, so a ByteLength of 1234567 shows as 1,234,567 bytes
        // in an English culture. The usage count comes from the caller and is only displayed.
        stack.Children.Add(new TextBlock { Text=$"{Result.MediaType} · {Result.ByteLength:N0} bytes · {Result.PolygonCount:N0} triangles · used by {usageCount} scene component(s)\nSHA-256 {Result.Sha256}", TextWrapping=TextWrapping.Wrap, Foreground=(System.Windows.Media.Brush)Application.Current.Resources["Muted"], Margin=new Thickness(3,4,3,12) });
        Add(stack,"Display name", name); Add(stack,"Collection", collection); Add(stack,"Search tags (comma-separated)", tags); Add(stack,"Licence", licence); Add(stack,"Creator / attribution", attribution); stack.Children.Add(favourite);
        // The stack sits inside a ScrollViewer so that every field stays reachable if the fixed
        // height is too small.
        WrapPanel actions=new(){HorizontalAlignment=HorizontalAlignment.Right}; actions.Children.Add(DialogUi.Button("SAVE METADATA", Save)); actions.Children.Add(DialogUi.Button("CANCEL",(_,_)=>Close())); stack.Children.Add(actions); Content=new ScrollViewer{Content=stack};
    }
    private static void Add(Panel p,string label,Control c){p.Children.Add(DialogUi.Label(label));p.Children.Add(c);}    
    private void Save(object s, RoutedEventArgs e)
    {
        // A blank name keeps the previous name, and a blank collection becomes Project. Tags are
        // split on commas, trimmed, deduplicated ignoring case and capped at 40. For example,
        // "Tree, tree ,, Oak" is stored as Tree and Oak, because the empty entry is dropped and
        // the first spelling wins.
        Result.Name=string.IsNullOrWhiteSpace(name.Text)?Result.Name:name.Text.Trim(); Result.Collection=string.IsNullOrWhiteSpace(collection.Text)?"Project":collection.Text.Trim(); Result.Tags=tags.Text.Split(',',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries).Distinct(StringComparer.OrdinalIgnoreCase).Take(40).ToList(); Result.Licence=licence.Text.Trim(); Result.Attribution=attribution.Text.Trim(); Result.IsFavourite=favourite.IsChecked==true; DialogResult=true;
    }
}
