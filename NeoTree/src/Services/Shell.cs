using System.Diagnostics;

namespace NeoTree.Services;

/// <summary>Explorer und die verknüpften Programme von Windows.</summary>
public static class Shell
{
    /// <summary>Öffnet den Explorer mit dem Element markiert.</summary>
    public static void Reveal(string path) => Process.Start("explorer.exe", $"/select,\"{path}\"")?.Dispose();

    /// <summary>Öffnet Datei, Ordner oder Web-Adresse mit dem dafür verknüpften Programm.</summary>
    public static void Open(string path) => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
}
