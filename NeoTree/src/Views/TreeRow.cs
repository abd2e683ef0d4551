/*
 * One row of the folder tree list, bound to the UI through INotifyPropertyChanged. A row is one of
 * three kinds, fixed by the factory that builds it. A folder row has only Dir set. A file row has
 * Dir as the containing folder plus File. The "more files" row has Dir as the parent plus
 * MoreCount and MoreSize. Every display value is computed from these on each read. The static
 * ShowAllocated switches all rows at once, so after changing it the caller calls Refresh on the
 * rows to make bindings read the values again.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using NeoTree.Core.Scanning;

namespace NeoTree.Views;

/// <summary>
/// Eine Zeile im Baum: Ordner, eine seiner Dateien oder der Hinweis auf den Rest.
/// </summary>
public sealed partial class TreeRow : INotifyPropertyChanged
{
    // Ein eingefrorener Pinsel je Dateikategorie, einmal für alle Zeilen angelegt.
    static readonly System.Windows.Media.Brush[] CategoryBrushes =
        TreemapView.CategoryColors.Select(c => { var b = new System.Windows.Media.SolidColorBrush(c); b.Freeze(); return (System.Windows.Media.Brush)b; }).ToArray();

    /// <summary>
    /// For file and "more" rows this is the parent folder, not the item itself.
    /// </summary>
    public DirNode? Dir { get; private init; }
    public FileEntry? File { get; private init; }       // gesetzt nur für Dateizeilen
    /// <summary>
    /// The row kind is detected by MoreCount &gt; 0, so ForMore needs remaining above zero; with
    /// zero the row is taken for a folder row of its parent.
    /// </summary>
    public int MoreCount { get; private init; }         // gesetzt nur für den Hinweis "… weitere"
    public long MoreSize { get; private init; }

    public int Level { get; }
    bool _expanded;

    // Zugewiesene statt belegter Größe anzeigen – gilt für alle Zeilen zugleich.
    public static bool ShowAllocated { get; set; }

    /// <summary>
    /// Private, so rows come only from the three factories below, which keep the kind combinations
    /// consistent.
    /// </summary>
    TreeRow(int level) { Level = level; }

    public static TreeRow ForDir(DirNode dir, int level) => new(level) { Dir = dir };

    public static TreeRow ForFile(DirNode parent, FileEntry file, int level)
        => new(level) { Dir = parent, File = file };

    public static TreeRow ForMore(DirNode parent, int remaining, long size, int level)
        => new(level) { Dir = parent, MoreCount = remaining, MoreSize = size };

    /// <summary>
    /// 16 px per nesting level: level 3 indents by 48.
    /// </summary>
    public double Indent => Level * 16;
    public bool IsMore => MoreCount > 0;
    public bool IsFile => File is not null;
    public bool IsFolder => !IsFile && !IsMore;
    /// <summary>
    /// Counts subfolders and files alike; only folder rows can expand.
    /// </summary>
    public bool HasChildren => IsFolder && (Dir!.Children.Count > 0 || Dir.Files.Length > 0);
    /// <summary>
    /// Raises only on a real change, and also raises Arrow because its glyph depends on this state.
    /// </summary>
    public bool IsExpanded { get => _expanded; set { if (_expanded != value) { _expanded = value; Changed(); Changed(nameof(Arrow)); } } }

    public string Arrow => !HasChildren ? "" : (IsExpanded ? "\uE70D" : "\uE76C");
    /// <summary>
    /// The top folder, with no parent, shows its full path; the count uses the current culture's N0
    /// grouping.
    /// </summary>
    public string Name => IsMore ? $"… {MoreCount:N0} weitere Dateien" : IsFile ? File!.Value.Name : (Dir!.Parent == null ? Dir.FullPath : Dir.Name);

    /// <summary>
    /// The "more" row ignores ShowAllocated and always shows the MoreSize it was built with.
    /// </summary>
    public long SizeValue => IsMore ? MoreSize
                           : IsFile ? (ShowAllocated ? File!.Value.Allocated : File!.Value.Size)
                           : (ShowAllocated ? Dir!.Allocated : Dir!.Size);
    public string SizeText => Format.Size(SizeValue);

    // Anteil am Elternordner
    public double Share
    {
        get
        {
            // A folder row compares against its parent; for file and "more" rows Dir already is
            // the parent. The top folder is always 100 %.
            var parent = IsFolder ? Dir!.Parent : Dir;   // Dateien messen gegen ihren Ordner
            if (parent == null) return 1;
            // in Anteilen desselben Maßes messen: Zuweisung gegen Zuweisung und Belegung gegen
            // Belegung.
            long denom = ShowAllocated ? parent.Allocated : parent.Size;
            // A 250-byte file in a 1,000-byte folder gives 0.25. An empty parent gives 0 instead
            // of dividing by zero, and the clamp keeps the result within 0 to 1.
            return denom <= 0 ? 0 : Math.Clamp((double)SizeValue / denom, 0, 1);
        }
    }

    /// <summary>
    /// Uses German formatting whatever the UI culture is: 0.25 becomes "25,0 %".
    /// </summary>
    public string ShareText => Share.ToString("P1", System.Globalization.CultureInfo.GetCultureInfo("de-DE"));
    /// <summary>
    /// 70 px at 100 %; any nonzero share gets at least 2 px, so 1 % (0.7 px) is drawn 2 px wide.
    /// </summary>
    public double BarWidth => Math.Max(Share > 0 ? 2 : 0, Share * 70);   // px

    public string FilesText => IsFolder ? Format.Count(Dir!.FileCount) : "";
    public string FoldersText => IsFolder ? Format.Count(Dir!.FolderCount) : "";

    public string ModifiedText
    {
        get
        {
            // Ticks are read as UTC and shown in local time; "more" rows and zero or negative
            // ticks give an empty text.
            long t = IsFile ? File!.Value.ModifiedTicks : IsFolder ? Dir!.LastModifiedTicks : 0;
            return t <= 0 ? "" : new DateTime(t, DateTimeKind.Utc).ToLocalTime().ToString("dd.MM.yyyy HH:mm");
        }
    }

    /// <summary>
    /// Checks run in order, so an inaccessible folder shows that glyph even if it is also a link or
    /// the top folder.
    /// </summary>
    public string Glyph => IsMore ? "\uE712"
                         : IsFile ? "\uE8A5"
                         : Dir!.AccessDenied ? "\uE72E"
                         : Dir.IsLink ? "\uE71B"
                         : Dir.Parent == null ? "\uEDA2" : "\uE8B7";

    public string? Hint
    {
        get
        {
            if (IsFolder && Dir!.AccessDenied) return "Kein Zugriff (ohne Adminrechte nicht lesbar) – Größe unvollständig";
            if (IsFolder && Dir!.IsLink) return "Verknüpfung/Junction – nicht mitgezählt, damit nichts doppelt erscheint";
            return null;
        }
    }

    public System.Windows.Media.Brush GlyphBrush
    {
        get
        {
            // Non-file rows: gray for "more" and a color for denied folders, with a new unfrozen
            // brush for other folders on each read. Files index CategoryBrushes by category
            // number, which must stay within the nine CategoryColors entries.
            if (!IsFile) return IsMore ? System.Windows.Media.Brushes.Gray : (Dir!.AccessDenied ? System.Windows.Media.Brushes.IndianRed : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 194, 77)));
            return CategoryBrushes[(int)FileCategories.Of(File!.Value.Extension)];
        }
    }

    /// <summary>Der volle Pfad der Datei oder des Ordners.</summary>
    public string FullPath => IsFile ? Path.Combine(Dir!.FullPath, File!.Value.Name) : Dir!.FullPath;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Meldet die angezeigten Werte als geändert, etwa nachdem <see cref="ShowAllocated"/>
    /// umgeschaltet wurde.
    /// </summary>
    public void Refresh()
    {
        // Each raised name makes bindings read that getter again; the getters compute from
        // ShowAllocated on read, so no row state changes here.
        Changed(nameof(SizeText));
        Changed(nameof(Share));
        Changed(nameof(ShareText));
        Changed(nameof(BarWidth));
        Changed(nameof(FilesText));
        Changed(nameof(FoldersText));
        Changed(nameof(Name));
        Changed(nameof(Arrow));
    }

    /// <summary>
    /// CallerMemberName fills in the calling member, so a call without arguments from the
    /// IsExpanded setter reports "IsExpanded".
    /// </summary>
    void Changed([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
