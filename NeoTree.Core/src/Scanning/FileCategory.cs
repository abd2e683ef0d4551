namespace NeoTree.Core.Scanning;

/// <summary>
/// Category of a file by its extension. The numeric values index the colour tables of the
/// program (TreemapView.CategoryColors), so the order is fixed.
/// </summary>
public enum FileCategory
{
    Bilder,
    Videos,
    Audio,
    Dokumente,
    Archive,
    Programme,
    Code,
    System,
    Sonstige,
}
