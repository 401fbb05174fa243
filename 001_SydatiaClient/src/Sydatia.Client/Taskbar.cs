/*
 * Flashes the main window's taskbar button through Win32 FlashWindowEx, but only while that window
 * is inactive. The return value says whether a flash was requested.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Sydatia.Client;

internal static class Taskbar
{
    [DllImport("user32.dll")]
    private static extern bool FlashWindowEx(ref FlashInfo info);

    private struct FlashInfo
    {
        public uint Size;
        public nint Hwnd;
        public uint Flags;
        public uint Count;
        public uint Timeout;
    }
    private const uint Tray = 0x2;
    private const uint UntilForeground = 0xc;

    public static bool Flash()
    {
        var w = Application.Current?.MainWindow;
        if (w is null || w.IsActive) return false;

        // Count and Timeout stay 0, so flashing goes on until the window comes to the foreground.
        var info = new FlashInfo { Hwnd = new WindowInteropHelper(w).Handle, Flags = Tray | UntilForeground };
        // The API reads Size first, so it must match the marshalled struct.
        info.Size = (uint)Marshal.SizeOf(info);
        FlashWindowEx(ref info);
        return true;
    }
}
