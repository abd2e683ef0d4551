/*
 * Main window of a disk-usage analyzer: it lists drives and recent folders, runs a scan on a
 * background thread with a progress overlay, and then shows the result as a flat tree list, a
 * treemap and side statistics. All views hang off two pieces of state: `_result`, the last
 * finished scan, and `_focus`, the directory node currently shown. `SetFocus` is the hub that
 * updates the header, the treemap root and the active side tab. The tree is a single
 * `ObservableCollection` of rows whose `Level` drives indentation, so expanding and collapsing
 * insert or remove a contiguous run of rows directly after a parent. Deleting to the recycle bin
 * patches the in-memory scan tree and these rows in place, and then refreshes them rather than
 * rescanning.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using NeoTree.Core.Scanning;
using NeoTree.Core.Treemap;
using NeoTree.Dialogs;
using NeoTree.Services;
using NeoTree.Views;

namespace NeoTree;

public partial class MainWindow : Window
{
    /// <summary>
    /// Loaded once per window; the toggles, splitter, theme and window-bounds handlers write back
    /// into this instance and call `Save`.
    /// </summary>
    private readonly AppSettings _settings = AppSettings.Load();
    /// <summary>
    /// Flat list backing the tree control. A row's descendants always sit in the contiguous run of
    /// higher-`Level` rows right after it, and `Expand`, `Collapse` and the Left-key parent lookup
    /// all rely on this.
    /// </summary>
    private readonly ObservableCollection<TreeRow> _rows = [];
    /// <summary>
    /// Used as a one-shot timer: `Flash` starts it and the Tick handler stops it, so the status
    /// line reverts once after each flash.
    /// </summary>
    private readonly DispatcherTimer _statusTimer = new() { Interval = TimeSpan.FromSeconds(4) };

    /// <summary>
    /// Last completed scan. A failed scan leaves the previous value in place.
    /// </summary>
    private ScanResult? _result;
    private DirNode? _focus;
    /// <summary>
    /// Non-null exactly while a scan runs; `UpdateButtons`, Escape and the re-entry guard in
    /// `ScanAsync` use it as the "scanning" flag.
    /// </summary>
    private CancellationTokenSource? _scanCts;
    /// <summary>
    /// Remembered so Rescan still works after a scan that threw and produced no result.
    /// </summary>
    private string? _lastPath;

    /// <summary>
    /// Cap on file rows per folder when expanding; any files beyond it are folded into one summary
    /// row.
    /// </summary>
    private const int FilesPerFolder = 60;

    public MainWindow(string? startPath)
    {
        InitializeComponent();

        Tree.ItemsSource = _rows;
        // The allocated-size flag is static on `TreeRow`, so it is set before any row is created.
        TreeRow.ShowAllocated = _settings.ShowAllocated;

        RestoreWindow();
        RenderDrives();
        RenderRecent();
        RefreshShellState();
        UpdateButtons();
        UpdateAllocButton();

        Map.FolderSelected += SelectInTree;
        Map.FolderOpened += dir => SetFocus(dir, selectInTree: true);
        // For a file item, the full path is the directory path joined with the file name; for a
        // folder item, it is the directory path itself.
        Map.ContextRequested += (item, _) => ShowItemMenu(item.IsFile ? Path.Combine(item.Dir.FullPath, item.Name) : item.Dir.FullPath, item.Dir, item.File);

        PreviewKeyDown += OnShortcut;
        Drop += OnDrop;
        StateChanged += (_, _) => MaxButton.Content = WindowState == WindowState.Maximized ? "\uE923" : "\uE922";

        _statusTimer.Tick += (_, _) =>
        {
            _statusTimer.Stop();
            UpdateStatus();
        };

        Closing += (_, _) =>
        {
            // Cancels a running scan so the background task does not keep going after the window
            // closes.
            _scanCts?.Cancel();
            SaveWindow();
        };

        Loaded += (_, _) =>
        {
            UpdateService.CheckOnStartup(this);
            // The start path comes from outside, so a missing or non-existent directory is
            // silently ignored.
            if (!string.IsNullOrWhiteSpace(startPath) && Directory.Exists(startPath))
            {
                _ = ScanAsync(startPath);
            }
        };
    }

    // ---- Drives & recent ----

    private void RenderDrives()
    {
        // Rebuilds one card per ready drive with a usage bar; clicking a card scans that drive's
        // root.
        DriveList.Items.Clear();
        foreach (DriveInfo drive in DriveInfo.GetDrives())
        {
            if (!drive.IsReady)
            {
                continue;
            }

            long total, free;
            string label, format, root;
            // Size, label and format are read inside a try because these properties can throw for
            // a drive that stops being ready; such a drive is skipped.
            try
            {
                total = drive.TotalSize;
                free = drive.AvailableFreeSpace;
                label = string.IsNullOrWhiteSpace(drive.VolumeLabel) ? DriveKind(drive.DriveType) : drive.VolumeLabel;
                format = drive.DriveFormat;
            }
            catch
            {
                continue;
            }

            // A zero total would divide by zero in the ratio below, so such drives are not shown.
            if (total <= 0)
            {
                continue;
            }

            long used = total - free;
            double ratio = (double)used / total;

            Border card = new()
            {
                Width = 236,
                Margin = new Thickness(0, 0, 12, 12),
                Padding = new Thickness(14, 12, 14, 12),
                Cursor = Cursors.Hand,
            };
            card.SetResourceReference(FrameworkElement.StyleProperty, "Card");

            StackPanel stack = new();
            DockPanel head = new();
            TextBlock icon = new()
            {
                Text = drive.DriveType == DriveType.Removable ? "\uE88E" : drive.DriveType == DriveType.Network ? "\uE8CE" : "\uEDA2",
                FontSize = 20,
                Margin = new Thickness(0, 0, 10, 0),
            };
            icon.SetResourceReference(TextBlock.FontFamilyProperty, "IconFont");
            icon.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
            head.Children.Add(icon);
            StackPanel nameStack = new();
            nameStack.Children.Add(new TextBlock { Text = drive.Name.TrimEnd('\\'), FontSize = 16, FontWeight = FontWeights.SemiBold });
            TextBlock labelText = new() { Text = label + " · " + format, FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis };
            labelText.SetResourceReference(TextBlock.ForegroundProperty, "TextMute");
            nameStack.Children.Add(labelText);
            head.Children.Add(nameStack);
            stack.Children.Add(head);

            Border bar = new()
            {
                Height = 8,
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(0, 12, 0, 6),
            };
            bar.SetResourceReference(Border.BackgroundProperty, "Bg3");
            Border barFill = new()
            {
                CornerRadius = new CornerRadius(4),
                HorizontalAlignment = HorizontalAlignment.Left,
                Width = Math.Max(4, 206 * ratio),
            };
            // Above 90 % usage the bar switches to the danger brush.
            barFill.SetResourceReference(Border.BackgroundProperty, ratio > 0.9 ? "Danger" : "NeonHorizontal");
            bar.Child = barFill;
            stack.Children.Add(bar);
            TextBlock usage = new()
            {
                Text = $"{Format.Size(used)} von {Format.Size(total)} belegt\n{Format.Size(free)} frei",
                FontSize = 11.5,
                LineHeight = 17,
            };
            usage.SetResourceReference(TextBlock.ForegroundProperty, "TextDim");
            stack.Children.Add(usage);
            card.Child = stack;

            // `root` is declared inside the loop body, so each card's click handler captures its
            // own drive root.
            root = drive.RootDirectory.FullName;
            card.MouseLeftButtonUp += (_, _) => _ = ScanAsync(root);

            DriveList.Items.Add(card);
        }
    }

    private static string DriveKind(DriveType type) => type switch
    {
        DriveType.Fixed => "Lokaler Datenträger",
        DriveType.Removable => "Wechseldatenträger",
        DriveType.Network => "Netzlaufwerk",
        DriveType.CDRom => "Optisches Laufwerk",
        _ => "Laufwerk",
    };

    private void RenderRecent()
    {
        RecentList.Children.Clear();
        // Recent entries whose folder no longer exists are hidden here but are not removed from
        // the settings.
        foreach (string path in _settings.RecentFolders.Where(Directory.Exists))
        {
            Button button = new()
            {
                Content = new TextBlock { Text = path, TextTrimming = TextTrimming.CharacterEllipsis },
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 4),
                ToolTip = path,
            };
            button.Click += (_, _) => _ = ScanAsync(path);
            RecentList.Children.Add(button);
        }

        // A placeholder is shown when every recent folder is missing or the list is empty.
        if (RecentList.Children.Count == 0)
        {
            TextBlock empty = new() { Text = "Noch nichts gescannt.", FontSize = 12 };
            empty.SetResourceReference(TextBlock.ForegroundProperty, "TextMute");
            RecentList.Children.Add(empty);
        }
    }

    // ---- Pickers ----

    private void OnDriveMenu(object sender, RoutedEventArgs e)
    {
        // Lists the same ready drives as the cards in a popup under the drive button; drives whose
        // properties throw are left out.
        ContextMenu menu = new() { PlacementTarget = DriveButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        foreach (DriveInfo drive in DriveInfo.GetDrives().Where(d => d.IsReady))
        {
            string header;
            try
            {
                header = $"{drive.Name.TrimEnd('\\')}  {(string.IsNullOrWhiteSpace(drive.VolumeLabel) ? DriveKind(drive.DriveType) : drive.VolumeLabel)}  ·  {Format.Size(drive.TotalSize - drive.AvailableFreeSpace)} belegt";
            }
            catch
            {
                continue;
            }

            MenuItem item = new() { Header = header };
            string captured = drive.RootDirectory.FullName;
            item.Click += (_, _) => _ = ScanAsync(captured);
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    private void OnChooseFolder(object sender, RoutedEventArgs e)
    {
        OpenFolderDialog dialog = new() { Title = "Ordner scannen" };
        if (dialog.ShowDialog(this) == true)
        {
            _ = ScanAsync(dialog.FolderName);
        }
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        // Only the first dropped item is used; a dropped file is replaced by its containing
        // folder.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0)
        {
            return;
        }

        string path = paths[0];
        if (File.Exists(path))
        {
            path = Path.GetDirectoryName(path)!;
        }

        if (Directory.Exists(path))
        {
            _ = ScanAsync(path);
        }
    }

    // ---- Scanning ----

    public async Task ScanAsync(string path)
    {
        // Only one scan at a time: a request made while `_scanCts` exists returns at once without
        // queuing.
        if (_scanCts is not null)
        {
            return;
        }

        // Normalises relative paths so that recent entries, the title and the cluster-size lookup
        // all see the absolute form.
        path = Path.GetFullPath(path);
        _lastPath = path;

        _scanCts = new CancellationTokenSource();
        ScanRoot.Text = path;
        ScanFiles.Text = "0";
        ScanBytes.Text = "0 B";
        ScanRate.Text = "–";
        ScanOverlay.Visibility = Visibility.Visible;
        UpdateButtons();

        // `Progress<T>` is created on the UI thread, so these callbacks run there and may touch
        // controls even though the scan runs on the thread pool.
        Progress<ScanProgress> progress = new(p =>
        {
            ScanFiles.Text = Format.Count(p.Files);
            ScanBytes.Text = Format.Size(p.Bytes);
            // The rate is withheld for the first half second to avoid wild numbers; e.g. 30,000
            // files after 2 s shows 15,000 per second.
            ScanRate.Text = p.Elapsed.TotalSeconds > 0.5 ? Format.Count((long)(p.Files / p.Elapsed.TotalSeconds)) : "–";
            ScanPath.Text = p.CurrentPath;
        });

        // The cluster size is resolved from the volume before the scan so it can estimate
        // allocated size.
        ScanOptions options = new() { ClusterSize = ClusterSizeOf(path) };

        try
        {
            CancellationToken token = _scanCts.Token;
            // The token is copied out before `Task.Run` because the `finally` block disposes and
            // clears `_scanCts`. A cancelled scan still returns a result, flagged by `Cancelled`.
            ScanResult result = await Task.Run(() => new Scanner(options).Scan(path, progress, token));

            _result = result;
            _settings.AddRecent(path);
            RenderRecent();
            ShowResult(result);
        }
        catch (Exception ex)
        {
            MessageDialog.Show(this, "Scannen", ex.Message, MessageBoxButton.OK, DialogIcon.Error);
        }
        finally
        {
            // Clearing `_scanCts` here re-enables new scans and the toggle buttons, whether the
            // scan succeeded or failed.
            _scanCts.Dispose();
            _scanCts = null;
            ScanOverlay.Visibility = Visibility.Collapsed;
            UpdateButtons();
        }
    }

    private void ShowResult(ScanResult result)
    {
        WelcomePanel.Visibility = Visibility.Collapsed;
        ResultPanel.Visibility = Visibility.Visible;
        // The saved tree width is clamped to 320–1400, so a bad stored value cannot hide either
        // pane.
        TreeColumn.Width = new GridLength(Math.Clamp(_settings.TreeWidth, 320, 1400));
        _rows.Clear();

        TreeRow rootRow = TreeRow.ForDir(result.Root, 0);
        _rows.Add(rootRow);
        // Only the root level is expanded initially; deeper rows are created lazily by `Expand`.
        Expand(rootRow);
        Tree.SelectedItem = rootRow;

        SetFocus(result.Root, selectInTree: false);

        TitleText.Text = result.Root.FullPath;
        string suffix = result.Cancelled ? " · abgebrochen – Ergebnis unvollständig" : "";
        string denied = result.DeniedFolders > 0 ? " · " + Format.Count(result.DeniedFolders) + " Ordner ohne Zugriff (ohne Adminrechte nicht lesbar)" : "";
        // Elapsed time is floored at 0.01 s in the rate, so an instant scan divides by 0.01
        // instead of zero. The message stays for 12 seconds.
        Flash($"{Format.Count(result.Root.FileCount)} Dateien in {Format.Count(result.Root.FolderCount)} Ordnern gescannt in {result.Elapsed.TotalSeconds:0.0} s " +
              $"({Format.Count((long)(result.Root.FileCount / Math.Max(0.01, result.Elapsed.TotalSeconds)))} Dateien/s){suffix}{denied}", 12);
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetDiskFreeSpace(string root, out uint sectorsPerCluster, out uint bytesPerSector, out uint freeClusters, out uint totalClusters);

    /// <summary>
    /// Cluster size in bytes, e.g. 8 sectors × 512 bytes = 4096. Results below 512 are raised to
    /// 512, and 4096 is returned when the root is unknown or the call fails or throws.
    /// </summary>
    private static long ClusterSizeOf(string path)
    {
        try
        {
            string? root = Path.GetPathRoot(path);
            if (root is not null && GetDiskFreeSpace(root, out uint spc, out uint bps, out _, out _))
            {
                return Math.Max(512L, (long)spc * bps);
            }
        }
        catch
        {
            // fall through
        }

        return 4096;
    }

    private void OnRescan(object sender, RoutedEventArgs e)
    {
        // Falls back from the focused folder to the last requested path, but a loaded result
        // overrides both, so Rescan repeats the whole scan root.
        string? path = _focus?.FullPath ?? _lastPath;
        if (_result is not null)
        {
            path = _result.Root.FullPath;
        }

        if (path is not null)
        {
            _ = ScanAsync(path);
        }
    }

    private void OnScanHere(object sender, RoutedEventArgs e)
    {
        // Starts a fresh scan rooted at the selected folder; file and summary rows are ignored.
        if (Tree.SelectedItem is TreeRow { IsFolder: true } row)
        {
            _ = ScanAsync(row.Dir.FullPath);
        }
    }

    /// <summary>
    /// Only signals the token; cleanup happens in `ScanAsync`'s `finally` block once the scan
    /// returns.
    /// </summary>
    private void OnStop(object sender, RoutedEventArgs e) => _scanCts?.Cancel();

    // ---- Tree expansion ----

    private void Expand(TreeRow row)
    {
        // Leaf folders and already-expanded rows are skipped, so a second call cannot insert
        // duplicate children.
        if (!row.HasChildren || row.IsExpanded)
        {
            return;
        }

        row.IsExpanded = true;
        // Children go right after the parent, keeping the contiguous-descendants rule for
        // `Collapse`.
        int insertAt = _rows.IndexOf(row) + 1;

        List<TreeRow> children = [];
        foreach (DirNode child in row.Dir.Children)
        {
            children.Add(TreeRow.ForDir(child, row.Level + 1));
        }

        if (_settings.ShowFilesInTree)
        {
            FileEntry[] files = row.Dir.Files;
            // Takes the first 60 entries in the node's file order; e.g. 75 files give 60 rows plus
            // one summary row for 15 files and their summed size.
            foreach (FileEntry file in files.Take(FilesPerFolder))
            {
                children.Add(TreeRow.ForFile(row.Dir, file, row.Level + 1));
            }

            if (files.Length > FilesPerFolder)
            {
                long remaining = files.Skip(FilesPerFolder).Sum(f => f.Size);
                children.Add(TreeRow.ForMore(row.Dir, files.Length - FilesPerFolder, remaining, row.Level + 1));
            }
        }

        // The summary row always sorts last; all other rows sort by size, largest first, so
        // folders and files interleave by size.
        children.Sort((a, b) =>
        {
            if (a.IsMore != b.IsMore)
            {
                return a.IsMore ? 1 : -1;
            }

            return b.SizeValue.CompareTo(a.SizeValue);
        });

        foreach (TreeRow child in children)
        {
            _rows.Insert(insertAt++, child);
        }
    }

    private void Collapse(TreeRow row)
    {
        if (!row.IsExpanded)
        {
            return;
        }

        row.IsExpanded = false;
        int index = _rows.IndexOf(row) + 1;
        // Removes the contiguous run of deeper rows after this one, which are exactly its visible
        // descendants, at any depth.
        while (index < _rows.Count && _rows[index].Level > row.Level)
        {
            _rows.RemoveAt(index);
        }
    }

    private void Toggle(TreeRow row)
    {
        if (row.IsExpanded)
        {
            Collapse(row);
        }
        else
        {
            Expand(row);
        }
    }

    private void OnArrowClick(object sender, MouseButtonEventArgs e)
    {
        // The arrow's DataContext is its row. Marking the event handled stops the click from also
        // changing the selection.
        if ((sender as FrameworkElement)?.DataContext is TreeRow row)
        {
            Toggle(row);
            e.Handled = true;
        }
    }

    private void OnTreeDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (Tree.SelectedItem is not TreeRow row)
        {
            return;
        }

        if (row.IsFolder)
        {
            Toggle(row);
        }
        else if (row.IsFile)
        {
            // Only file rows open; summary rows are neither folders nor files and are ignored.
            Shell.Open(row.FullPath);
        }
    }

    private void OnTreeKey(object sender, KeyEventArgs e)
    {
        if (Tree.SelectedItem is not TreeRow row)
        {
            return;
        }

        switch (e.Key)
        {
            case Key.Right when row.IsFolder:
            case Key.Add when row.IsFolder:
                Expand(row);
                e.Handled = true;
                break;

            case Key.Left:
            case Key.Subtract:
                // Left collapses an expanded row; otherwise it jumps to the enclosing folder's
                // row. For a folder that is its parent's row, and for a file it is the row of the
                // folder it sits in.
                if (row.IsExpanded)
                {
                    Collapse(row);
                }
                else if (_rows.LastOrDefault(r => r.IsFolder && r.Dir == (row.IsFolder ? row.Dir.Parent : row.Dir)) is { } parent)
                {
                    Tree.SelectedItem = parent;
                    Tree.ScrollIntoView(parent);
                }
                e.Handled = true;
                break;

            case Key.Enter:
                // The double-click handler never reads its event args, so passing null is
                // harmless.
                OnTreeDoubleClick(sender, null!);
                e.Handled = true;
                break;
        }
    }

    private void OnTreeSelection(object sender, SelectionChangedEventArgs e)
    {
        if (Tree.SelectedItem is TreeRow row)
        {
            // Every selected row type focuses its directory; for file and summary rows that is the
            // containing folder.
            SetFocus(row.Dir, selectInTree: false);
        }

        UpdateButtons();
    }

    private void SelectInTree(DirNode dir)
    {
        // Expand the path down to that node, then select it.
        Stack<DirNode> ancestors = new();
        // Pushing from the node up to the root means enumeration pops the root first, so each
        // ancestor's row exists before its children are searched for.
        for (DirNode? node = dir; node is not null; node = node.Parent)
        {
            ancestors.Push(node);
        }

        TreeRow? target = null;
        foreach (DirNode node in ancestors)
        {
            target = _rows.FirstOrDefault(r => r.IsFolder && r.Dir == node);
            // An ancestor with no row aborts silently, e.g. a node outside the current tree.
            if (target is null)
            {
                return;
            }

            // Ancestors are expanded but the target itself is not, so only the path to it opens.
            if (node != dir)
            {
                Expand(target);
            }
        }

        if (target is null)
        {
            return;
        }
        Tree.SelectedItem = target;
        Tree.ScrollIntoView(target);
    }

    private void SetFocus(DirNode dir, bool selectInTree)
    {
        // Re-focusing the same node is a no-op unless tree selection is requested; callers that
        // changed a node's data clear `_focus` first to force a refresh.
        if (_focus == dir && !selectInTree)
        {
            return;
        }

        _focus = dir;
        // A node without a parent is the scan root and is titled by its full path.
        FocusName.Text = dir.Parent is null ? dir.FullPath : dir.Name;
        FocusInfo.Text = $"{Format.Size(dir.Size)} · {Format.Count(dir.FileCount)} Dateien · {Format.Count(dir.FolderCount)} Ordner · {dir.FullPath}";
        // The treemap always follows the focused directory.
        Map.Root = dir;

        if (selectInTree)
        {
            SelectInTree(dir);
        }

        RefreshSideView();
        UpdateButtons();
    }

    // ---- Map / side tabs ----

    private void OnViewTab(object sender, RoutedEventArgs e)
    {
        if (Map is null)
        {
            return; // fires during InitializeComponent before the controls exist
        }

        Map.Visibility = TabMap.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        TypesView.Visibility = TabTypes.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        LargestView.Visibility = TabLargest.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        AgeView.Visibility = TabAge.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;

        RefreshSideView();
    }

    private void RefreshSideView()
    {
        DirNode? dir = _focus;
        if (dir is null)
        {
            return;
        }

        // The map tab needs nothing here because `SetFocus` already set `Map.Root`; only the
        // statistics tabs are rebuilt.
        if (TabTypes.IsChecked == true)
        {
            RenderTypes(dir);
        }
        else if (TabLargest.IsChecked == true)
        {
            RenderLargest(dir);
        }
        else if (TabAge.IsChecked == true)
        {
            RenderAges(dir);
        }
    }

    private void RenderTypes(DirNode dir)
    {
        TypesPanel.Children.Clear();
        // A floor of 1 prevents division by zero in `BarRow` for an empty folder; every share is
        // then 0 %.
        long total = Math.Max(1, dir.Size);

        TypesPanel.Children.Add(Caption("KATEGORIEN"));
        foreach (CategoryStat stat in Statistics.Categories(dir))
        {
            // Colours are looked up by the category's numeric value, so the palette's order must
            // match the category enum.
            TypesPanel.Children.Add(BarRow(FileCategories.Label(stat.Category), stat.Size, total, Format.Count(stat.Count) + " Dateien", TreemapView.CategoryColors[(int)stat.Category]));
        }

        TypesPanel.Children.Add(Caption("DATEIENDUNGEN"));
        // The second argument reuses the per-folder row cap constant.
        foreach (ExtensionStat stat in Statistics.Extensions(dir, FilesPerFolder))
        {
            Color color = TreemapView.CategoryColors[(int)stat.Category];
            TypesPanel.Children.Add(BarRow(stat.Extension.Length > 0 ? "." + stat.Extension : "(ohne Endung)", stat.Size, total, Format.Count(stat.Count) + " Dateien", color));
        }
    }

    private void RenderAges(DirNode dir)
    {
        AgePanel.Children.Clear();
        AgePanel.Children.Add(Caption("NACH ÄNDERUNGSDATUM"));

        long total = Math.Max(1, dir.Size);
        // Bucket colours cycle by index modulo the palette length, so any number of buckets works.
        string[] colors = ["#2BFFA3", "#00E5FF", "#4D9CFF", "#7C4DFF", "#FF2BD6", "#FF4D6D"];
        int index = 0;
        foreach (AgeBucket bucket in Statistics.Ages(dir, DateTime.UtcNow))
        {
            AgePanel.Children.Add(BarRow(bucket.Label, bucket.Size, total, Format.Count(bucket.Count) + " Dateien", (Color)ColorConverter.ConvertFromString(colors[index++ % colors.Length])!));
        }

        TextBlock hint = new()
        {
            Text = "Alte, große Daten sind gute Kandidaten zum Archivieren – z. B. mit NeoZip als .7z oder .tar.zst.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 16, 0, 0),
        };
        hint.SetResourceReference(TextBlock.ForegroundProperty, "TextMute");
        AgePanel.Children.Add(hint);
    }

    private void RenderLargest(DirNode dir)
    {
        // Rebuilt on each focus change for the focused directory, with 200 files passed as the
        // limit.
        LargestView.ItemsSource = Statistics.LargestFiles(dir, 200).Select(f => new LargestRow(f.Name, f.Path, f.Size, f.Modified)).ToList();
    }

    private static TextBlock Caption(string text)
    {
        TextBlock caption = new()
        {
            Text = text,
            FontSize = 10.5,
            Margin = new Thickness(0, 10, 0, 8),
        };
        caption.SetResourceReference(TextBlock.ForegroundProperty, "TextMute");
        return caption;
    }

    private static FrameworkElement BarRow(string name, long size, long total, string sub, Color color)
    {
        // Fraction of the total, e.g. 250 MB of 1 GB gives 0.25, shown as 25.0 %.
        double share = (double)size / total;

        Grid grid = new() { Margin = new Thickness(0, 0, 0, 8) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });

        StackPanel label = new();
        label.Children.Add(new TextBlock { Text = name, TextTrimming = TextTrimming.CharacterEllipsis });
        TextBlock subText = new() { Text = sub, FontSize = 10.5 };
        subText.SetResourceReference(TextBlock.ForegroundProperty, "TextMute");
        label.Children.Add(subText);
        grid.Children.Add(label);

        Border track = new()
        {
            Height = 10,
            CornerRadius = new CornerRadius(5),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 10, 0),
        };
        track.SetResourceReference(Border.BackgroundProperty, "Bg2");
        Border fill = new() { CornerRadius = new CornerRadius(5), HorizontalAlignment = HorizontalAlignment.Left, Background = new SolidColorBrush(color) };
        track.Child = fill;
        // The fill width can only be set once layout has sized the track, so it follows
        // `SizeChanged`. Non-zero entries get at least 3 px; zero stays empty.
        track.SizeChanged += (_, e) => fill.Width = Math.Max(size > 0 ? 3 : 0, e.NewSize.Width * share);
        Grid.SetColumn(track, 1);
        grid.Children.Add(track);

        TextBlock value = new()
        {
            Text = $"{Format.Size(size)}  ·  {share:P1}",
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12,
        };
        value.SetResourceReference(TextBlock.FontFamilyProperty, "MonoFont");
        Grid.SetColumn(value, 2);
        grid.Children.Add(value);

        return grid;
    }

    /// <summary>
    /// Item type for the largest-files list. The computed properties are formatted text for
    /// display, and `Folder` is empty when the path has no directory part.
    /// </summary>
    private sealed record LargestRow(string Name, string Path, long Size, DateTime Modified)
    {
        public string SizeText => Format.Size(Size);
        public string ModifiedText => Modified.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
        public string Folder => System.IO.Path.GetDirectoryName(Path) ?? "";
    }

    // ---- File operations ----

    private void OnUp(object sender, RoutedEventArgs e)
    {
        // Disabled at the scan root, where the focus has no parent.
        if (_focus?.Parent is { } parent)
        {
            SetFocus(parent, selectInTree: true);
        }
    }

    private string? SelectedPath
    {
        get
        {
            // The selected row wins unless it is a summary row, which has no real path; otherwise
            // the focused folder is used.
            if (Tree.SelectedItem is TreeRow row && row.IsMore is false)
            {
                return row.FullPath;
            }

            return _focus?.FullPath;
        }
    }

    private void OnReveal(object sender, RoutedEventArgs e)
    {
        if (SelectedPath is { } path)
        {
            Shell.Reveal(path);
        }
    }

    private void OnOpenItem(object sender, RoutedEventArgs e)
    {
        if (SelectedPath is { } path)
        {
            Shell.Open(path);
        }
    }

    private void OnCopyPath(object sender, RoutedEventArgs e)
    {
        if (SelectedPath is { } path)
        {
            Clipboard.SetText(path);
            Flash("Pfad kopiert");
        }
    }

    private void OnDelete(object sender, RoutedEventArgs e)
    {
        // Only real folder or file rows in the tree can be deleted via this path.
        if (Tree.SelectedItem is not TreeRow row || row.IsMore)
        {
            return;
        }

        // A folder row with no parent is the scan root.
        if (row.IsFolder && row.Dir.Parent is null)
        {
            return; // never delete a drive root
        }

        string path = row.FullPath;
        DeleteToRecycleBin(path, row.IsFolder ? row.Dir : null, row.IsFile ? row.Dir : null, row.File?.Name);
    }

    /// <param name="fileName">When deleting a file row, the file's name, so the scan tree can be patched.</param>
    private void DeleteToRecycleBin(string path, DirNode? folder, DirNode? parentOfFile, string? fileName)
    {
        // Size is captured before deletion for the prompt and the final message. For a file it is
        // looked up by name, and it falls back to 0 when nothing matches.
        long size = folder?.Size ?? parentOfFile?.Files.FirstOrDefault(f => f.Name == fileName).Size ?? 0;

        if (MessageDialog.Show(this, "In den Papierkorb", $"„{Path.GetFileName(path)}“ ({Format.Size(size)}) in den Papierkorb verschieben?\n\n{path}", MessageBoxButton.YesNo, DialogIcon.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            // A false return stops here without touching the scan tree, so the in-memory data only
            // changes after the shell reports success.
            if (!RecycleBin.Send(path, new WindowInteropHelper(this).Handle))
            {
                return;
            }
        }
        catch (Exception ex)
        {
            MessageDialog.Show(this, "In den Papierkorb", ex.Message, MessageBoxButton.OK, DialogIcon.Error);
            return;
        }

        // Patch the scan tree in place instead of rescanning.
        if (folder is not null)
        {
            DirNode? parent = folder.Parent;
            folder.Detach();
            // Removes the folder's own row and every row of its descendants. `IsInside` excludes
            // the node itself, which is why equality is also checked.
            RemoveRows(r => r.Dir == folder || IsInside(r.Dir, folder));

            // && binds tighter than ||, so this reads "focus lies below the deleted folder, or is
            // that folder, or its parent". IsInside alone excludes the node itself. A focused parent
            // is cleared too, since SetFocus would otherwise return early and keep the old totals.
            if (_focus is not null && IsInside(_focus, folder) || _focus == folder || _focus == parent)
            {
                _focus = null;
            }

            if (parent is not null)
            {
                // Re-focusing the parent after `_focus` was cleared forces its header and
                // statistics to show the reduced totals.
                SetFocus(parent, selectInTree: false);
            }
        }
        else if (parentOfFile is not null && fileName is not null)
        {
            parentOfFile.RemoveFile(fileName);
            RemoveRows(r => r.IsFile && r.Dir == parentOfFile && r.File!.Value.Name == fileName);

            // Cleared so that `SetFocus` does not return early for the same folder and keep its
            // old totals.
            _focus = null;
            SetFocus(parentOfFile, selectInTree: false);
        }

        // Ancestor sizes changed, so every visible row re-reads its values.
        foreach (TreeRow r in _rows)
        {
            r.Refresh();
        }
        // Reassigns the treemap root; after a folder deletion where no branch above set a new
        // focus, this may be null.
        Map.Root = _focus;
        Flash($"{Format.Size(size)} in den Papierkorb verschoben");
    }

    private static bool IsInside(DirNode node, DirNode ancestor)
    {
        // Starts at the parent, so a node is never inside itself.
        for (DirNode? n = node.Parent; n is not null; n = n.Parent)
        {
            if (n == ancestor)
            {
                return true;
            }
        }

        return false;
    }

    private void RemoveRows(Func<TreeRow, bool> predicate)
    {
        // Iterating backwards keeps the not-yet-checked indices valid while rows are removed.
        for (int i = _rows.Count - 1; i >= 0; i--)
        {
            if (predicate(_rows[i]))
            {
                _rows.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Context menu for a treemap item. Folders get zoom and rescan entries, files get open. A
    /// folder without a parent is offered no delete entry.
    /// </summary>
    private void ShowItemMenu(string path, DirNode dir, FileEntry? file)
    {
        ContextMenu menu = new();
        // Local helper that wires each menu entry to its action.
        void Add(string text, Action a)
        {
            MenuItem item = new() { Header = text };
            item.Click += (_, _) => a();
            menu.Items.Add(item);
        }

        Add("Im Explorer zeigen", () => Shell.Reveal(path));

        if (file is null)
        {
            Add("Hineinzoomen", () => SetFocus(dir, selectInTree: true));
            Add("Ab hier neu scannen", () => _ = ScanAsync(path));
        }
        else
        {
            Add("Öffnen", () => Shell.Open(path));
        }

        Add("Pfad kopieren", () => Clipboard.SetText(path));
        menu.Items.Add(new Separator());

        if (file is null)
        {
            if (dir.Parent is not null)
            {
                Add("In den Papierkorb", () => DeleteToRecycleBin(path, dir, null, null));
            }
        }
        else
        {
            Add("In den Papierkorb", () => DeleteToRecycleBin(path, null, dir, file.Value.Name));
        }

        menu.IsOpen = true;
    }

    private void OnLargestDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (LargestView.SelectedItem is LargestRow row)
        {
            Shell.Reveal(row.Path);
        }
    }

    private void OnLargestReveal(object sender, RoutedEventArgs e)
    {
        if (LargestView.SelectedItem is LargestRow row)
        {
            Shell.Reveal(row.Path);
        }
    }

    private void OnLargestCopy(object sender, RoutedEventArgs e)
    {
        if (LargestView.SelectedItem is LargestRow row)
        {
            Clipboard.SetText(row.Path);
        }
    }

    private void OnLargestDelete(object sender, RoutedEventArgs e)
    {
        if (LargestView.SelectedItem is not LargestRow row || _result is null)
        {
            return;
        }

        // The largest-files list holds paths only, so the owning node is found by a
        // case-insensitive match on the directory path.
        string dirPath = Path.GetDirectoryName(row.Path)!;
        DirNode? dir = _result.Root.Descendants().FirstOrDefault(d => string.Equals(d.FullPath, dirPath, StringComparison.OrdinalIgnoreCase));
        if (dir is null)
        {
            return;
        }

        DeleteToRecycleBin(row.Path, null, dir, row.Name);
        // Rebuilds the list so the deleted file no longer shows; this also runs when the deletion
        // was declined.
        RefreshSideView();
    }

    private void OnExport(object sender, RoutedEventArgs e)
    {
        DirNode? dir = _focus ?? _result?.Root;
        if (dir is null)
        {
            return;
        }

        // Strips invalid file-name characters, and for a root trims trailing backslash and colon,
        // e.g. a drive root `C:\` becomes `C`.
        string name = string.Concat((dir.Parent is null ? dir.FullPath.TrimEnd('\\', ':') : dir.Name).Split(Path.GetInvalidFileNameChars()));
        SaveFileDialog dialog = new()
        {
            Filter = "CSV (Semikolon)|*.csv",
            FileName = $"NeoTree {name} {DateTime.Now:yyyy-MM-dd}.csv",
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            // The export covers the focused folder, or the scan root if nothing is focused, with
            // `int.MaxValue` passed as the limit. `UTF8Encoding(true)` writes a byte order mark.
            File.WriteAllText(dialog.FileName, Statistics.ExportCsv(dir, int.MaxValue), new UTF8Encoding(true));
            Flash("Exportiert: " + dialog.FileName);
        }
        catch (Exception ex)
        {
            MessageDialog.Show(this, "Export", ex.Message, MessageBoxButton.OK, DialogIcon.Error);
        }
    }

    private void OnToggleAllocated(object sender, RoutedEventArgs e)
    {
        _settings.ShowAllocated = !_settings.ShowAllocated;
        _settings.Save();
        // The flag is static, so every row switches together and each one only needs a refresh.
        TreeRow.ShowAllocated = _settings.ShowAllocated;

        foreach (TreeRow row in _rows)
        {
            row.Refresh();
        }

        UpdateAllocButton();
    }

    private void UpdateAllocButton()
    {
        AllocButton.Label = _settings.ShowAllocated ? "Belegt" : "Größe";
        AllocButton.ToolTip = _settings.ShowAllocated
            ? "Angezeigt: belegter Platz auf dem Datenträger (auf Cluster gerundet, geschätzt). Klicken für echte Dateigröße."
            : "Angezeigt: echte Dateigröße. Klicken für belegten Platz auf dem Datenträger.";
    }

    private void OnShellIntegration(object sender, RoutedEventArgs e)
    {
        // Small button: toggle directly.
        ShellToggle.IsChecked = !ShellIntegration.IsRegistered;
        OnShellToggle(sender, e);
    }

    private void OnShellToggle(object sender, RoutedEventArgs e)
    {
        try
        {
            if (ShellToggle.IsChecked == true)
            {
                ShellIntegration.Register();
            }
            else
            {
                ShellIntegration.Unregister();
            }

            Flash(ShellIntegration.IsRegistered ? "Explorer-Kontextmenü eingerichtet" : "Explorer-Kontextmenü entfernt");
        }
        catch (Exception ex)
        {
            MessageDialog.Show(this, "Explorer-Kontextmenü", ex.Message, MessageBoxButton.OK, DialogIcon.Error);
        }

        // Runs even after an error, so the checkbox always reflects the real registration state
        // rather than the click.
        RefreshShellState();
    }

    private void RefreshShellState()
    {
        bool registered = ShellIntegration.IsRegistered;
        ShellToggle.IsChecked = registered;
        ShellInfo.Text = registered
            ? ShellIntegration.PointsToThisExe
                ? "Eingerichtet für diesen Ort von NeoTree. Unter Windows 11 unter „Weitere Optionen anzeigen“."
                : "Eingerichtet, zeigt aber auf einen anderen Ort von NeoTree. Aus- und wieder einschalten, um diesen Ort zu verwenden."
            : "Fügt „Mit NeoTree analysieren“ zum Rechtsklick-Menü von Ordnern und Laufwerken hinzu – nur für dein Benutzerkonto, ohne Adminrechte.";
        ShellButton.Label = registered ? "Explorer-Menü ✓" : "Explorer-Menü";
    }

    private void OnToggleTheme(object sender, RoutedEventArgs e)
    {
        _settings.Theme = App.IsDark ? "Neon" : "Dark";
        _settings.Save();
        App.LoadTheme(_settings.Theme);
        // The treemap draws its own visuals, so it must be redrawn to pick up the new theme
        // colours.
        Map.InvalidateVisual();
    }

    private void OnAbout(object sender, RoutedEventArgs e) => AboutDialog.Show(this);

    // ---- Shortcuts ----

    private void OnShortcut(object sender, KeyEventArgs e)
    {
        // Handled on window preview, so these keys are seen before any child control handles them.
        bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        switch (e.Key)
        {
            case Key.O when ctrl:
                OnChooseFolder(sender, e);
                e.Handled = true;
                break;
            case Key.F5:
                OnRescan(sender, e);
                e.Handled = true;
                break;
            case Key.Escape when _scanCts is not null:
                _scanCts.Cancel();
                e.Handled = true;
                break;
            // Backspace goes up a level, but not while a text box has focus, so typing is
            // unaffected.
            case Key.Back when _focus?.Parent is not null && Keyboard.FocusedElement is not TextBox:
                OnUp(sender, e);
                e.Handled = true;
                break;
            // Delete and Ctrl+C act only while the tree has keyboard focus, so they do not fire
            // from other panes.
            case Key.Delete when Tree.IsKeyboardFocusWithin:
                OnDelete(sender, e);
                e.Handled = true;
                break;
            case Key.C when ctrl && Tree.IsKeyboardFocusWithin:
                OnCopyPath(sender, e);
                e.Handled = true;
                break;
        }
    }

    private void UpdateButtons()
    {
        // Every button state is derived from `_scanCts`, `_result`, `_focus` and `_lastPath`, so
        // this must be called after any of them changes.
        bool scanning = _scanCts is not null;
        bool hasResult = _result is not null;

        StopButton.IsEnabled = scanning;
        RescanButton.IsEnabled = !scanning && (hasResult || _lastPath is not null);
        UpButton.IsEnabled = !scanning && _focus?.Parent is not null;
        RevealButton.IsEnabled = DeleteButton.IsEnabled = ExportButton.IsEnabled = !scanning && hasResult;
        DriveButton.IsEnabled = !scanning;
    }

    private void UpdateStatus()
    {
        // Also runs from the timer after a flash, restoring the permanent status text.
        if (_result is null)
        {
            StatusText.Text = "Bereit – Laufwerk oder Ordner wählen";
            return;
        }

        DirNode root = _result.Root;
        StatusText.Text = $"{root.FullPath} · {Format.Size(root.Size)} · {Format.Count(root.FileCount)} Dateien · {Format.Count(root.FolderCount)} Ordner";
        StatusRight.Text = $"gescannt {_result.ScannedAtUtc.ToLocalTime():HH:mm} in {_result.Elapsed.TotalSeconds:0.0} s";
    }

    /// <summary>
    /// Public entry so other classes can post a temporary status message.
    /// </summary>
    public void StatusFlash(string text, double seconds = 4) => Flash(text, seconds);

    private void Flash(string text, double seconds = 4)
    {
        StatusText.Text = text;
        // Stopping first restarts the countdown, so a newer flash gets its full duration and
        // overrides an older one.
        _statusTimer.Stop();
        _statusTimer.Interval = TimeSpan.FromSeconds(seconds);
        _statusTimer.Start();
    }

    private void OnSplitterDone(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        // Stored as-is; `ShowResult` clamps it when it is applied.
        _settings.TreeWidth = TreeColumn.ActualWidth;
        _settings.Save();
    }

    private void OnMinimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void OnMaximize(object sender, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    private void OnCloseWindow(object sender, RoutedEventArgs e) => Close();

    private void RestoreWindow()
    {
        AppSettings s = _settings;
        // The saved position is used only if it is a number and lies within the virtual screen
        // with margins: left above screen-left minus 50, top above screen-top minus 50, and left
        // below screen-right minus 100. E.g. on a 1920-wide screen starting at 0, a left of 1850
        // fails and default placement is kept.
        if (!double.IsNaN(s.WindowLeft) && !double.IsNaN(s.WindowTop) &&
            s.WindowLeft > SystemParameters.VirtualScreenLeft - 50 && s.WindowTop > SystemParameters.VirtualScreenTop - 50 &&
            s.WindowLeft < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - 100)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = s.WindowLeft;
            Top = s.WindowTop;
        }

        // Saved sizes smaller than the XAML minimums are raised to them.
        Width = Math.Max(MinWidth, s.WindowWidth);
        Height = Math.Max(MinHeight, s.WindowHeight);

        // Maximizing after setting the size keeps the saved size as the normal-state bounds.
        if (s.WindowMaximized)
        {
            WindowState = WindowState.Maximized;
        }
    }

    private void SaveWindow()
    {
        AppSettings s = _settings;
        s.WindowMaximized = WindowState == WindowState.Maximized;
        // `RestoreBounds` gives the normal-state bounds even while maximized; an empty rect leaves
        // the old values untouched.
        Rect bounds = RestoreBounds;
        if (!bounds.IsEmpty)
        {
            s.WindowLeft = bounds.Left;
            s.WindowTop = bounds.Top;
            s.WindowWidth = bounds.Width;
            s.WindowHeight = bounds.Height;
        }
        s.Save();
    }
}
