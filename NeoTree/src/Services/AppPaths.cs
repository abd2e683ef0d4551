/*
 * Chooses the data folder and keeps the user settings there as JSON. The folder is fixed on the
 * first read of Root. It is the folder next to the program if a probe file can be written there,
 * and otherwise a folder under the user's application data. AppSettings reads and writes its file
 * through SettingsFile. Load falls back to defaults on any problem, and Save and AddRecent discard
 * write errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace NeoTree.Services;

/// <summary>
/// Der Datenordner: neben dem Programm, wenn dort geschrieben werden darf (portabel),
/// sonst im Anwendungsdatenordner des Benutzers.
/// </summary>
public static class AppPaths
{
    /// <summary>
    /// Lazy&lt;T&gt; with its default mode runs DetermineRoot once, on the first read of Root, even
    /// when several threads read Root at the same time.
    /// </summary>
    static readonly Lazy<string> LazyRoot = new(DetermineRoot);

    public static string Root => LazyRoot.Value;
    /// <summary>
    /// Set only inside DetermineRoot, so it reads false until Root or SettingsFile has been read at
    /// least once.
    /// </summary>
    public static bool IsPortable { get; private set; }
    public static string SettingsFile => Path.Combine(Root, "einstellungen.json");

    static string Ensure(string dir)
    {
        // Errors are discarded, so the folder may still be missing; later writes into it then fail
        // inside Save, which ignores them too.
        try { Directory.CreateDirectory(dir); } catch { }
        return dir;
    }

    static string DetermineRoot()
    {
        string portable = Path.Combine(AppContext.BaseDirectory, "NeoTree-Daten");
        // CanWrite creates the folder itself, so this check leaves the portable folder behind
        // whenever it succeeds.
        if (CanWrite(portable))
        {
            IsPortable = true;
            return portable;
        }
        // The fallback is not write-tested; it is returned even if Ensure could not create it.
        string roaming = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NeoTree");
        Ensure(roaming);
        return roaming;
    }

    static bool CanWrite(string dir)
    {
        try
        {
            // Creating the directory can succeed where file writes are still refused, so a real
            // file write is the test. A failure in any of the three steps, including the delete,
            // counts as not writable.
            Directory.CreateDirectory(dir);
            string probe = Path.Combine(dir, ".schreibtest");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            return true;
        }
        catch
        {
            return false;
        }
    }
}

public sealed class AppSettings
{
    public string Theme { get; set; } = "Neon";
    public List<string> RecentFolders { get; set; } = new();
    public bool ShowFilesInTree { get; set; } = true;
    public double TreeWidth { get; set; } = 560;
    /// <summary>
    /// NaN marks "no saved position"; the AllowNamedFloatingPointLiterals option in Json lets NaN
    /// round-trip as "NaN" instead of throwing on serialization.
    /// </summary>
    public double WindowLeft { get; set; } = double.NaN;
    public double WindowTop { get; set; } = double.NaN;
    public double WindowWidth { get; set; } = 1280;
    public double WindowHeight { get; set; } = 800;
    public bool WindowMaximized { get; set; }
    /// <summary>Zugewiesene statt belegter Platz – die Wahl bleibt über den Programmstart hinaus.</summary>
    public bool ShowAllocated { get; set; }

    static string FilePath => AppPaths.SettingsFile;

    /// Liest die Einstellungen; fehlt die Datei oder ist sie unlesbar, gelten die Standardwerte.
    public static AppSettings Load()
    {
        try
        {
            // A file holding the JSON literal null deserializes to null and is replaced by
            // defaults; malformed JSON or read errors land in the catch and also give defaults.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Json) ?? new AppSettings();
        }
        catch { }
        return new AppSettings();
    }

    public void Save()
    {
        // Serialization or write errors are swallowed, so the caller never learns whether the
        // settings reached disk.
        try { File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json)); } catch { }
    }

    public void AddRecent(string path)
    {
        // Matching ignores case, so re-adding moves an entry to the front: ["C:\A", "D:\B"] plus
        // "c:\a" gives ["c:\a", "D:\B"].
        RecentFolders.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        RecentFolders.Insert(0, path);
        // Keeps at most eight entries; with nine after the insert, the single oldest at index 8 is
        // dropped.
        if (RecentFolders.Count > 8) RecentFolders.RemoveRange(8, RecentFolders.Count - 8);
        Save();
    }

    static readonly JsonSerializerOptions Json =
        new() { WriteIndented = true, NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals, Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } };
}
