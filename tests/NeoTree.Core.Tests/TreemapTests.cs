using NeoTree.Core.Scanning;
using NeoTree.Core.Treemap;

namespace NeoTree.Core.Tests;

public sealed class TreemapTests : TempTree
{
    [Fact]
    public void Layout_GrowsRowsWhileTheyGetSquarer()
    {
        var rects = Squarify.Layout([6, 6, 12], new RectD(0, 0, 6, 4));

        Assert.Equal([new RectD(0, 0, 3, 2), new RectD(0, 2, 3, 2), new RectD(3, 0, 3, 4)], rects);
    }

    [Fact]
    public void Layout_EmptyOrZeroInputGivesDefaultRects()
    {
        Assert.Empty(Squarify.Layout([], new RectD(0, 0, 10, 10)));
        Assert.Equal([default, default], Squarify.Layout([0, 0], new RectD(0, 0, 10, 10)));
        Assert.Equal([default], Squarify.Layout([5], new RectD(0, 0, 0, 10)));
    }

    [Fact]
    public void Build_NestsFoldersBelowHeaderAndDropsTinyCells()
    {
        Write("a.png", 3000);
        Write("sub/b.bin", 1000);
        Write("tiny.txt", 1);
        var root = Scan(Root).Root;
        var bounds = new RectD(0, 0, 200, 100);

        var items = Squarify.Build(root, bounds, minSide: 3, padding: 2, header: 14);

        Assert.Equal(new TreemapItem(bounds, root, null, 0), items[0]);
        Assert.False(items[0].IsFile);
        Assert.Equal(["a.png", "sub", "b.bin"], items.Skip(1).Select(i => i.Name));
        var file = items[1];
        Assert.True(file.IsFile);
        Assert.Same(root, file.Dir);
        Assert.Equal(FileCategory.Bilder, file.Category);
        // The header strip of 14 below the padding of 2 stays free.
        Assert.All(items.Skip(1), i => Assert.True(i.Rect.Y >= 16));
        Assert.Equal(3000.0 / 1000, file.Rect.Area / items[2].Rect.Area, 2);
        Assert.Equal(2, items[3].Depth);

        Assert.Equal(2, Squarify.Build(root, bounds, maxItems: 2).Count);
    }

    [Fact]
    public void RectD_DeflateClampsAndContainsIsHalfOpen()
    {
        Assert.Equal(new RectD(6, 6, 0, 8), new RectD(0, 0, 10, 20).Deflate(6));
        var r = new RectD(0, 0, 10, 10);
        Assert.True(r.Contains(0, 0));
        Assert.False(r.Contains(10, 5));
    }
}
