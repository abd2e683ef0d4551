/*
 * Defines a treemap layout rectangle and the item that fills it. Size, name and category come from
 * the file when one is set, and otherwise from the directory.
 */
using NeoTree.Core.Scanning;

namespace NeoTree.Core.Treemap;

/// <summary>Eine Rechteckfläche.</summary>
public record struct RectD(double X, double Y, double Width, double Height)
{
    public double Area => Width * Height;
    /// <summary>
    /// Width and height clamp at zero, so width 3 deflated by 2 gives 0, while X still shifts by 2.
    /// </summary>
    public RectD Deflate(double d) => new(X + d, Y + d, Math.Max(0, Width - 2 * d), Math.Max(0, Height - 2 * d));
    /// <summary>
    /// The right and bottom edges are excluded, so a point on an edge shared by two adjacent
    /// rectangles hits only one of them.
    /// </summary>
    public bool Contains(double x, double y) => x >= X && y >= Y && x < X + Width && y < Y + Height;
}

/// <summary>Ein Element im Layout: Ordner (Blatt oder in den Ansichtsgrenzen geschlossener Block) oder Datei.</summary>
public sealed record TreemapItem(RectD Rect, DirNode Dir, FileEntry? File, int Depth)
{
    public bool IsFile => File is not null;
    public long Size => File?.Size ?? Dir.Size;
    public string Name => File?.Name ?? Dir.Name;
    /// <summary>
    /// Directory items always get Sonstige.
    /// </summary>
    public FileCategory Category => File is { } f ? FileCategories.Of(f.Extension) : FileCategory.Sonstige;
}
