/*
 * Builds a case-sensitive extension-to-category table once, on first use of the class, and answers
 * lookups from it, falling back to Sonstige; Label gives each category its display text.
 */
namespace NeoTree.Core.Scanning;

/// <summary>
/// Maps a file extension to its category. Unknown extensions count as "Sonstige".
/// </summary>
public static class FileCategories
{
    /// <summary>
    /// Filled once during type initialization and only read afterwards.
    /// </summary>
    private static readonly Dictionary<string, FileCategory> Map = Build();

    private static Dictionary<string, FileCategory> Build()
    {
        // Ordinal comparison is case-sensitive, so "JPG" or ".jpg" falls to Sonstige.
        var d = new Dictionary<string, FileCategory>(StringComparer.Ordinal);
        void Add(FileCategory c, string list)
        {
            // Empty pieces from repeated spaces are dropped; an extension listed twice keeps the
            // category of the later Add.
            foreach (var e in list.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                d[e] = c;
        }

        Add(FileCategory.Bilder, "jpg jpeg png gif bmp tif tiff webp heic heif raw cr2 cr3 nef arw dng psd ai svg ico avif jxl");
        Add(FileCategory.Videos, "mp4 mkv avi mov wmv m4v webm mpg mpeg ts m2ts vob flv 3gp");
        Add(FileCategory.Audio, "mp3 wav flac aac ogg opus m4a wma aiff mid midi");
        Add(FileCategory.Dokumente, "pdf doc docx xls xlsx xlsm ppt pptx odt ods odp rtf txt md csv epub one msg eml vsdx pub");
        Add(FileCategory.Archive, "zip 7z rar tar gz tgz zst tzst xz bz2 iso img vhd vhdx wim cab br");
        Add(FileCategory.Programme, "exe msi msix appx dll sys ocx cpl scr com jar apk");
        // Runs after Videos, so "ts" ends up as Code.
        Add(FileCategory.Code, "cs js ts tsx jsx py java c cpp h hpp go rs php rb swift kt sql json xml yaml yml html css scss sh ps1 bat cmd sln csproj");
        Add(FileCategory.System, "log tmp temp bak old dmp etl evtx cache db sqlite pak dat bin pf");
        return d;
    }

    /// <summary>Category of a (lower-case, dot-less) extension.</summary>
    public static FileCategory Of(string extension)
        => Map.GetValueOrDefault(extension, FileCategory.Sonstige);

    /// <summary>
    /// Any value without its own arm, Sonstige included, is labelled "Sonstige".
    /// </summary>
    public static string Label(FileCategory c) => c switch
    {
        FileCategory.Bilder => "Bilder",
        FileCategory.Videos => "Videos",
        FileCategory.Audio => "Audio",
        FileCategory.Dokumente => "Dokumente",
        FileCategory.Archive => "Archive & Abbilder",
        FileCategory.Programme => "Programme",
        FileCategory.Code => "Quelltext & Daten",
        FileCategory.System => "System, Logs & Temp",
        _ => "Sonstige"
    };
}
