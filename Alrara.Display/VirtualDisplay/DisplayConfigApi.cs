using System.Runtime.InteropServices;
using PhoneLink.Core;

namespace Alrara.Display.VirtualDisplay;

/// <summary>
/// The Windows display-configuration (CCD) calls behind WindowsDisplayEnvironment. The virtual
/// monitor is recognised by <see cref="VddSettings.EdidTag"/> in its EDID ids, friendly name or
/// device path; it is addressed by its GDI name (\\.\DISPLAYn).
/// </summary>
public static class DisplayConfigApi
{
    /// <summary>The GDI name of the active source showing the VDD's monitor; null when it isn't shown.</summary>
    public static string? FindVddMonitor()
    {
        foreach (var p in Paths(QDC_ONLY_ACTIVE_PATHS))
            if (IsVdd(p) && SourceName(p) is { Length: > 0 } name) return name;
        return null;
    }

    /// <summary>The VDD's target is there but no active path leads to it (Windows left it out of the topology).</summary>
    public static bool VddTargetInactive()
    {
        bool present = false;
        foreach (var p in Paths(QDC_ALL_PATHS))
        {
            // All paths list the target once per source it could show: any active one means it is shown.
            if (p.targetInfo.targetAvailable == 0 || !IsVdd(p)) continue;
            if ((p.flags & DISPLAYCONFIG_PATH_ACTIVE) != 0) return false;
            present = true;
        }
        return present;
    }

    public static void ExtendTopology()
    {
        int rc = SetDisplayConfig(0, null, 0, null, SDC_TOPOLOGY_EXTEND | SDC_APPLY);
        if (rc != 0) PhoneLinkLog.Warn($"SetDisplayConfig(extend): error {rc}");
    }

    /// <summary>Mode and desktop position in one go: staged in the registry, then applied together.
    /// Returns the DISP_CHANGE code (0 = done).</summary>
    public static int SetModeAndPosition(string gdiName, int w, int h, int hz, int x, int y)
    {
        var dm = new DEVMODE
        {
            dmSize = (ushort)Marshal.SizeOf<DEVMODE>(),
            dmFields = DM_POSITION | DM_PELSWIDTH | DM_PELSHEIGHT | DM_DISPLAYFREQUENCY,
            dmPositionX = x, dmPositionY = y, dmPelsWidth = (uint)w, dmPelsHeight = (uint)h, dmDisplayFrequency = (uint)hz,
        };
        int rc = ChangeDisplaySettingsExW(gdiName, ref dm, 0, CDS_UPDATEREGISTRY | CDS_NORESET, 0);
        // The staged change takes effect with an empty call; without it Windows waits for the next mode change.
        if (rc == 0) rc = ChangeDisplaySettingsExW(null, 0, 0, 0, 0);
        if (rc != 0) PhoneLinkLog.Warn($"ChangeDisplaySettingsEx {gdiName} {w}x{h}@{hz} at {x},{y}: {rc}");
        return rc;
    }

    /// <summary>Sets the scale ("Make everything bigger") of the monitor behind gdiName. The DPI
    /// device info counts in steps relative to the monitor's recommended scale.</summary>
    public static bool SetScale(string gdiName, int percent)
    {
        foreach (var p in Paths(QDC_ONLY_ACTIVE_PATHS))
        {
            if (!string.Equals(SourceName(p), gdiName, StringComparison.OrdinalIgnoreCase)) continue;
            var get = new DPI_GET { header = Header(DISPLAYCONFIG_DEVICE_INFO_GET_DPI_SCALE, Marshal.SizeOf<DPI_GET>(), p.sourceInfo.adapterId, p.sourceInfo.id) };
            if (DisplayConfigGetDeviceInfo(ref get) != 0) return false;
            int rel = Arrangement.RelativeScale(percent, get.minScaleRel, get.maxScaleRel);
            if (rel == get.curScaleRel) return true;
            var set = new DPI_SET { header = Header(DISPLAYCONFIG_DEVICE_INFO_SET_DPI_SCALE, Marshal.SizeOf<DPI_SET>(), p.sourceInfo.adapterId, p.sourceInfo.id), scaleRel = rel };
            return DisplayConfigSetDeviceInfo(ref set) == 0;
        }
        return false;
    }

    private static bool IsVdd(in PATH_INFO p)
    {
        var t = new TARGET_NAME { header = Header(DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME, Marshal.SizeOf<TARGET_NAME>(), p.targetInfo.adapterId, p.targetInfo.id) };
        if (DisplayConfigGetDeviceInfo(ref t) != 0) return false;
        const StringComparison ic = StringComparison.OrdinalIgnoreCase;
        if (t.monitorDevicePath?.Contains(VddSettings.EdidTag, ic) == true || t.monitorFriendlyDeviceName?.Contains(VddSettings.EdidTag, ic) == true)
            return true;
        if ((t.flags & EDID_IDS_VALID) == 0) return false;
        // The EDID manufacturer id comes byte-swapped: three 5-bit letters ('A' = 1), then the product code in hex.
        int m = (ushort)((t.edidManufactureId >> 8) | (t.edidManufactureId << 8));
        string pnp = $"{(char)('@' + ((m >> 10) & 31))}{(char)('@' + ((m >> 5) & 31))}{(char)('@' + (m & 31))}{t.edidProductCodeId:X4}";
        return pnp.Equals(VddSettings.EdidTag, ic);
    }

    private static string? SourceName(in PATH_INFO p)
    {
        var s = new SOURCE_NAME { header = Header(DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME, Marshal.SizeOf<SOURCE_NAME>(), p.sourceInfo.adapterId, p.sourceInfo.id) };
        return DisplayConfigGetDeviceInfo(ref s) == 0 ? s.viewGdiDeviceName : null;
    }

    private static PATH_INFO[] Paths(uint flags)
    {
        // The topology can change between the size query and the query itself: ask again then.
        for (int attempt = 0; attempt < 5; attempt++)
        {
            if (GetDisplayConfigBufferSizes(flags, out uint np, out uint nm) != 0) return [];
            var paths = new PATH_INFO[np];
            var modes = new MODE_INFO[nm];
            int rc = QueryDisplayConfig(flags, ref np, paths, ref nm, modes, 0);
            if (rc == 0) return paths[..(int)np];
            if (rc != ERROR_INSUFFICIENT_BUFFER) return [];
        }
        return [];
    }

    private static DEVICE_INFO_HEADER Header(int type, int size, LUID adapter, uint id) =>
        new() { type = type, size = (uint)size, adapterId = adapter, id = id };

    // ---- user32 interop (wingdi.h) --------------------------------------------------------

    private const uint QDC_ALL_PATHS = 1, QDC_ONLY_ACTIVE_PATHS = 2, DISPLAYCONFIG_PATH_ACTIVE = 1;
    private const uint SDC_TOPOLOGY_EXTEND = 0x4, SDC_APPLY = 0x80;
    private const int ERROR_INSUFFICIENT_BUFFER = 122;
    private const int DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME = 1, DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME = 2;
    // Not in the SDK headers, but what the Settings app itself uses for the scale.
    private const int DISPLAYCONFIG_DEVICE_INFO_GET_DPI_SCALE = -3, DISPLAYCONFIG_DEVICE_INFO_SET_DPI_SCALE = -4;
    private const uint EDID_IDS_VALID = 0x4;
    private const uint DM_POSITION = 0x20, DM_PELSWIDTH = 0x80000, DM_PELSHEIGHT = 0x100000, DM_DISPLAYFREQUENCY = 0x400000;
    private const uint CDS_UPDATEREGISTRY = 0x1, CDS_NORESET = 0x10000000;

    [StructLayout(LayoutKind.Sequential)] private struct LUID { public uint LowPart; public int HighPart; }

    [StructLayout(LayoutKind.Sequential)]
    private struct PATH_SOURCE_INFO { public LUID adapterId; public uint id, modeInfoIdx, statusFlags; }

    [StructLayout(LayoutKind.Sequential)]
    private struct PATH_TARGET_INFO
    {
        public LUID adapterId;
        public uint id, modeInfoIdx;
        public int outputTechnology, rotation, scaling;
        public uint refreshNumerator, refreshDenominator;
        public int scanLineOrdering, targetAvailable;
        public uint statusFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PATH_INFO { public PATH_SOURCE_INFO sourceInfo; public PATH_TARGET_INFO targetInfo; public uint flags; }

    /// <summary>Only passed through: the union after the header is never read.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 64)]
    private struct MODE_INFO { public uint infoType, id; public LUID adapterId; }

    [StructLayout(LayoutKind.Sequential)]
    private struct DEVICE_INFO_HEADER { public int type; public uint size; public LUID adapterId; public uint id; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SOURCE_NAME
    {
        public DEVICE_INFO_HEADER header;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string viewGdiDeviceName;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct TARGET_NAME
    {
        public DEVICE_INFO_HEADER header;
        public uint flags;
        public int outputTechnology;
        public ushort edidManufactureId, edidProductCodeId;
        public uint connectorInstance;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string monitorFriendlyDeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string monitorDevicePath;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DPI_GET { public DEVICE_INFO_HEADER header; public int minScaleRel, curScaleRel, maxScaleRel; }

    [StructLayout(LayoutKind.Sequential)]
    private struct DPI_SET { public DEVICE_INFO_HEADER header; public int scaleRel; }

    /// <summary>DEVMODEW with the display half of its unions.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public ushort dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
        public uint dmFields;
        public int dmPositionX, dmPositionY;
        public uint dmDisplayOrientation, dmDisplayFixedOutput;
        public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public ushort dmLogPixels;
        public uint dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
        public uint dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
    }

    [DllImport("user32.dll")]
    private static extern int GetDisplayConfigBufferSizes(uint flags, out uint numPaths, out uint numModes);
    [DllImport("user32.dll")]
    private static extern int QueryDisplayConfig(uint flags, ref uint numPaths, [Out] PATH_INFO[] paths,
        ref uint numModes, [Out] MODE_INFO[] modes, nint topologyId);
    [DllImport("user32.dll")]
    private static extern int SetDisplayConfig(uint numPaths, PATH_INFO[]? paths, uint numModes, MODE_INFO[]? modes, uint flags);
    [DllImport("user32.dll")] private static extern int DisplayConfigGetDeviceInfo(ref SOURCE_NAME info);
    [DllImport("user32.dll")] private static extern int DisplayConfigGetDeviceInfo(ref TARGET_NAME info);
    [DllImport("user32.dll")] private static extern int DisplayConfigGetDeviceInfo(ref DPI_GET info);
    [DllImport("user32.dll")] private static extern int DisplayConfigSetDeviceInfo(ref DPI_SET info);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ChangeDisplaySettingsExW(string? device, ref DEVMODE mode, nint hwnd, uint flags, nint param);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ChangeDisplaySettingsExW(string? device, nint mode, nint hwnd, uint flags, nint param);
}
