using System.Windows;
using System.Windows.Media;

namespace WorldForge.App;

/// <summary>Starts the editor; a project folder or project.json given as the first argument is opened.</summary>
public sealed class App : Application
{
    [STAThread]
    public static void Main(string[] args)
    {
        var app = new App();
        // The dialogs read the Accent and Muted brushes by key from Application.Current.Resources,
        // so these keys are added before any window is built.
        app.Resources["Accent"] = new SolidColorBrush(Color.FromRgb(49, 215, 229));
        app.Resources["Muted"] = new SolidColorBrush(Color.FromRgb(138, 155, 176));
        app.Resources["Text"] = new SolidColorBrush(Color.FromRgb(234, 246, 255));
        app.Resources["Card"] = new SolidColorBrush(Color.FromRgb(18, 31, 50));
        app.Resources["Border"] = new SolidColorBrush(Color.FromRgb(38, 67, 101));
        // With no argument FirstOrDefault passes null, and the window starts without a project.
        app.Run(new MainWindow(args.FirstOrDefault()));
    }
}
