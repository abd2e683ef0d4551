/*
 * Turns a scanned folder tree into nested treemap rectangles. Build walks folders breadth-first
 * from the root and emits each folder's rectangle. It then trims that rectangle for padding and an
 * optional header, and passes the folder's nonzero subfolders and files, largest first, to Layout.
 * Layout cuts the space into rows, using Worst to score each row's aspect ratio. Subfolder cells
 * are queued for the same treatment, file cells are emitted at once with their owning folder, and
 * maxItems can end the whole walk early.
 */
namespace NeoTree.Core.Treemap;

using NeoTree.Core.Scanning;

/// <summary>
/// Bruls–Huijsen–van Wijk squarified treemap layout: rows are grown while their worst aspect ratio improves,
/// producing near-square cells instead of long slivers, which keeps even thousands of children legible.
/// </summary>
public static class Squarify
{
    /// <summary>Lays weights (need not be normalized) out inside bounds; one rect per weight, in order.</summary>
    public static RectD[] Layout(IReadOnlyList<double> weights, RectD bounds)
    {
        var result = new RectD[weights.Count];
        var sum = weights.Sum();
        // With no weights, a nonpositive total or zero-area bounds, every rectangle stays at its
        // default value.
        if (weights.Count == 0 || sum <= 0 || bounds.Area <= 0)
            return result;

        // Rescales so the areas add up to the bounds area; negative weights become zero area.
        var scale = bounds.Area / sum;
        var areas = weights.Select(w => Math.Max(0, w) * scale).ToArray();
        var rect = bounds;
        for (var i = 0; i < areas.Length;)
        {
            var shortest = Math.Min(rect.Width, rect.Height);
            if (shortest <= 0)
                break;

            var j = i;
            var rowSum = 0.0;
            // The first item always joins the row; each later item joins only while the row's
            // worst ratio does not grow. Example: in 6x4 bounds with areas 6,6,4 the shortest side
            // is 4, [6] scores 2.67, [6,6] scores 1.5 and [6,6,4] scores 4, so the row holds the
            // two 6s.
            var worst = double.MaxValue;
            for (; j < areas.Length; j++)
            {
                var s = rowSum + areas[j];
                var w = Worst(areas, i, j + 1, s, shortest);
                if (j > i && w > worst)
                    break;

                worst = w;
                rowSum = s;
            }

            // Row thickness is its area over the shortest side; in the example 12/4 = 3, so each 6
            // becomes a cell 2 long.
            var thickness = rowSum / shortest;
            var offset = 0.0;
            // When the rectangle is at least as wide as tall, the row is a column on the left edge
            // with cells stacked downward; otherwise it is a strip along the top.
            var horizontal = rect.Width >= rect.Height;
            for (var k = i; k < j; k++)
            {
                var length = thickness > 0 ? areas[k] / thickness : 0;
                result[k] = horizontal
                    ? new RectD(rect.X, rect.Y + offset, thickness, length)
                    : new RectD(rect.X + offset, rect.Y, length, thickness);
                offset += length;
            }

            // The leftover space shrinks by the row thickness, clamped at zero; once a side
            // reaches zero the loop ends and the remaining rectangles keep their defaults.
            rect = horizontal
                ? new RectD(rect.X + thickness, rect.Y, Math.Max(0, rect.Width - thickness), rect.Height)
                : new RectD(rect.X, rect.Y + thickness, rect.Width, Math.Max(0, rect.Height - thickness));
            i = j;
        }

        return result;
    }

    private static double Worst(double[] areas, int from, int to, double sum, double side)
    {
        // A zero sum, or a zero item below, scores MaxValue, so such an item can only ever start a
        // row.
        if (sum <= 0)
            return double.MaxValue;

        var max = 0.0;
        var min = double.MaxValue;
        for (var k = from; k < to; k++)
        {
            max = Math.Max(max, areas[k]);
            min = Math.Min(min, areas[k]);
        }

        if (min <= 0)
            return double.MaxValue;

        var side2 = side * side;
        var sum2 = sum * sum;
        // Takes the worse of the largest cell's aspect ratio and the smallest cell's aspect ratio.
        return Math.Max(side2 * max / sum2, sum2 / (side2 * min));
    }

    /// <summary>
    /// Builds the full treemap for a scanned tree by breadth-first layout. <paramref name="minSide"/>
    /// prunes sub-pixel cells, <paramref name="padding"/> draws a border inside every parent, a
    /// <paramref name="header"/> strip is reserved when the parent is tall enough, and
    /// <paramref name="maxItems"/> caps the emitted rectangles so pathological
    /// folders cannot stall the UI.
    /// </summary>
    public static List<TreemapItem> Build(
        DirNode root, RectD bounds, double minSide = 3, int maxItems = 60_000, double padding = 2, double header = 14)
    {
        var items = new List<TreemapItem>();
        var queue = new Queue<(DirNode Node, RectD Bounds, int Depth)>();
        queue.Enqueue((root, bounds, 0));
        while (queue.Count > 0 && items.Count < maxItems)
        {
            var (node, rect, depth) = queue.Dequeue();
            items.Add(new TreemapItem(rect, node, null, depth));

            var inner = rect.Deflate(padding);
            // A header strip is reserved only when the inner area is taller than 2.5 headers and
            // wider than 40.
            if (inner.Height > header * 2.5 && inner.Width > 40)
            {
                inner.Y += header;
                inner.Height -= header;
            }

            if (inner.Width < minSide || inner.Height < minSide)
                continue;

            var kids = new List<(long Size, DirNode? Node, FileEntry? File)>();
            foreach (var child in node.Children)
                if (child.Size > 0) kids.Add((child.Size, child, null));
            foreach (var file in node.Files)
                if (file.Size > 0) kids.Add((file.Size, null, file));
            if (kids.Count == 0)
                continue;

            kids.Sort((a, b) => b.Size.CompareTo(a.Size));

            var minArea = minSide * minSide;
            var total = kids.Sum(c => (double)c.Size);
            var scale = inner.Area / total;
            // Because kids are sorted descending, everything after the first cell below minSide
            // squared is smaller too and is cut; if even the largest is too small, the folder gets
            // no child cells.
            var keep = kids.FindIndex(c => c.Size * scale < minArea);
            if (keep > 0) kids = kids.Take(keep).ToList();
            else if (keep == 0) continue;

            var weights = kids.Select(c => (double)c.Size).ToList();
            // The height is scaled by the kept share so kept cells keep their true area; for
            // example, keeping 75 of 100 bytes in an inner area 100 high leaves 75 high and an
            // empty band below.
            var bounded = inner with { Height = inner.Height * (kids.Sum(c => (double)c.Size) / total) };
            var childRects = Layout(weights, bounded);
            for (var i = 0; i < kids.Count && items.Count < maxItems; i++)
            {
                var r = childRects[i];
                // Cells under one unit on a side are neither emitted nor queued.
                if (r.Width < 1 || r.Height < 1)
                    continue;

                var (_, childNode, childFile) = kids[i];
                if (childNode is not null)
                    queue.Enqueue((childNode, r, depth + 1));
                else
                    items.Add(new TreemapItem(r, node, childFile, depth + 1));
            }
        }

        return items;
    }
}
