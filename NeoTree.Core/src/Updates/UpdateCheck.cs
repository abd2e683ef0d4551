using System.Text.Json;

namespace NeoTree.Core.Updates;

/// <summary>Ein prüfbares Update mit der pro Build individuellen Download-Web-Adresse.</summary>
public sealed record UpdateOffer(
    string Version,
    string Commit,
    string Label,
    string DownloadUrl,
    string Sha256,
    long Size,
    DateTimeOffset? BuiltAt);

/// <summary>
/// Auswertung der Download-Seite (<c>latest.json</c>): neue Programmversion → Angebot mit
/// <c>archive_url</c> (SHA-256 verpflichtend). Eine Version ist NEUER bei höherer Semver-Version;
/// bei gleicher Version, wenn sich der Commit aus dem Manifest von dem im laufenden Build
/// eingebrannten unterscheidet (gleiche Programmversion, anderer Commit = neuer Build).
/// </summary>
public static class UpdateCheck
{
    public const string DefaultUrl = "https://updates.example/download/latest.json";
    public const string ProgramName = "NeoTree";

    /// <summary>Liefert null, wenn das geladene Manifest keinen neueren NeoTree-Build anbietet.</summary>
    public static UpdateOffer? Evaluate(string latestJson, string localInformationalVersion)
    {
        using var doc = JsonDocument.Parse(latestJson);
        var program = FindProgram(doc.RootElement);
        if (program is null) return null;
        var p = program.Value;
        var version = Str(p, "version");                       // "X.Y.Z"
        var commit = Str(p, "commit");                         // "<sha>.<run>"
        if (version.Length == 0 || !p.TryGetProperty("files", out var files)
            || !files.TryGetProperty("exe", out var exe)) return null;
        // Lowercased so later hash comparison does not depend on the manifest's letter case.
        string sha256 = Str(exe, "sha256").ToLowerInvariant();
        string archive = Str(exe, "archive_url");
        // archive_url takes precedence; url is only the fallback.
        if (archive.Length == 0) archive = Str(exe, "url");
        // Offers need a 64-character hash (SHA-256 is 32 bytes) and an absolute https address.
        if (sha256.Length != 64 || !Uri.TryCreate(archive, UriKind.Absolute, out var archiveUri)
            || archiveUri.Scheme != Uri.UriSchemeHttps) return null;  // ohne verifizierbaren Hash: kein Angebot

        var (localVersion, localCommit) = SplitInformational(localInformationalVersion);
        int cmp = CompareVersions(version, localVersion);
        // At the same version, the build counts as newer only if both commits are known and
        // neither is a prefix of the other. So "e6b790d" and "e6b790d.1234" count as the same
        // build.
        bool newer = cmp > 0
            || (cmp == 0 && localCommit.Length > 0 && commit.Length > 0
                && !commit.StartsWith(localCommit, StringComparison.OrdinalIgnoreCase)
                && !localCommit.StartsWith(commit, StringComparison.OrdinalIgnoreCase));
        if (!newer) return null;

        // A missing or non-integer size becomes 0.
        long size = exe.TryGetProperty("size", out var sz) && sz.TryGetInt64(out var n) ? n : 0;
        DateTimeOffset? built = DateTimeOffset.TryParse(Str(p, "built_at"), out var b) ? b : null;
        string label = Str(p, "version_label");                 // "1.1.0 (e6b790d, neue Icons)"
        if (label.Length == 0) label = version;
        // Bei gleicher Programmversion den Commit ins Label aufnehmen, da der Vergleich über ihn lief;
        // bei gleichem Quellstand (nur ein anderer Build-Lauf) bleibt das Label aus dem Manifest.
        if (cmp == 0 && commit.Length >= 7)
        {
            var c = SourceCommit(commit);
            label = c is not null && c.Length >= 7 && string.Equals(c, SourceCommit(localCommit), StringComparison.OrdinalIgnoreCase)
                ? label : $"{version} ({commit[..7]})";
        }
        return new UpdateOffer(version, commit, label, archive, sha256, size, built);
    }

    private static JsonElement? FindProgram(JsonElement root)
    {
        // "programs" may be an array of objects matched by "name" ignoring case, or an object
        // keyed by the exact program name.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("programs", out var programs)) return null;
        if (programs.ValueKind == JsonValueKind.Array)
        {
            foreach (var e in programs.EnumerateArray())
                if (string.Equals(Str(e, "name"), ProgramName, StringComparison.OrdinalIgnoreCase)) return e;
        }
        else if (programs.ValueKind == JsonValueKind.Object
                 && programs.TryGetProperty(ProgramName, out var byName)) return byName;
        return null;
    }

    /// <summary>„e6b790d.1234" (Manifest-Commit) → „e6b790d"; ohne Punkt unverändert.</summary>
    public static string? SourceCommit(string commit)
    {
        int dot = commit.IndexOf('.');
        return dot < 0 ? commit : commit[..dot];
    }

    /// <summary>„1.4.2+a1b2c3d" → ("1.4.2", "a1b2c3d"); ohne „+" → ("1.4.2", "").</summary>
    public static (string Version, string Commit) SplitInformational(string informational)
    {
        var info = (informational ?? "").Trim();
        int plus = info.IndexOf('+');
        // Only the first '+' splits: "1.2.3+a+b" gives ("1.2.3", "a+b").
        return plus < 0 ? (info, "") : (info[..plus], info[(plus + 1)..]);
    }

    /// <summary>Semver-Vergleich (major.minor.patch; Suffixe „-xyz" sortieren vor dem Kern, lexikalisch).</summary>
    public static int CompareVersions(string a, string b)
    {
        static (int[] Core, string Pre) Parse(string v)
        {
            int dash = v.IndexOf('-');
            string pre = dash < 0 ? "" : v[(dash + 1)..];
            // Non-numeric parts count as 0: "1.x.3" equals "1.0.3".
            var core = (dash < 0 ? v : v[..dash]).Split('.')
                .Select(x => int.TryParse(x, out var n) ? n : 0).ToArray();
            return (core, pre);
        }
        var (ac, ap) = Parse(a.Trim());
        var (bc, bp) = Parse(b.Trim());
        // Missing parts count as 0, so "1.2" equals "1.2.0".
        for (int i = 0; i < Math.Max(ac.Length, bc.Length); i++)
        {
            int x = i < ac.Length ? ac[i] : 0, y = i < bc.Length ? bc[i] : 0;
            if (x != y) return x.CompareTo(y);
        }
        // A version without a suffix outranks one with it: "1.2.0" > "1.2.0-beta".
        if (ap.Length == 0 && bp.Length > 0) return 1;
        if (ap.Length > 0 && bp.Length == 0) return -1;
        // Suffixes compare ordinally, so "rc10" sorts before "rc2".
        return string.CompareOrdinal(ap, bp);
    }

    /// <summary>
    /// Absent, non-string or non-object values all read as "", so callers test Length instead of
    /// null.
    /// </summary>
    private static string Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? ""
            : "";
}
