using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using App.Annotation;

namespace App.UI.Views;

/// <summary>
/// The raw HID hook behind flip-tip auto-detect: WPF's stylus events do not carry the pen's
/// Width usage, so the window also takes raw input from digitizer pens and hands each report's
/// width to <see cref="RawHidTipState"/>, which classifies it.
/// </summary>
internal static class RawHidDigitizerMonitor
{
    private const int WM_INPUT = 0x00FF;
    private const uint RID_INPUT = 0x10000003;
    private const uint RIDI_PREPARSEDDATA = 0x20000005;
    private const uint RIM_TYPEHID = 2;
    private const uint RIDEV_REMOVE = 0x00000001;
    private const int HIDP_STATUS_SUCCESS = 0x00110000;
    private const ushort DigitizerUsagePage = 0x0D;
    private const ushort PenUsage = 0x02;
    private const ushort WidthUsage = 0x48;

    // Preparsed data per device handle, kept for the process's life: one small block per pen.
    private static readonly Dictionary<IntPtr, IntPtr> PreparsedData = new();
    private static readonly int HeaderSize = Marshal.SizeOf<RAWINPUTHEADER>();

    [StructLayout(LayoutKind.Sequential)]
    private struct RAWINPUTDEVICE
    {
        public ushort UsagePage;
        public ushort Usage;
        public uint Flags;
        public IntPtr Target;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RAWINPUTHEADER
    {
        public uint Type;
        public uint Size;
        public IntPtr Device;
        public IntPtr WParam;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterRawInputDevices(RAWINPUTDEVICE[] devices, uint count, uint size);

    [DllImport("user32.dll")]
    private static extern uint GetRawInputData(IntPtr rawInput, uint command, IntPtr data, ref uint size, uint headerSize);

    [DllImport("user32.dll", EntryPoint = "GetRawInputDeviceInfoW")]
    private static extern uint GetRawInputDeviceInfo(IntPtr device, uint command, IntPtr data, ref uint size);

    [DllImport("hid.dll")]
    private static extern int HidP_GetUsageValue(int reportType, ushort usagePage, ushort linkCollection,
        ushort usage, out uint value, IntPtr preparsedData, IntPtr report, uint reportLength);

    /// <summary>Must run once the window has an HWND (SourceInitialized).</summary>
    public static void RegisterOnWindow(Window window)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == IntPtr.Zero) return;
        var registered = Register(hwnd, 0);
        DiagnosticLogBuffer.Append("flip_timing_diagnostic.log",
            $"RawHidDigitizerMonitor.RegisterOnWindow registered={registered} at={DateTime.UtcNow:HH:mm:ss.fff}");
        HwndSource.FromHwnd(hwnd)?.AddHook(WndProc);
    }

    public static void Unhook(Window window)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == IntPtr.Zero) return;
        HwndSource.FromHwnd(hwnd)?.RemoveHook(WndProc);
        Register(IntPtr.Zero, RIDEV_REMOVE);
    }

    public static bool TryGetLatestClassification(out bool isInverted) => RawHidTipState.TryGetIsInvertedTip(out isInverted);

    public static void InvalidateSample() => RawHidTipState.Invalidate();

    private static bool Register(IntPtr hwnd, uint flags)
    {
        var device = new RAWINPUTDEVICE { UsagePage = DigitizerUsagePage, Usage = PenUsage, Flags = flags, Target = hwnd };
        return RegisterRawInputDevices(new[] { device }, 1, (uint)Marshal.SizeOf<RAWINPUTDEVICE>());
    }

    /// <summary>
    /// Reads the Width of every HID report in the message. The message is never marked handled:
    /// the default procedure must still see WM_INPUT.
    /// </summary>
    private static IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg != WM_INPUT) return IntPtr.Zero;

        uint size = 0;
        GetRawInputData(lParam, RID_INPUT, IntPtr.Zero, ref size, (uint)HeaderSize);
        if (size == 0) return IntPtr.Zero;
        var buffer = Marshal.AllocHGlobal((int)size);
        try
        {
            if (GetRawInputData(lParam, RID_INPUT, buffer, ref size, (uint)HeaderSize) != size) return IntPtr.Zero;
            var header = Marshal.PtrToStructure<RAWINPUTHEADER>(buffer);
            var preparsed = header.Type == RIM_TYPEHID ? GetPreparsedData(header.Device) : IntPtr.Zero;
            if (preparsed == IntPtr.Zero) return IntPtr.Zero;

            // RAWHID: report size, report count, then the reports back to back.
            var reportSize = (uint)Marshal.ReadInt32(buffer, HeaderSize);
            var reportCount = (uint)Marshal.ReadInt32(buffer, HeaderSize + 4);
            for (var i = 0; i < reportCount; i++)
            {
                var report = buffer + HeaderSize + 8 + (int)(i * reportSize);
                // Input report (0); link collection 0 searches every collection.
                if (HidP_GetUsageValue(0, DigitizerUsagePage, 0, WidthUsage, out var width, preparsed, report, reportSize) == HIDP_STATUS_SUCCESS)
                    RawHidTipState.ReportSample(width);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
        return IntPtr.Zero;
    }

    private static IntPtr GetPreparsedData(IntPtr device)
    {
        if (PreparsedData.TryGetValue(device, out var data)) return data;
        uint size = 0;
        GetRawInputDeviceInfo(device, RIDI_PREPARSEDDATA, IntPtr.Zero, ref size);
        if (size == 0) return IntPtr.Zero;
        data = Marshal.AllocHGlobal((int)size);
        if (GetRawInputDeviceInfo(device, RIDI_PREPARSEDDATA, data, ref size) != size)
        {
            Marshal.FreeHGlobal(data);
            return IntPtr.Zero;
        }
        PreparsedData[device] = data;
        return data;
    }
}
