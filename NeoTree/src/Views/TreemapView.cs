/*
 * Draws a squarified treemap of a DirNode tree and turns mouse input into folder events. Setting
 * Root clears the remembered layout size. OnRender rebuilds the item list with Squarify.Build only
 * when the render size differs from that size, then paints files as category-colored gradients,
 * folders as translucent framed boxes with labels, and finally the hover outline. The mouse
 * handlers hit-test the same item list from back to front, so drawing order and hit order have to
 * match. They update the hover item and tooltip and raise FolderSelected, FolderOpened or
 * ContextRequested.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NeoTree.Core.Scanning;
using NeoTree.Core.Treemap;

namespace NeoTree.Views;

/// <summary>
/// Die Belegung als Karte: jeder Kasten ist ein Ordner oder eine Datei, die Fläche
/// ist der Platz.
///
/// Dateien tragen die Farbe ihrer Kategorie mit einem Verlauf von hell nach dunkel,
/// Ordner sind gerahmte Felder mit Name und Größe. Der Kasten unter der Maus bekommt
/// einen weißen Rahmen.
/// </summary>
public sealed class TreemapView : FrameworkElement
{
    /// <summary>
    /// The index is the file category number; Fills here and TreeRow's brushes use the same order,
    /// so categories must map to 0 through 8.
    /// </summary>
    public static readonly Color[] CategoryColors =
    [
        Color.FromRgb(0, 229, 255),
        Color.FromRgb(255, 43, 214),
        Color.FromRgb(124, 77, 255),
        Color.FromRgb(43, 255, 163),
        Color.FromRgb(255, 194, 77),
        Color.FromRgb(255, 77, 109),
        Color.FromRgb(77, 156, 255),
        Color.FromRgb(138, 155, 184),
        Color.FromRgb(94, 112, 146),
    ];

    /// <summary>
    /// Built and frozen once, then shared by every render.
    /// </summary>
    static readonly Brush[] Fills = CategoryColors.Select(MakeFill).ToArray();
    static readonly Pen Edge = Frozen(new Pen(new SolidColorBrush(Color.FromArgb(160, 5, 9, 18)), 1));
    static readonly Pen HoverPen = Frozen(new Pen(Brushes.White, 2));

    DirNode? _root;
    /// <summary>
    /// Kept in drawing order; HitTest depends on this to find the topmost item.
    /// </summary>
    List<TreemapItem> _items = [];
    TreemapItem? _hover;
    /// <summary>
    /// Size of the last layout. The default 0×0 never equals a size that reaches the layout,
    /// because OnRender stops below 10 px, so resetting it forces a rebuild.
    /// </summary>
    Size _laidOutFor;
    /// <summary>
    /// With Relative placement, the offsets set in OnMouseMove are measured from the element's
    /// top-left corner.
    /// </summary>
    readonly ToolTip _tip = new() { Placement = System.Windows.Controls.Primitives.PlacementMode.Relative };

    public event Action<DirNode>? FolderSelected;
    public event Action<DirNode>? FolderOpened;
    public event Action<TreemapItem, Point>? ContextRequested;

    public TreemapView()
    {
        ClipToBounds = true;
        ToolTip = _tip;
        // Delays in milliseconds: 250 before the first tooltip, none when moving between items.
        ToolTipService.SetInitialShowDelay(this, 250);
        ToolTipService.SetBetweenShowDelay(this, 0);
        // Die Karte muss fokussierbar sein, damit ein Klick den Fokus holt.
        Focusable = true;
    }

    public DirNode? Root
    {
        get => _root;
        set
        {
            _root = value;
            // Forces a fresh layout on the next render even if the size is unchanged; setting Root
            // again is also how a changed tree under the same node gets re-laid-out.
            _laidOutFor = default;
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Diagonal gradient from top-left to bottom-right: the color 25 % toward white, the pure color
    /// at 45 %, then 45 % toward black at the end.
    /// </summary>
    static Brush MakeFill(Color c)
    {
        var g = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 1),
        };
        g.GradientStops.Add(new GradientStop(Blend(c, Colors.White, 0.25), 0.0));
        g.GradientStops.Add(new GradientStop(c, 0.45));
        g.GradientStops.Add(new GradientStop(Blend(c, Colors.Black, 0.45), 1.0));
        g.Freeze();
        return g;
    }

    /// <summary>
    /// Per-channel linear blend truncated by the byte cast: red 0 toward white at t = 0.25 gives
    /// 63.75, so 63. The result is always opaque.
    /// </summary>
    static Color Blend(Color a, Color b, double t) => Color.FromRgb(
        (byte)(a.R + (b.R - a.R) * t),
        (byte)(a.G + (b.G - a.G) * t),
        (byte)(a.B + (b.B - a.B) * t));

    /// <summary>
    /// Returns the same instance, now immutable, so it can be frozen inline in a field initializer.
    /// </summary>
    static T Frozen<T>(T f) where T : Freezable { f.Freeze(); return f; }

    protected override void OnRender(DrawingContext dc)
    {
        // The background is painted before the early return, so an empty or tiny view still clears
        // to the theme color.
        Brush bg0 = (Brush?)TryFindResource("Bg0") ?? Brushes.Black;
        dc.DrawRectangle(bg0, null, new Rect(RenderSize));

        if (_root == null || RenderSize.Width < 10 || RenderSize.Height < 10) return;

        if (_laidOutFor != RenderSize)
        {
            // The layout covers the whole element from the origin and is stored with the size it
            // was built for; plain redraws such as hover changes reuse it.
            _items = Squarify.Build(_root, new RectD(0, 0, RenderSize.Width, RenderSize.Height),
                                    3, 40_000, 2, 15);
            _laidOutFor = RenderSize;
        }

        Brush text      = (Brush?)TryFindResource("Text")       ?? Brushes.White;
        Brush lineBright = (Brush?)TryFindResource("LineBright") ?? Brushes.Gray;

        // Der Rahmen der Ordner
        var boxPen = new Pen(lineBright, 1);
        // Frozen because the same pen is used for every folder box in this pass.
        boxPen.Freeze();

        // FormattedText needs pixels-per-DIP to scale text correctly on high-DPI screens.
        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;

        // Konstante Werte außerhalb der Schleife anlegen.
        var labelType = new Typeface(new FontFamily("Segoe UI Variable Text, Segoe UI"),
                                     FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);

        foreach (var t in _items)
        {
            var r = new Rect(t.Rect.X, t.Rect.Y, t.Rect.Width, t.Rect.Height);

            // Files get their category gradient. Rectangles 3 px or smaller in either direction
            // get no edge, and the loop skips the folder drawing for them.
            if (t.IsFile)
            {
                // Dateien tragen die Kategoriefarbe
                dc.DrawRectangle(Fills[(int)t.Category],
                    r.Width > 3 && r.Height > 3 ? Edge : null, r);
                continue;
            }

            // Ordner als Behälter: ein Feld mit Rahmen, dessen Füllung mit der
            // Verschachtelung kräftiger wird.
            double alpha = Math.Clamp(0.06 + t.Depth * 0.025, 0, 0.30);
            var fill = new SolidColorBrush(Color.FromArgb((byte)(255 * alpha), 124, 77, 255));
            dc.DrawRectangle(fill, boxPen, r);

            // Name und Größe des Ordners in die obere Leiste
            if (r.Width > 60 && r.Height > 34 && t.Depth > 0)
            {
                // Only for boxes over 60×34 px below the top level. The text is one line, trimmed
                // with an ellipsis to the width minus 4 px padding per side; the Math.Max keeps
                // the width positive.
                var label = new FormattedText(
                    t.Name + "  ·  " + Format.Size(t.Size), CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight, labelType, 10.5, text, dpi)
                {
                    MaxTextWidth = Math.Max(1, r.Width - 8),
                    MaxLineCount = 1,
                    Trimming = TextTrimming.CharacterEllipsis,
                };
                dc.DrawText(label, new Point(r.X + 4, r.Y + 2));
            }
        }

        // Drawn after all items so the hover outline lies on top of them.
        if (_hover is { } h)
            dc.DrawRectangle(null, HoverPen, new Rect(h.Rect.X, h.Rect.Y, h.Rect.Width, h.Rect.Height));
    }

    /// <summary>
    /// Searches from the end because later items are drawn over earlier ones, so a file inside a
    /// folder box is found before that box.
    /// </summary>
    TreemapItem? HitTest(Point p)
    {
        // von hinten: was zuletzt gezeichnet wurde, liegt oben
        for (int i = _items.Count - 1; i >= 0; i--)
            if (_items[i].Rect.Contains(p.X, p.Y)) return _items[i];
        return null;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var hit = HitTest(e.GetPosition(this));
        // Nothing changes while the pointer stays over the same item, so the tooltip stays where
        // it first opened for that item.
        if (hit == _hover) return;
        _hover = hit;
        InvalidateVisual();

        if (hit == null) { _tip.IsOpen = false; return; }

        string full = hit.IsFile ? Path.Combine(hit.Dir.FullPath, hit.Name) : hit.Dir.FullPath;
        // The share is measured against the root's plain Size, and is 0 when the root is empty.
        double share = _root != null && _root.Size > 0 ? (double)hit.Size / _root.Size : 0;
        _tip.Content =
            $"{full}\n{Format.Size(hit.Size)} · {share:P1}"
          + (hit.IsFile ? " · " + FileCategories.Label(hit.Category)
                        : " · " + Format.Count(hit.Dir.FileCount) + " Dateien");
        _tip.HorizontalOffset = e.GetPosition(this).X + 16;
        _tip.VerticalOffset = e.GetPosition(this).Y + 16;
        _tip.PlacementTarget = this;
        _tip.IsOpen = true;
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        _hover = null;
        _tip.IsOpen = false;
        InvalidateVisual();
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        Focus();
        var hit = HitTest(e.GetPosition(this));
        // A file item carries its containing folder in Dir, so clicking a file selects its folder.
        // The first click of a double-click has already raised FolderSelected, and double-clicking
        // the root itself opens nothing.
        if (hit == null) return;
        // Doppelklick: hinein in den Ordner
        if (e.ClickCount == 2) { if (hit.Dir != _root) FolderOpened?.Invoke(hit.Dir); }
        else FolderSelected?.Invoke(hit.Dir);
    }

    protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
    {
        base.OnMouseRightButtonUp(e);
        var hit = HitTest(e.GetPosition(this));
        // The position is relative to this element, matching the tooltip's coordinate space.
        if (hit != null) ContextRequested?.Invoke(hit, e.GetPosition(this));
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        // A redraw is enough, because OnRender sees the new size and rebuilds the layout itself.
        InvalidateVisual();
    }
}
