using System.IO;
using System.Runtime.InteropServices;

namespace NeoTree.Services;

/// <summary>Verschiebt Dateien und Ordner über die Shell in den Papierkorb.</summary>
public static class RecycleBin
{
    private const uint FO_DELETE = 3;
    private const ushort FOF_NOCONFIRMATION = 0x0010;   // NeoTree has already asked
    private const ushort FOF_ALLOWUNDO = 0x0040;        // Papierkorb statt endgültig löschen
    private const ushort FOF_WANTNUKEWARNING = 0x4000;  // warn when the item can't go to the bin

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public IntPtr hwnd;
        public uint wFunc;
        public string pFrom;
        public string? pTo;
        public ushort fFlags;
        [MarshalAs(UnmanagedType.Bool)] public bool fAnyOperationsAborted;
        public IntPtr hNameMappings;
        public string? lpszProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref SHFILEOPSTRUCT op);

    /// <summary>
    /// True when the item was moved, false when the user aborted; any other failure throws with
    /// the shell's error code.
    /// </summary>
    public static bool Send(string path, IntPtr owner)
    {
        SHFILEOPSTRUCT op = new()
        {
            hwnd = owner,
            wFunc = FO_DELETE,
            // The list of paths ends with two NUL characters.
            pFrom = path + "\0\0",
            fFlags = FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_WANTNUKEWARNING,
        };

        int error = SHFileOperation(ref op);
        if (op.fAnyOperationsAborted)
        {
            return false;
        }

        if (error != 0)
        {
            throw new IOException($"„{path}“ konnte nicht in den Papierkorb verschoben werden (Fehler 0x{error:X}).");
        }

        return true;
    }
}
