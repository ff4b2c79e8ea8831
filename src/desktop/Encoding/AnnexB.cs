namespace NorvoRio.Remote.Desktop.Encoding;

/// <summary>
/// Analizë e rrjedhave Annex-B të H.264.
/// </summary>
public static class AnnexB
{
    /// <summary>Kuadri përmban një slice IDR (NAL type 5)?</summary>
    public static bool ContainsIdr(ReadOnlySpan<byte> data)
    {
        // Accepts 3- and 4-byte start codes; the NAL type is the low five bits of the following
        // byte.
        for (int i = 0; i + 3 < data.Length; i++)
        {
            if (data[i] == 0 && data[i + 1] == 0)
            {
                bool three = data[i + 2] == 1;
                bool four = !three && data[i + 2] == 0 && i + 4 < data.Length && data[i + 3] == 1;
                if (three || four)
                {
                    int hdr = three ? i + 3 : i + 4;
                    if (hdr < data.Length && (data[hdr] & 0x1F) == 5) return true;
                    i = hdr;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Emri i kodekut për "MediaSource" (p.sh. "avc1.42001f"): nga NAL SPS merren
    /// profile_idc, constraint set-flags dhe level_idc.
    /// </summary>
    public static string? CodecString(ReadOnlySpan<byte> data)
    {
        for (int i = 0; i + 4 < data.Length; i++)
        {
            // A 4-byte start code matches here one byte later.
            if (data[i] == 0 && data[i + 1] == 0 && data[i + 2] == 1)
            {
                int nalStart = i + 3;
                // Type 7 is SPS. Its three following bytes must also be present.
                if ((data[nalStart] & 0x1F) == 7 && nalStart + 3 < data.Length)
                    return $"avc1.{data[nalStart + 1]:x2}{data[nalStart + 2]:x2}{data[nalStart + 3]:x2}";
            }
        }
        return null;
    }
}
