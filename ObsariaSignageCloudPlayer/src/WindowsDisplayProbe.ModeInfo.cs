using System.Runtime.InteropServices;

namespace Obsaria.Signage.Cloud.Player;

public sealed partial class WindowsDisplayProbe
{
    /// <summary>
    /// DISPLAYCONFIG_MODE_INFO: infoType, id and adapterId, then at offset 16 a 48-byte union (target
    /// mode, source mode or desktop image info), 64 bytes in all. QueryDisplayConfig fills an array of
    /// them; the probe never reads a mode, so the union is mirrored by its place and size only.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 64)]
    private struct DisplayConfigModeInfo
    {
        [FieldOffset(0)]
        public uint InfoType;
        [FieldOffset(4)]
        public uint Id;
        [FieldOffset(8)]
        public Luid AdapterId;
    }
}
