namespace NeoTree.Core.Scanning;

/// <summary>Tunables for one scan run.</summary>
public sealed class ScanOptions
{
    /// <summary>Worker thread count; default scales with cores, clamped to a sane range.</summary>
    public int Threads { get; init; } = Math.Clamp(Environment.ProcessorCount, 4, 32);

    /// <summary>Whether to descend into directory links (symlinks and junctions); off avoids cycles.</summary>
    public bool FollowLinks { get; init; }

    /// <summary>Cluster size in bytes used to estimate on-disk allocation per file.</summary>
    public long ClusterSize { get; init; } = 4096;
}

/// <summary>Live counters delivered to the progress callback while scanning.</summary>
/// <param name="Files">Regular files enumerated so far.</param>
/// <param name="Folders">Subfolders enumerated so far.</param>
/// <param name="Bytes">Logical bytes summed so far.</param>
/// <param name="Denied">Folders skipped due to access denial.</param>
/// <param name="CurrentPath">Path currently being traversed, for the status line.</param>
/// <param name="Elapsed">Wall time since the scan started.</param>
public readonly record struct ScanProgress(long Files, long Folders, long Bytes, long Denied, string CurrentPath, TimeSpan Elapsed);

/// <summary>Outcome of a finished or cancelled scan.</summary>
public sealed class ScanResult
{
    /// <summary>Root of the scanned tree; totals are aggregated, treemap/tree/table all read this.</summary>
    public required DirNode Root { get; init; }

    /// <summary>Total wall time of the run.</summary>
    public TimeSpan Elapsed { get; init; }

    /// <summary>When the scan ran.</summary>
    public DateTime ScannedAtUtc { get; init; } = DateTime.UtcNow;

    /// <summary>True when the run was stopped early; results are partial.</summary>
    public bool Cancelled { get; init; }

    /// <summary>Folders that could not be read for lack of permission.</summary>
    public long DeniedFolders { get; init; }
}
