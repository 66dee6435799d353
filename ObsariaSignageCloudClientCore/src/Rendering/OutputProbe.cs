using System.Security.Cryptography;
using System.Text;

namespace Obsaria.Signage.Cloud.ClientCore.Rendering;

/// <summary>The platform's stable identity material for one enumerated output.</summary>
public interface IOutputProbe
{
    OutputProbeResult Probe(int osIndex);
}

/// <summary>
/// What a probe found for an output: the EDID serial digest and model name (from the EDID, never
/// kept raw), and the adapter path (adapter LUID and target id). Every member may be null.
/// </summary>
public sealed record OutputProbeResult(string? EdidSerialHash, ulong? AdapterLuid, uint? TargetId, string? ModelName)
{
    /// <summary>From raw EDID bytes: only the serial block is hashed, and the bytes are not kept.
    /// The EDID's own model name wins over the platform's friendly name.</summary>
    public OutputProbeResult(byte[]? edid, ulong? adapterLuid, uint? targetId, string? friendlyName)
        : this(SerialHash(edid), adapterLuid, targetId, ModelNameOf(edid) ?? friendlyName)
    {
    }

    /// <summary>The adapter path identity, or null without both parts.</summary>
    public string? AdapterPath => AdapterLuid is { } luid && TargetId is { } target
        ? luid.ToString("x16") + "/" + target.ToString(System.Globalization.CultureInfo.InvariantCulture)
        : null;

    private static bool IsEdid(byte[]? edid) =>
        edid is { Length: >= 128 } && edid[0] == 0 && edid[1] == 0xFF && edid[7] == 0;

    /// <summary>SHA-256 over the serial block: manufacturer, product code and serial number (bytes
    /// 8 to 15) and the serial-number descriptor text. Null when the EDID holds no serial.</summary>
    public static string? SerialHash(byte[]? edid)
    {
        if (!IsEdid(edid)) return null;
        string? serialText = Descriptor(edid!, 0xFF);
        bool noNumber = edid![12] == 0 && edid[13] == 0 && edid[14] == 0 && edid[15] == 0;
        if (noNumber && string.IsNullOrEmpty(serialText)) return null;
        var block = edid.AsSpan(8, 8).ToArray().Concat(Encoding.ASCII.GetBytes(serialText ?? "")).ToArray();
        return Convert.ToHexStringLower(SHA256.HashData(block));
    }

    /// <summary>The monitor name descriptor (tag 0xFC), or null.</summary>
    public static string? ModelNameOf(byte[]? edid) => IsEdid(edid) ? Descriptor(edid!, 0xFC) : null;

    private static string? Descriptor(byte[] edid, byte tag)
    {
        // Four 18-byte descriptors start at 54; a display descriptor has zero pixel clock bytes.
        for (int offset = 54; offset + 18 <= 126; offset += 18)
        {
            if (edid[offset] == 0 && edid[offset + 1] == 0 && edid[offset + 3] == tag)
            {
                var text = Encoding.ASCII.GetString(edid, offset + 5, 13);
                int end = text.IndexOf('\n');
                text = (end >= 0 ? text[..end] : text).Trim();
                return text.Length > 0 ? text : null;
            }
        }
        return null;
    }
}
