/*
 * Declares the Win32 entry points and flag values the cleaner uses. shell32 supplies recycle-bin
 * query and emptying and shell file operations; kernel32 supplies delayed deletion and long path
 * names. The structs are marshalled sequentially with Unicode strings, so field order and field
 * types must match the native layouts.
 */
using System.Runtime.InteropServices;

namespace DradeLix.Core;

/// <summary>shell32 / kernel32 P/Invoke：回收站查询与清空、移入回收站、重启后删除、长路径名。</summary>
internal static class Native
{
    [StructLayout(LayoutKind.Sequential)]
    public struct SHQUERYRBINFO
    {
        /// <summary>
        /// The native API expects cbSize to hold the marshalled size of this struct before the
        /// call.
        /// </summary>
        public int cbSize;
        public long i64Size;
        public long i64NumItems;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern int SHQueryRecycleBin(string pszRootPath, ref SHQUERYRBINFO pSHQueryRBInfo);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern int SHEmptyRecycleBin(IntPtr hwnd, string pszRootPath, uint dwFlags);

    /// <summary>
    /// The SHERB flags combine with bitwise OR; Cleaner passes all three to empty a bin without any
    /// dialog, progress or sound.
    /// </summary>
    public const uint SHERB_NOCONFIRMATION = 0x1;
    public const uint SHERB_NOPROGRESSUI = 0x2;
    public const uint SHERB_NOSOUND = 0x4;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct SHFILEOPSTRUCT
    {
        /// <summary>
        /// The field order follows the native structure; reordering or resizing a field breaks
        /// marshalling.
        /// </summary>
        public IntPtr hwnd;
        public uint wFunc;
        /// <summary>Must end in a double NUL: the path plus "\0", and the marshaller adds one.</summary>
        public string pFrom;
        public string? pTo;
        /// <summary>
        /// This field is 16 bits wide natively, which is why the FOF_ constants are ushort.
        /// </summary>
        public ushort fFlags;
        /// <summary>
        /// Set nonzero by the shell when any part of the operation was cancelled; Cleaner treats
        /// that as failure.
        /// </summary>
        public int fAnyOperationsAborted;
        public IntPtr hNameMappings;
        public string? lpszProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern int SHFileOperation(ref SHFILEOPSTRUCT lpFileOp);

    public const uint FO_DELETE = 0x3;
    public const ushort FOF_SILENT = 0x4;
    public const ushort FOF_NOCONFIRMATION = 0x10;
    public const ushort FOF_ALLOWUNDO = 0x40;
    public const ushort FOF_NOERRORUI = 0x400;

    /// <summary>
    /// SetLastError lets a caller read the Win32 error through Marshal.GetLastWin32Error after a
    /// false return.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool MoveFileEx(string lpExistingFileName, string? lpNewFileName, int dwFlags);

    public const int MOVEFILE_DELAY_UNTIL_REBOOT = 0x4;

    /// <summary>
    /// Returns the count of characters written, the buffer size needed when cchBuffer is too small,
    /// or 0 on failure.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern uint GetLongPathName(string lpszShortPath, System.Text.StringBuilder lpszLongPath, uint cchBuffer);
}
