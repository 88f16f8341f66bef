/*
 * The Windows folder dialog (shell SHBrowseForFolder), opened on its own STA thread and starting
 * at the given folder. Returns null on cancel, and on any other system.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace CW_NativeOptionsAudioVideo;

/// <summary>
/// PickFolder returns the chosen filesystem path or null; any exception inside the dialog is logged
/// and turned into null rather than thrown to the caller.
/// </summary>
internal static class FolderPicker
{
    /// <summary>
    /// Fields stay in this order because the struct is passed by reference to the shell call; the
    /// Unicode charset makes Title marshal as a wide string for the W entry point.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct BrowseInfo
    {
        public IntPtr Owner, Root, DisplayName;
        public string Title;
        public uint Flags;
        public BrowseCallback Callback;
        public IntPtr Data;
        public int Image;
    }

    private delegate int BrowseCallback(IntPtr hwnd, uint msg, IntPtr lParam, IntPtr data);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr SHBrowseForFolderW(ref BrowseInfo info);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern bool SHGetPathFromIDListW(IntPtr pidl, StringBuilder path);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr SendMessageW(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);

    // BIF_RETURNONLYFSDIRS | BIF_EDITBOX | BIF_NEWDIALOGSTYLE; BFFM_INITIALIZED; BFFM_SETSELECTIONW.
    private const uint Flags = 0x1 | 0x10 | 0x40, Initialized = 1, SetSelection = 0x467;

    public static string? PickFolder(string title, string initialDir)
    {
        // Other systems get null before any thread starts, the same result a cancel gives.
        if (!OperatingSystem.IsWindows()) return null;
        string? result = null;
        // The dialog needs a single-threaded apartment; the caller waits as for any modal dialog.
        var thread = new Thread(() => result = Show(title, initialDir));
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Join blocks the caller until the dialog closes, so result is read only after the thread
        // has written it.
        thread.Join();
        return result;
    }

    private static string? Show(string title, string initialDir)
    {
        // Native buffer for 260 UTF-16 characters (2 bytes each) that the shell fills with the
        // display name; the finally block frees it.
        var name = Marshal.AllocHGlobal(260 * 2);
        // A null initialDir becomes an empty string; this pointer travels as the callback's data
        // and then as lParam of the selection message, where wParam 1 marks it as a path string.
        var start = Marshal.StringToHGlobalUni(initialDir ?? "");
        try
        {
            // Selects the starting folder once the dialog exists.
            BrowseCallback callback = (hwnd, msg, _, data) =>
            {
                if (msg == Initialized) SendMessageW(hwnd, SetSelection, (IntPtr)1, data);
                return 0;
            };
            var info = new BrowseInfo { DisplayName = name, Title = title, Flags = Flags, Callback = callback, Data = start };
            var pidl = SHBrowseForFolderW(ref info);
            // Keeps the delegate reachable until the modal call returns, because native code holds
            // only a raw function pointer to it.
            GC.KeepAlive(callback);
            if (pidl == IntPtr.Zero) return null;
            var path = new StringBuilder(260);
            var ok = SHGetPathFromIDListW(pidl, path);
            // The shell allocates the ID list with the COM allocator, so it is freed with
            // FreeCoTaskMem once the path has been copied out.
            Marshal.FreeCoTaskMem(pidl);
            // A selection with no filesystem path gives false or an empty string, and both yield
            // null.
            return ok && path.Length > 0 ? path.ToString() : null;
        }
        catch (Exception e)
        {
            NativeOptionsAudioVideoPlugin.Log?.LogWarning("Selector de carpeta: " + e.Message);
            return null;
        }
        finally
        {
            Marshal.FreeHGlobal(name);
            Marshal.FreeHGlobal(start);
        }
    }
}
