/*
 * Switches a window's title bar between dark and light by setting the immersive dark-mode
 * attribute through DwmSetWindowAttribute.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace App.UI.Views;

internal static class DwmTitleBar
{
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE_PRE20H1 = 19;

    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

    public static void Apply(Window window, bool dark)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        // The handle is zero until the window's HWND has been created, and then nothing is
        // applied.
        if (hwnd == IntPtr.Zero)
        {
            return;
        }

        // DWM reads an int flag, 1 for dark and 0 for light. Both attribute ids get the same
        // value, and the returned HRESULTs are ignored, so a rejected attribute fails silently.
        var value = dark ? 1 : 0;
        DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref value, sizeof(int));
        DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE_PRE20H1, ref value, sizeof(int));
    }
}
