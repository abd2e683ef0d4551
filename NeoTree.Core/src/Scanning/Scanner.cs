using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Enumeration;

namespace NeoTree.Core.Scanning;

/// <summary>
/// Parallel directory walker. Workers pop directories from a shared stack, read the entries with a
/// single Win32 FindFirstFile/FindNextFile loop (FileSystemEnumerable), wrap direct sub-directories
/// as child nodes (pushed for other workers) and keep the files inline. All sizes are raw bytes.
///
/// Scan is a BLOCKING call: it returns once the tree has been fully walked (or cancelled). Any UI
/// must call it from a background thread - never on the UI/dispatcher thread.
///
/// Live counters are plain fields read back with Interlocked.Read while workers are still running,
/// so a snapshot is only a partial total. The final aggregation only runs once every worker has
/// finished.
/// </summary>
public sealed class Scanner
{
    private readonly ScanOptions _options;
    private long _files;
    private long _folders;
    private long _bytes;
    private long _denied;
    private int  _pending;
    private volatile string _current = "";

    public Scanner(ScanOptions? options = null)
    {
        _options = options ?? new ScanOptions();
    }

    public ScanResult Scan(string rootPath, IProgress<ScanProgress>? progress = null,
        CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        var rootFull = Path.GetFullPath(rootPath);
        var root = new DirNode(rootFull, null);

        var work = new ConcurrentStack<(DirNode node, string path)>();
        // Start the counter at one for the root. A folder's children are counted before its own
        // decrement, so zero means every folder has been read.
        _pending = 1;
        // A rescan on the same instance starts its counts at zero.
        _files = _folders = _bytes = _denied = 0;
        work.Push((root, rootFull));

        // Used only to wake idle workers. Waits time out, so a missed release just delays a worker
        // by up to 50 ms.
        using var signal = new SemaphoreSlim(1, int.MaxValue);
        using var done = new ManualResetEventSlim(false);
        var cancelled = false;

        var workers = Enumerable.Range(0, Math.Max(1, _options.Threads)).Select(i =>
            new Thread(() =>
            {
                while (!done.IsSet)
                {
                    // Setting done stops the other workers and the progress loop. The partial tree
                    // is still aggregated and returned with Cancelled set.
                    if (ct.IsCancellationRequested) { cancelled = true; done.Set(); break; }
                    if (!work.TryPop(out var item))
                    {
                        // The short timeout makes an idle worker recheck done and cancellation
                        // even if nothing releases it.
                        try { signal.Wait(50, CancellationToken.None); } catch (ObjectDisposedException) { break; }
                        continue;
                    }

                    var made = ScanDirectory(item.node, item.path, work);
                    if (made > 0)
                    {
                        // This wakes at most one worker per pushed folder, capped at the thread
                        // count. A full semaphore is ignored because the release is only a hint.
                        try { signal.Release(Math.Min(made, _options.Threads)); }
                        catch (SemaphoreFullException) { }
                        catch (ObjectDisposedException) { }
                    }
                    // This runs after the children were counted and pushed, so the count cannot
                    // reach zero while work is still queued.
                    if (Interlocked.Decrement(ref _pending) == 0) done.Set();
                }
            })
            { IsBackground = true, Name = "NeoTree-Scan-" + i }).ToList();

        foreach (var t in workers) t.Start();

        // Live feed while the workers run.
        while (!done.Wait(progress == null ? 500 : 120))
            progress?.Report(Snapshot(sw));

        // Aggregate must wait until every worker has stopped writing to nodes.
        foreach (var t in workers) t.Join();
        progress?.Report(Snapshot(sw));

        root.Aggregate();
        return new ScanResult { Root = root, Elapsed = sw.Elapsed, Cancelled = cancelled, DeniedFolders = _denied };
    }

    private ScanProgress Snapshot(Stopwatch sw) => new(
        Interlocked.Read(ref _files), Interlocked.Read(ref _folders),
        Interlocked.Read(ref _bytes), Interlocked.Read(ref _denied), _current, sw.Elapsed);

    /// <summary>
    /// Reads one directory in a single FindFirstFile/FindNextFile loop. Sub-directories are added as
    /// child nodes and pushed onto the shared stack for any worker to pick up; files are kept on the node.
    /// </summary>
    /// <returns>How many work items were pushed - the caller uses that to wake sleeping workers.</returns>
    private int ScanDirectory(DirNode node, string path, ConcurrentStack<(DirNode, string)> work)
    {
        // Display only: it holds whichever path a worker started last.
        _current = path;
        var files = new List<FileEntry>();
        long size = 0;
        var pushed = 0;

        try
        {
            foreach (var e in new FileSystemEnumerable<Entry>(
                path,
                static (ref FileSystemEntry fe) => new Entry(
                    fe.FileName.ToString(), fe.IsDirectory,
                    (fe.Attributes & FileAttributes.ReparsePoint) != 0,
                    fe.IsDirectory ? 0L : fe.Length,
                    fe.LastWriteTimeUtc.UtcTicks),
                EnumOptions))
            {
                if (e.IsDir)
                {
                    var child = node.AddChild(e.Name);
                    Interlocked.Increment(ref _folders);

                    // Reparse points (junctions / mount points) are only descended into with FollowLinks
                    // on. Otherwise they are still shown, just not walked, which also keeps the walk from
                    // recursing through a junction loop.
                    if (e.IsLink && !_options.FollowLinks) { child.IsLink = true; continue; }

                    // Count the child before pushing it, so no worker can drive the counter to
                    // zero while the child sits on the stack.
                    Interlocked.Increment(ref _pending);
                    work.Push((child, Path.Combine(path, e.Name)));
                    pushed++;
                }
                else
                {
                    // "Size on disk": the file's data occupies whole clusters.
                    long clustered = e.Size == 0 ? 0
                        : (e.Size + _options.ClusterSize - 1) / _options.ClusterSize * _options.ClusterSize;
                    // With a 4096-byte cluster, a 1-byte file occupies 4096 bytes, a 4097-byte
                    // file 8192, and an empty file 0.
                    files.Add(new FileEntry(e.Name, e.Size, clustered, e.Ticks));
                    size += e.Size;
                }
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            // Entries read before the failure are kept, and sub-folders already pushed are still
            // walked.
            node.AccessDenied = true;
            Interlocked.Increment(ref _denied);
        }

        node.Files = files.ToArray();
        node.OwnFilesSize = size;

        Interlocked.Add(ref _files, files.Count);
        Interlocked.Add(ref _bytes, size);
        // Every ancestor gets the running totals, so parents show growing sizes before Aggregate
        // runs.
        for (var n = node; n != null; n = n.Parent)
            n.AddLive(size, files.Count);

        return pushed;
    }

    // No wildcard filtering and no DirectoryInfo allocation - this enumeration happens once per folder
    // and is the innermost hot loop of a scan.
    private static readonly EnumerationOptions EnumOptions = new()
    {
        RecurseSubdirectories = false,
        IgnoreInaccessible = false,          // the exception is what reports the folder as access denied
        AttributesToSkip = FileAttributes.None,
        ReturnSpecialDirectories = false,
        BufferSize = 64 * 1024
    };

    private readonly struct Entry
    {
        public readonly string Name;
        public readonly bool IsDir;
        public readonly bool IsLink;
        public readonly long Size;
        public readonly long Ticks;

        public Entry(string name, bool isDir, bool isLink, long size, long ticks)
        {
            Name = name; IsDir = isDir; IsLink = isLink; Size = size; Ticks = ticks;
        }
    }
}
