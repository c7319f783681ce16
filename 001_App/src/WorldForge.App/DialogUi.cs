using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using WorldForge.Core;

namespace WorldForge.App;

/// <summary>The shared look and building blocks of the editor's dialogs.</summary>
public static class DialogUi
{
    /// <summary>
    /// Dialogs stay out of the taskbar and can be resized by a grip.
    /// </summary>
    public static void Prepare(Window window)
    {
        window.ShowInTaskbar = false;
        window.ResizeMode = ResizeMode.CanResizeWithGrip;
        window.FontSize = 13;
    }

    /// <summary>A deep copy, so a dialog edits its own copy until it is saved.</summary>
    public static T Clone<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, ProjectJson.Options), ProjectJson.Options)!;

    public static Button Button(string text, RoutedEventHandler handler)
    {
        var button = new Button { Content = text, MinWidth = 90, Margin = new Thickness(4), Padding = new Thickness(10, 4, 10, 4) };
        button.Click += handler;
        return button;
    }

    public static TextBlock Label(string text) => new() { Text = text, TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold, Margin = new Thickness(4, 10, 4, 2) };

    /// <summary>
    /// A single row of equal-width cells. Each child's margin is replaced with a 6-pixel right gap.
    /// </summary>
    public static UniformGrid Row(params UIElement[] children)
    {
        var row = new UniformGrid { Rows = 1 };
        foreach (var child in children)
        {
            if (child is FrameworkElement element) element.Margin = new Thickness(0, 0, 6, 0);
            row.Children.Add(child);
        }
        return row;
    }
}
