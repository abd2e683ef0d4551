using System.Windows;
using NeoTree.Services;

namespace NeoTree;

/// <summary>
/// Der Start: das gespeicherte Farbschema laden, dann das Hauptfenster öffnen. Ein Ordner auf der
/// Befehlszeile (so ruft der Explorer-Eintrag auf) wird gescannt, sobald das Fenster steht.
/// </summary>
public partial class App : Application
{
    /// <summary>True while the Dark theme is loaded, false for Neon.</summary>
    public static bool IsDark { get; private set; }

    /// <summary>"Dark" loads the dark theme, any other name the Neon theme.</summary>
    public static void LoadTheme(string name)
    {
        IsDark = name == "Dark";
        ResourceDictionary theme = new() { Source = new Uri($"pack://application:,,,/src/Themes/{(IsDark ? "Dark" : "Neon")}.xaml") };
        // The theme is always the first merged dictionary, so it is replaced in place.
        var dictionaries = Current.Resources.MergedDictionaries;
        if (dictionaries.Count > 0)
        {
            dictionaries[0] = theme;
        }
        else
        {
            dictionaries.Add(theme);
        }
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        LoadTheme(AppSettings.Load().Theme);
        new MainWindow(e.Args.FirstOrDefault()).Show();
    }
}
