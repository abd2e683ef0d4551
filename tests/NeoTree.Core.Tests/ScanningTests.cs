using NeoTree.Core.Scanning;

namespace NeoTree.Core.Tests;

public sealed class ScanningTests : TempTree
{
    [Fact]
    public void Scan_AggregatesTotalsAndOrdersLargestFirst()
    {
        Write("a.txt", 1);
        Write("b.bin", 4097);
        Write("sub/c.jpg", 10_000);
        Write("sub/deep/d", 0);
        Write("small/e.mp3", 100);

        var result = Scan(Root);
        var root = result.Root;

        Assert.False(result.Cancelled);
        Assert.Equal(Path.GetFullPath(Root), root.FullPath);
        Assert.Equal(1 + 4097 + 10_000 + 0 + 100, root.Size);
        // 1 → 4096, 4097 → 8192, 10000 → 12288, 0 → 0, 100 → 4096.
        Assert.Equal(4096 + 8192 + 12288 + 4096, root.Allocated);
        Assert.Equal(5, root.FileCount);
        Assert.Equal(3, root.FolderCount);
        Assert.Equal(["sub", "small"], root.Children.Select(c => c.Name));
        Assert.Equal(["b.bin", "a.txt"], root.Files.Select(f => f.Name));
        Assert.Equal(Path.Combine(Root, "sub", "deep"), root.Children[0].Children[0].FullPath);
        Assert.Equal(4, root.Descendants().Count());
    }

    [Fact]
    public void Scan_ShowsDirectoryLinkWithoutWalkingIt()
    {
        Write("real/big.bin", 5000);
        Directory.CreateSymbolicLink(Path.Combine(Root, "link"), Path.Combine(Root, "real"));

        var root = Scan(Root).Root;

        var link = Assert.Single(root.Children, c => c.Name == "link");
        Assert.True(link.IsLink);
        Assert.Empty(link.Files);
        Assert.Equal(5000, root.Size);
    }

    [Fact]
    public void Scan_CancelledTokenGivesPartialResult()
    {
        Write("x/y.txt", 10);
        using var cts = new CancellationTokenSource();
        cts.Cancel();

        var result = Scan(Root, cts.Token);

        Assert.True(result.Cancelled);
        Assert.NotNull(result.Root);
    }

    [Fact]
    public void Scan_UnreadableRootIsMarkedDenied()
    {
        var result = Scan(Path.Combine(Root, "missing"));

        Assert.True(result.Root.AccessDenied);
        Assert.Equal(1, result.DeniedFolders);
        Assert.Equal(0, result.Root.Size);

        // A rescan on the same scanner counts from zero again.
        var scanner = new Scanner();
        scanner.Scan(Path.Combine(Root, "missing"));
        Assert.Equal(1, scanner.Scan(Path.Combine(Root, "missing")).DeniedFolders);
    }

    [Fact]
    public void DetachAndRemoveFile_PatchTotalsUpTheChain()
    {
        Write("a/b/one.bin", 100);
        Write("a/b/two.bin", 50);
        Write("a/c/three.bin", 10);
        var root = Scan(Root).Root;
        var a = root.Children[0];
        var b = a.Children.Single(c => c.Name == "b");
        var c = a.Children.Single(c => c.Name == "c");

        Assert.True(b.RemoveFile("ONE.bin"));
        Assert.False(b.RemoveFile("one.bin"));
        Assert.Equal(50, b.Size);
        Assert.Equal(60, root.Size);
        Assert.Equal(2, root.FileCount);
        Assert.Equal(4096 * 2, root.Allocated);

        c.Detach();
        Assert.Equal(["b"], a.Children.Select(n => n.Name));
        Assert.Equal(50, root.Size);
        Assert.Equal(1, root.FileCount);
        Assert.Equal(2, root.FolderCount);

        root.Detach();
        Assert.Equal(50, root.Size);
    }

    [Fact]
    public void FileEntry_ExtensionAndCategories()
    {
        Assert.Equal("txt", new FileEntry("a.TXT", 0, 0, 0).Extension);
        Assert.Equal("", new FileEntry(".profile", 0, 0, 0).Extension);
        Assert.Equal("", new FileEntry("name.", 0, 0, 0).Extension);

        Assert.Equal(FileCategory.Bilder, FileCategories.Of("jpg"));
        Assert.Equal(FileCategory.Code, FileCategories.Of("ts"));
        Assert.Equal(FileCategory.Sonstige, FileCategories.Of("JPG"));
        Assert.Equal(FileCategory.Sonstige, FileCategories.Of(""));
        Assert.Equal("Archive & Abbilder", FileCategories.Label(FileCategory.Archive));
        Assert.Equal("Sonstige", FileCategories.Label(FileCategory.Sonstige));
    }

    [Fact]
    public void Format_SizeAndCount()
    {
        Assert.Equal("0 B", Format.Size(0));
        Assert.Equal("512 B", Format.Size(512));
        Assert.Equal("1,5 KB", Format.Size(1536));
        Assert.Equal("2,0 GB", Format.Size(2L << 30));
        Assert.Equal("2048,0 TB", Format.Size(2L << 50));
        Assert.Equal("1.234.567", Format.Count(1234567));
    }

    [Fact]
    public void Statistics_CategoriesExtensionsLargestAndAges()
    {
        var now = DateTime.UtcNow;
        Write("p/a.jpg", 300, now.AddDays(-2));
        Write("p/b.JPG", 200, now.AddMonths(-3));
        Write("c.cs", 400, now.AddMonths(-8));
        Write("q/noext", 50, now.AddYears(-3));
        Write("q/old.zip", 10, now.AddYears(-10));
        var root = Scan(Root).Root;

        var categories = Statistics.Categories(root);
        Assert.Equal([FileCategory.Bilder, FileCategory.Code, FileCategory.Sonstige, FileCategory.Archive], categories.Select(c => c.Category));
        Assert.Equal(new CategoryStat(FileCategory.Bilder, 2, 500), categories[0]);

        var extensions = Statistics.Extensions(root, 3);
        Assert.Equal([new ExtensionStat("jpg", 2, 500, FileCategory.Bilder), new ExtensionStat("cs", 1, 400, FileCategory.Code),
            new ExtensionStat("", 1, 50, FileCategory.Sonstige)], extensions);

        var largest = Statistics.LargestFiles(root, 2);
        Assert.Equal(["c.cs", "a.jpg"], largest.Select(f => f.Name));
        Assert.Equal(Path.Combine(Root, "p", "a.jpg"), largest[1].Path);
        Assert.Equal(300, largest[1].Size);
        Assert.Empty(Statistics.LargestFiles(root, 0));

        var ages = Statistics.Ages(root, now);
        Assert.Equal(6, ages.Count);
        Assert.Equal([1, 1, 1, 0, 1, 1], ages.Select(a => a.Count));
        Assert.Equal([300, 200, 400, 0, 50, 10], ages.Select(a => a.Size));
    }

    [Fact]
    public void Statistics_ExportCsvListsFoldersToDepthAndQuotes()
    {
        Write("big/x;y/f.bin", 900);
        Write("big/x;y/z/g.bin", 1);
        Write("small/s.bin", 5);
        var root = Scan(Root).Root;

        var lines = Statistics.ExportCsv(root, int.MaxValue).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal("Pfad;Größe (Bytes);Belegt (Bytes);Dateien;Ordner;Geändert", lines[0]);
        Assert.Equal(6, lines.Length);
        Assert.StartsWith($"{root.FullPath};906;12288;3;4;", lines[1]);
        Assert.StartsWith(Path.Combine(Root, "big") + ";901;", lines[2]);
        Assert.StartsWith("\"" + Path.Combine(Root, "big", "x;y") + "\";901;8192;2;1;", lines[3]);
        Assert.StartsWith(Path.Combine(Root, "small") + ";5;", lines[5]);

        Assert.Equal(4, Statistics.ExportCsv(root, 1).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries).Length);
    }
}
