using NeoTree.Core.Scanning;

namespace NeoTree.Core.Tests;

/// <summary>A folder tree in the temp folder, scanned with the library's own scanner.</summary>
public abstract class TempTree : IDisposable
{
    protected readonly string Root = Directory.CreateTempSubdirectory("neotree-").FullName;

    public void Dispose() => Directory.Delete(Root, true);

    protected void Write(string relative, int bytes, DateTime? modifiedUtc = null)
    {
        var path = Path.Combine(Root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]);
        if (modifiedUtc is { } m) File.SetLastWriteTimeUtc(path, m);
    }

    protected static ScanResult Scan(string path, CancellationToken ct = default)
        => new Scanner(new ScanOptions { Threads = 2, ClusterSize = 4096 }).Scan(path, null, ct);
}
