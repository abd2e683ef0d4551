using System.Globalization;
using System.Text;

namespace NeoTree.Core.Scanning;

/// <summary>
/// Evaluations over all files under a folder, recursively: the side tabs and the CSV export read
/// them.
/// </summary>
public static class Statistics
{
    /// <summary>Every file under the folder together with the folder that holds it.</summary>
    static IEnumerable<(DirNode Dir, FileEntry File)> AllFiles(DirNode dir)
        => dir.Descendants().SelectMany(d => d.Files.Select(f => (d, f)));

    /// <summary>The categories that have files, largest size first.</summary>
    public static List<CategoryStat> Categories(DirNode dir)
        => AllFiles(dir)
            .GroupBy(x => FileCategories.Of(x.File.Extension))
            .Select(g => new CategoryStat(g.Key, g.LongCount(), g.Sum(x => x.File.Size)))
            .OrderByDescending(s => s.Size)
            .ToList();

    /// <summary>The <paramref name="top"/> largest extensions ("" for none), largest size first.</summary>
    public static List<ExtensionStat> Extensions(DirNode dir, int top)
        => AllFiles(dir)
            .GroupBy(x => x.File.Extension)
            .Select(g => new ExtensionStat(g.Key, g.LongCount(), g.Sum(x => x.File.Size), FileCategories.Of(g.Key)))
            .OrderByDescending(s => s.Size)
            .Take(top)
            .ToList();

    /// <summary>The <paramref name="count"/> largest files, largest first.</summary>
    public static List<LargeFile> LargestFiles(DirNode dir, int count)
    {
        // A min-heap of the best so far keeps memory at count entries, however many files there are.
        var heap = new PriorityQueue<(DirNode Dir, FileEntry File), long>();
        foreach (var x in AllFiles(dir))
        {
            if (heap.Count < count)
                heap.Enqueue(x, x.File.Size);
            else if (count > 0 && x.File.Size > heap.Peek().File.Size)
                heap.EnqueueDequeue(x, x.File.Size);
        }

        var result = new List<LargeFile>(heap.Count);
        while (heap.TryDequeue(out var x, out _))
            result.Add(new LargeFile(Path.Combine(x.Dir.FullPath, x.File.Name), x.File.Name, x.File.Size, x.File.Modified));
        result.Reverse();
        return result;
    }

    /// <summary>
    /// Files by the age of their last write, newest bucket first. All six buckets are always
    /// returned, so each keeps its place and colour.
    /// </summary>
    public static List<AgeBucket> Ages(DirNode dir, DateTime nowUtc)
    {
        (string Label, DateTime Since)[] buckets =
        [
            ("Bis 1 Monat", nowUtc.AddMonths(-1)),
            ("1–6 Monate", nowUtc.AddMonths(-6)),
            ("6–12 Monate", nowUtc.AddYears(-1)),
            ("1–2 Jahre", nowUtc.AddYears(-2)),
            ("2–5 Jahre", nowUtc.AddYears(-5)),
            ("Älter als 5 Jahre", DateTime.MinValue),
        ];
        var counts = new long[buckets.Length];
        var sizes = new long[buckets.Length];
        foreach (var (_, file) in AllFiles(dir))
        {
            var i = Array.FindIndex(buckets, b => file.Modified >= b.Since);
            counts[i]++;
            sizes[i] += file.Size;
        }

        return buckets.Select((b, i) => new AgeBucket(b.Label, counts[i], sizes[i])).ToList();
    }

    /// <summary>
    /// One line per folder from <paramref name="dir"/> down to <paramref name="maxDepth"/> levels
    /// below it, in tree order, separated by semicolons.
    /// </summary>
    public static string ExportCsv(DirNode dir, int maxDepth)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Pfad;Größe (Bytes);Belegt (Bytes);Dateien;Ordner;Geändert");
        var stack = new Stack<(DirNode Node, int Level)>();
        stack.Push((dir, 0));
        while (stack.Count > 0)
        {
            var (node, level) = stack.Pop();
            var modified = node.LastModifiedTicks > 0
                ? node.LastModified.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture)
                : "";
            sb.AppendLine(string.Join(';', Field(node.FullPath), node.Size, node.Allocated, node.FileCount, node.FolderCount, modified));
            if (level >= maxDepth)
                continue;
            // Pushed in reverse so the largest child comes out first, as in the tree.
            for (var i = node.Children.Count - 1; i >= 0; i--)
                stack.Push((node.Children[i], level + 1));
        }

        return sb.ToString();
    }

    static string Field(string s)
        => s.IndexOfAny([';', '"', '\r', '\n']) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
}
