using System.Windows;
using System.Windows.Controls;

namespace NeoTree.Views;

/// <summary>
/// Knopf der Werkzeugleiste: das Symbol ist der Inhalt, die Beschriftung steht daneben (siehe
/// den Stil in App.xaml).
/// </summary>
public sealed class ToolButton : Button
{
    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(ToolButton));

    public string? Label
    {
        get => (string?)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }
}
