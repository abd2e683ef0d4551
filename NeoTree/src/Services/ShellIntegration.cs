using Microsoft.Win32;

namespace NeoTree.Services;

/// <summary>
/// Der Eintrag „Mit NeoTree analysieren“ im Rechtsklick-Menü von Ordnern und Laufwerken, nur für
/// den angemeldeten Benutzer (HKCU, ohne Adminrechte).
/// </summary>
public static class ShellIntegration
{
    private static readonly string[] Keys = [@"Software\Classes\Directory\shell\NeoTree", @"Software\Classes\Drive\shell\NeoTree"];

    private static string ExePath => Environment.ProcessPath ?? "";

    private static string? RegisteredCommand()
    {
        using RegistryKey? command = Registry.CurrentUser.OpenSubKey(Keys[0] + @"\command");
        return command?.GetValue(null) as string;
    }

    public static bool IsRegistered => RegisteredCommand() is not null;

    /// <summary>True when the registered command starts this copy of NeoTree.</summary>
    public static bool PointsToThisExe => RegisteredCommand()?.Contains(ExePath, StringComparison.OrdinalIgnoreCase) == true;

    public static void Register()
    {
        foreach (string key in Keys)
        {
            using RegistryKey entry = Registry.CurrentUser.CreateSubKey(key);
            entry.SetValue(null, "Mit NeoTree analysieren");
            entry.SetValue("Icon", ExePath);
            using RegistryKey command = entry.CreateSubKey("command");
            // %V is the folder or drive that was right-clicked.
            command.SetValue(null, $"\"{ExePath}\" \"%V\"");
        }
    }

    public static void Unregister()
    {
        foreach (string key in Keys)
        {
            Registry.CurrentUser.DeleteSubKeyTree(key, throwOnMissingSubKey: false);
        }
    }
}
