using System.Windows;
using NeoTree.Services;

namespace NeoTree.Dialogs;

/// <summary>Programmname, Version und wo die Einstellungen liegen.</summary>
public static class AboutDialog
{
    public static void Show(Window owner)
    {
        // Root is read first: IsPortable is only set once Root has been determined.
        string root = AppPaths.Root;
        string where = AppPaths.IsPortable ? "portabel, neben dem Programm" : "im Benutzerprofil";
        MessageDialog.Show(owner, "Über NeoTree",
            $"NeoTree {UpdateService.LocalVersion}\nSpeicherplatz-Analyse für Windows\n\nDatenordner ({where}):\n{root}",
            MessageBoxButton.OK, DialogIcon.Information);
    }
}
