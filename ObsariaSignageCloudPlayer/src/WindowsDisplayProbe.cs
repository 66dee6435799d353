/*
 * Maps each WinForms display device name to a stable identity: adapter LUID, target id, monitor
 * friendly name and the EDID bytes kept in the registry. ReadPaths enumerates the active display
 * paths and builds a lookup keyed case-insensitively by GDI device name. ProbeDevice builds that
 * lookup on first use and reuses it until Invalidate clears it. Probe first turns an OS screen
 * index into a device name. Each listed interop, registry or argument exception becomes an
 * all-null result instead of propagating.
 */
using Obsaria.Signage.Cloud.ClientCore.Rendering;
using System.Runtime.InteropServices;
using System.Security;

namespace Obsaria.Signage.Cloud.Player;

/// <summary>
/// Native Windows EDID and stable-identity probe. QueryDisplayConfig maps each WinForms
/// \\.\DISPLAYn device name to its adapter LUID, target id and monitor device path; EDID
/// comes from that monitor's Device Parameters registry key.
/// </summary>
public sealed partial class WindowsDisplayProbe : IOutputProbe
{
    /// <summary>
    /// Only active paths are enumerated, so a connected but inactive monitor never appears in the
    /// lookup.
    /// </summary>
    private const uint QdcOnlyActivePaths = 0x00000002;
    /// <summary>
    /// Request type codes for DisplayConfigGetDeviceInfo, choosing which packet layout the call
    /// fills.
    /// </summary>
    private const uint DeviceInfoGetSourceName = 1;
    private const uint DeviceInfoGetTargetName = 2;
    private const int ErrorSuccess = 0;
    /// <summary>
    /// Cached lookup; it reflects the topology at the time it was built until Invalidate sets it
    /// back to null.
    /// </summary>
    private Dictionary<string, PathEntry>? _byGdiName;

    public OutputProbeResult Probe(int osIndex)
    {
        var screens = System.Windows.Forms.Screen.AllScreens;
        // An out-of-range index, such as -1 or 2 with two screens, yields an all-null result
        // rather than an exception.
        return osIndex < 0 || osIndex >= screens.Length
            ? new OutputProbeResult((byte[]?)null, null, null, null)
            : ProbeDevice(screens[osIndex].DeviceName);
    }

    public OutputProbeResult ProbeDevice(string gdiDeviceName)
    {
        try
        {
            // If ReadPaths throws, the field stays null and the next call tries again; an empty
            // dictionary, however, is cached like any other.
            _byGdiName ??= ReadPaths();
            // A blank friendly name is reported as null, so callers need only a null check.
            return _byGdiName.TryGetValue(gdiDeviceName, out var path)
                ? new OutputProbeResult(
                    ReadEdid(path.MonitorDevicePath), path.AdapterLuid, path.TargetId,
                    string.IsNullOrWhiteSpace(path.FriendlyName) ? null : path.FriendlyName)
                : new OutputProbeResult((byte[]?)null, null, null, null);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException
            or ExternalException or InvalidOperationException or ArgumentException
            or OverflowException or UnauthorizedAccessException or SecurityException
            or IOException)
        {
            return new OutputProbeResult((byte[]?)null, null, null, null);
        }
    }

    public void Invalidate() => _byGdiName = null;

    private static Dictionary<string, PathEntry> ReadPaths()
    {
        var result = new Dictionary<string, PathEntry>(StringComparer.OrdinalIgnoreCase);
        // If the size query fails, the empty dictionary is returned and cached, and every device
        // reports nothing until Invalidate.
        if (GetDisplayConfigBufferSizes(QdcOnlyActivePaths, out uint pathCount,
            out uint modeCount) != ErrorSuccess) return result;
        var paths = new DisplayConfigPathInfo[pathCount];
        var modes = new DisplayConfigModeInfo[modeCount];
        // QueryDisplayConfig writes the actual counts back, and the loop below uses that updated
        // pathCount.
        if (QueryDisplayConfig(QdcOnlyActivePaths, ref pathCount, paths, ref modeCount, modes,
            IntPtr.Zero) != ErrorSuccess) return result;

        for (int i = 0; i < pathCount; i++)
        {
            var path = paths[i];
            var source = new DisplayConfigSourceDeviceName
            {
                Header = Header(DeviceInfoGetSourceName,
                    Marshal.SizeOf<DisplayConfigSourceDeviceName>(),
                    path.SourceInfo.AdapterId, path.SourceInfo.Id),
            };
            // A path whose source or target name cannot be read is skipped, leaving its device
            // name unmapped.
            if (DisplayConfigGetDeviceInfo(ref source) != ErrorSuccess) continue;

            var target = new DisplayConfigTargetDeviceName
            {
                Header = Header(DeviceInfoGetTargetName,
                    Marshal.SizeOf<DisplayConfigTargetDeviceName>(),
                    path.TargetInfo.AdapterId, path.TargetInfo.Id),
            };
            if (DisplayConfigGetDeviceInfo(ref target) != ErrorSuccess) continue;
            // HighPart is cast through uint before the shift to avoid sign extension; HighPart 1
            // and LowPart 16 give 4294967312.
            var luid = ((ulong)(uint)path.TargetInfo.AdapterId.HighPart << 32)
                | path.TargetInfo.AdapterId.LowPart;
            // When several paths share one source, as with a duplicated display, the last path
            // read overwrites earlier entries.
            result[source.ViewGdiDeviceName] = new PathEntry(luid, path.TargetInfo.Id,
                target.MonitorDevicePath ?? string.Empty,
                target.MonitorFriendlyDeviceName ?? string.Empty);
        }
        return result;
    }

    private static byte[]? ReadEdid(string monitorDevicePath)
    {
        if (string.IsNullOrEmpty(monitorDevicePath)) return null;
        // A path shaped like \\?\DISPLAY#X#Y#{...} is trimmed and split on '#', giving parts[1] =
        // X and parts[2] = Y for the registry path.
        var parts = monitorDevicePath.TrimStart('\\', '?', '.').Split('#');
        if (parts.Length < 3) return null;
        var path = $@"SYSTEM\CurrentControlSet\Enum\DISPLAY\{parts[1]}\{parts[2]}\Device Parameters";
        using var parameters = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(path);
        // A missing key or a non-binary EDID value both give null.
        return parameters?.GetValue("EDID") as byte[];
    }

    /// <summary>
    /// Size must equal the marshalled size of the enclosing packet, so the native call knows which
    /// layout it received.
    /// </summary>
    private static DisplayConfigDeviceInfoHeader Header(uint type, int size, Luid adapterId, uint id)
        => new()
        {
            Type = type,
            Size = (uint)size,
            AdapterId = adapterId,
            Id = id,
        };

    /// <summary>
    /// Matches the native LUID layout: an unsigned low part followed by a signed high part.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Luid
    {
        public uint LowPart;
        public int HighPart;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DisplayConfigDeviceInfoHeader
    {
        public uint Type;
        public uint Size;
        public Luid AdapterId;
        public uint Id;
    }

    /// <summary>
    /// Field order and widths mirror the native path record; QueryDisplayConfig fills the array
    /// elements directly, so reordering fields corrupts every read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DisplayConfigPathInfo
    {
        public DisplayConfigPathSourceInfo SourceInfo;
        public DisplayConfigPathTargetInfo TargetInfo;
        public uint Flags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DisplayConfigPathSourceInfo
    {
        public Luid AdapterId;
        public uint Id;
        public uint ModeInfoIdx;
        public uint StatusFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DisplayConfigPathTargetInfo
    {
        public Luid AdapterId;
        public uint Id;
        public uint ModeInfoIdx;
        public uint OutputTechnology;
        public uint Rotation;
        public uint Scaling;
        public DisplayConfigRational RefreshRate;
        public uint ScanLineOrdering;
        public int TargetAvailable;
        public uint StatusFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DisplayConfigRational
    {
        public uint Numerator;
        public uint Denominator;
    }

    /// <summary>
    /// The 32-character inline Unicode buffer is part of the struct size sent in the header.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DisplayConfigSourceDeviceName
    {
        public DisplayConfigDeviceInfoHeader Header;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string ViewGdiDeviceName;
    }

    /// <summary>
    /// The 64- and 128-character buffers must keep these sizes, or the header size no longer
    /// matches what the OS expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DisplayConfigTargetDeviceName
    {
        public DisplayConfigDeviceInfoHeader Header;
        public uint Flags;
        public uint OutputTechnology;
        public ushort EdidManufactureId;
        public ushort EdidProductCodeId;
        public uint ConnectorInstance;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string MonitorFriendlyDeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string MonitorDevicePath;
    }

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern int GetDisplayConfigBufferSizes(uint flags,
        out uint numPathArrayElements, out uint numModeInfoArrayElements);

    /// <summary>
    /// The mode array must be supplied to the call but is never read here.
    /// </summary>
    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern int QueryDisplayConfig(uint flags, ref uint numPathArrayElements,
        [Out] DisplayConfigPathInfo[] pathArray, ref uint numModeInfoArrayElements,
        [Out] DisplayConfigModeInfo[] modeInfoArray, nint currentTopologyId);

    [DllImport("user32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int DisplayConfigGetDeviceInfo(
        ref DisplayConfigSourceDeviceName requestPacket);

    [DllImport("user32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int DisplayConfigGetDeviceInfo(
        ref DisplayConfigTargetDeviceName requestPacket);

    /// <summary>
    /// One entry per GDI device name; empty strings stand in for names the OS returned as null.
    /// </summary>
    private readonly record struct PathEntry(ulong AdapterLuid, uint TargetId,
        string MonitorDevicePath, string FriendlyName);
}
