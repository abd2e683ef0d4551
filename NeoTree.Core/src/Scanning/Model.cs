namespace NeoTree.Core.Scanning;

/// <summary>A regular file: name plus recorded and allocated size.</summary>
/// <param name="Name">Bare file name without the directory prefix.</param>
/// <param name="Size">Logical length in bytes (EOF).</param>
/// <param name="Allocated">On-disk allocation in bytes (logical length rounded to clusters).</param>
/// <param name="ModifiedTicks">Last write time as UTC <see cref="DateTime.Ticks"/>.</param>
public readonly record struct FileEntry(string Name, long Size, long Allocated, long ModifiedTicks)
{
    /// <summary>Last write time as a UTC <see cref="DateTime"/>.</summary>
    public DateTime Modified => new(ModifiedTicks, DateTimeKind.Utc);

    /// <summary>Lower-case extension without the dot, empty when there is none.</summary>
    public string Extension
    {
        get
        {
            var dot = Name.LastIndexOf('.');
            // Names starting with their only dot, like ".profile", and names ending in a dot
            // report no extension, while "a.TXT" gives "txt".
            return dot <= 0 || dot >= Name.Length - 1 ? "" : Name[(dot + 1)..].ToLowerInvariant();
        }
    }
}

/// <summary>
/// Folder node of the scanned tree. Rolled totals (<see cref="Size"/>, <see cref="Allocated"/>,
/// <see cref="FileCount"/>, <see cref="FolderCount"/>) are only complete after <see cref="DirNode.Aggregate"/>.
/// </summary>
public sealed class DirNode
{
    /// <summary>
    /// The list stays null until the first subfolder is added, so leaf folders allocate no list.
    /// </summary>
    private List<DirNode>? _children;

    /// <summary>Regular files directly inside this folder.</summary>
    public FileEntry[] Files { get; internal set; } = Array.Empty<FileEntry>();

    /// <summary>Creates a node with its parent link fixed.</summary>
    public DirNode(string name, DirNode? parent)
    {
        Name = name;
        Parent = parent;
    }

    /// <summary>Folder name without the parent path.</summary>
    public string Name { get; }

    /// <summary>Parent folder; <c>null</c> for the scan root.</summary>
    public DirNode? Parent { get; }

    /// <summary>Subfolders of this folder; empty when there are none.</summary>
    public IReadOnlyList<DirNode> Children => _children ?? (IReadOnlyList<DirNode>)Array.Empty<DirNode>();

    /// <summary>Total logical bytes under this folder (complete after Aggregate).</summary>
    public long Size { get; internal set; }

    /// <summary>Total on-disk allocation under this folder (complete after Aggregate).</summary>
    public long Allocated { get; internal set; }

    /// <summary>Regular files under this folder, recursively (complete after Aggregate).</summary>
    public long FileCount { get; internal set; }

    /// <summary>Subfolders under this folder, recursively (complete after Aggregate).</summary>
    public long FolderCount { get; internal set; }

    /// <summary>Newest file write time under this folder as UTC ticks (complete after Aggregate).</summary>
    public long LastModifiedTicks { get; internal set; }

    /// <summary>Bytes seen so far in this folder's own files; readable mid-scan for live display.</summary>
    public long LiveSize => Interlocked.Read(ref _liveSize);

    /// <summary>Files seen so far in this folder; readable mid-scan for live display.</summary>
    public long LiveFiles => Interlocked.Read(ref _liveFiles);

    internal void AddLive(long bytes, long files)
    {
        // Updates are interlocked so concurrent adds are not lost. LiveSize and LiveFiles read the
        // counters with Interlocked.Read to get whole 64-bit values.
        Interlocked.Add(ref _liveSize, bytes);
        Interlocked.Add(ref _liveFiles, files);
    }

    private long _liveSize;
    private long _liveFiles;

    /// <summary>Bytes in this folder's own files only, before rollup.</summary>
    public long OwnFilesSize { get; internal set; }

    /// <summary>True when the folder could not be read (access denied).</summary>
    public bool AccessDenied { get; internal set; }

    /// <summary>True for directory links, whose contents are not descended into.</summary>
    public bool IsLink { get; internal set; }

    /// <summary>Newest file write time under this folder, UTC.</summary>
    public DateTime LastModified => LastModifiedTicks > 0 ? new DateTime(LastModifiedTicks, DateTimeKind.Utc) : default;

    /// <summary>Full path built from ancestor names back to the root path, which is stored absolute.</summary>
    public string FullPath
    {
        get
        {
            // The root's Name is the absolute scan path, so it is returned unchanged.
            if (Parent is null)
                return Name;

            // Names are pushed leaf first, so enumerating the stack yields them nearest the root
            // first. For example, root "/data" with "a" and then "b" below it gives "/data/a/b".
            var stack = new Stack<string>();
            for (var n = this; n.Parent is not null; n = n.Parent)
                stack.Push(n.Name);

            var root = this;
            while (root.Parent is not null)
                root = root.Parent;

            var parts = new string[1 + stack.Count];
            parts[0] = root.Name;
            var i = 1;
            foreach (var part in stack)
                parts[i++] = part;

            return Path.Combine(parts);
        }
    }

    /// <summary>Distance from the scan root in folder hops.</summary>
    public int Depth
    {
        get
        {
            // The parent chain is walked on every call, so cost grows with depth.
            var d = 0;
            for (var n = Parent; n is not null; n = n.Parent)
                d++;
            return d;
        }
    }

    /// <summary>Removes this folder from its parent and subtracts its totals up the chain.</summary>
    public void Detach()
    {
        // The root has no parent, so nothing is changed.
        if (Parent is null)
            return;

        Parent.RemoveChild(this);
        // This relies on this node's totals being aggregated. They are subtracted from every
        // ancestor, with one extra folder taken off for this node itself.
        for (var p = Parent; p is not null; p = p.Parent)
        {
            p.Size -= Size;
            p.Allocated -= Allocated;
            p.FileCount -= FileCount;
            p.FolderCount -= FolderCount + 1;
        }
    }

    /// <summary>Removes a direct file child and subtracts its totals up the chain; true when it existed.</summary>
    public bool RemoveFile(string name)
    {
        // Matching is case-insensitive, and only the first match is removed.
        var idx = Array.FindIndex(Files, f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        if (idx < 0)
            return false;

        var e = Files[idx];
        // A new array is built rather than shifting the existing one in place.
        Files = [.. Files[..idx], .. Files[(idx + 1)..]];
        // Own-files size belongs to this folder alone, while rolled totals are adjusted here and
        // on every ancestor.
        OwnFilesSize -= e.Size;
        for (var p = this; p is not null; p = p.Parent)
        {
            p.Size -= e.Size;
            p.Allocated -= e.Allocated;
            p.FileCount--;
        }

        return true;
    }

    internal DirNode AddChild(string name)
    {
        var child = new DirNode(name, this);
        // Additions to one parent are serialized on the node itself, and the child is created
        // outside the lock.
        lock (this)
            (_children ??= []).Add(child);
        return child;
    }

    internal void RemoveChild(DirNode child)
    {
        // This takes the same lock as AddChild.
        lock (this)
            _children?.Remove(child);
    }

    internal void Aggregate()
    {
        // Nodes are listed parent-before-child, so iterating the reverse pre-order
        // guarantees every child is aggregated before its parent.
        var nodes = Descendants().ToList();
        for (var i = nodes.Count - 1; i >= 0; i--)
            nodes[i].AggregateSelf();
    }

    private void AggregateSelf()
    {
        // Size starts from OwnFilesSize rather than summing Files, while allocation, count and
        // newest time come from Files.
        long size = OwnFilesSize, alloc = 0, files = Files.Length, folders = 0, modified = 0;
        foreach (var f in Files)
        {
            alloc += f.Allocated;
            if (f.ModifiedTicks > modified) modified = f.ModifiedTicks;
        }

        if (_children is not null)
        {
            foreach (var c in _children)
            {
                // Children's totals are read here, so every child must be aggregated first.
                size += c.Size;
                alloc += c.Allocated;
                files += c.FileCount;
                // Each child counts once for itself, plus its own subfolders.
                folders += c.FolderCount + 1;
                if (c.LastModifiedTicks > modified) modified = c.LastModifiedTicks;
            }

            // With sizes final, children and files are both left ordered largest first.
            _children.Sort((a, b) => b.Size.CompareTo(a.Size));
        }

        Array.Sort(Files, (a, b) => b.Size.CompareTo(a.Size));

        Size = size;
        Allocated = alloc;
        FileCount = files;
        FolderCount = folders;
        LastModifiedTicks = modified;
    }

    /// <summary>Pre-order enumeration of this node and all folders under it.</summary>
    public IEnumerable<DirNode> Descendants()
    {
        // An explicit stack avoids deep recursion. Parents come before children, but siblings come
        // out in reverse list order.
        var stack = new Stack<DirNode>();
        stack.Push(this);
        while (stack.Count > 0)
        {
            var n = stack.Pop();
            yield return n;
            foreach (var c in n.Children)
                stack.Push(c);
        }
    }

    /// <summary>Full path for quick inspection in the debugger.</summary>
    public override string ToString() => FullPath;
}
