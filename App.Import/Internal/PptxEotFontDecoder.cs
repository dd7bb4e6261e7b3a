namespace App.Import.Internal;

// PowerPoint stores each embedded font (.fntdata, an OPC FontPart) as an Embedded OpenType (.EOT)
// blob, not a raw .ttf/.otf, so this unwraps the outer EOT header and hands back the raw
// SFNT (TrueType/OpenType) payload underneath.
internal static class PptxEotFontDecoder
{
    /// <summary>
    /// Read little-endian at offset 0x22; any other value means the blob is not an EOT wrapper.
    /// </summary>
    private const ushort EotMagicNumber = 0x504C;

    // Returns the raw SFNT payload embedded in an EOT blob, or null if the blob is not a usable
    // EOT wrapper (caller skips that font rather than writing a garbage .ttf). A truncated or
    // corrupt blob (ArgumentOutOfRangeException, IndexOutOfRangeException or OverflowException)
    // is reported as null exactly like a real "not EOT" result.
    public static byte[]? Decode(byte[] eot)
    {
        try
        {
            return DecodeCore(eot);
        }
        catch (Exception ex) when (ex is ArgumentOutOfRangeException or IndexOutOfRangeException or OverflowException)
        {
            return null;
        }
    }

    private static byte[]? DecodeCore(byte[] eot)
    {
        // Minimum size of the fixed EOT header before any name records.
        const int minHeaderSize = 82;
        // Shorter blobs cannot hold the fixed header, so they are rejected before any offsets are
        // read.
        if (eot.Length < minHeaderSize) return null;

        // Version sits at offset 0x08 and decides which optional records follow the four name
        // records.
        var pos = 0x08;
        var version = ReadUInt32(eot, ref pos);
        ReadUInt32(eot, ref pos); // flags -- not needed to locate the payload once version is known

        pos = 0x22;
        var magic = ReadUInt16(eot, ref pos);
        if (magic != EotMagicNumber) return null;

        // Each name record is skipped rather than read, since only the position after them
        // matters.
        pos = 0x50; // name records start here
        SkipNameRecord(eot, ref pos); // familyName
        SkipNameRecord(eot, ref pos); // styleName
        SkipNameRecord(eot, ref pos); // versionName
        SkipNameRecord(eot, ref pos); // fullName

        // Versions 0x00020001 and 0x00020002 add a root-string record, and 0x00020002
        // additionally carries a further block before the font data begins.
        if (version == 0x00020001 || version == 0x00020002)
        {
            SkipNameRecord(eot, ref pos);
            if (version == 0x00020002)
            {
                pos = CheckedAdd(pos, 4); // rootStringCheckSum
                pos = CheckedAdd(pos, 4); // EUDCCodePage
                pos = CheckedAdd(pos, 2); // padding
                var signatureSize = ReadUInt16(eot, ref pos);
                pos = CheckedAdd(pos, signatureSize); // signature block
                pos = CheckedAdd(pos, 4); // EUDCFlags
                var eudcFontSize = ReadUInt32(eot, ref pos);
                // Sizes above int.MaxValue cannot be a position in a byte array, so the blob is
                // treated as unusable.
                if (eudcFontSize > int.MaxValue) return null;
                pos = CheckedAdd(pos, (int)eudcFontSize);
            }
        }

        // A header that runs up to or past the end leaves no payload, which is reported as null.
        if (pos < 0 || pos >= eot.Length) return null;

        // Everything after the header is taken as the font; a trailing block would be carried
        // along unchanged.
        var payload = new byte[eot.Length - pos];
        Array.Copy(eot, pos, payload, 0, payload.Length);

        // A successfully parsed header does not by itself prove the tail is a real font, so
        // confirm the payload starts with a TrueType/OpenType signature to avoid writing a
        // garbage "font.ttf" for an unrecognized (e.g. compressed) variant.
        if (!IsValidSfnt(payload)) return null;

        return payload;
    }

    // A negative amount or an int overflow means a corrupt blob: throw (OverflowException)
    // rather than wrap, so Decode()'s catch path returns null cleanly.
    private static int CheckedAdd(int pos, int amount)
    {
        var result = pos + amount;
        // The result < pos test catches int wraparound, since C# addition is unchecked by default.
        if (amount < 0 || result < pos)
            throw new OverflowException("EOT header cursor overflowed while skipping a field.");
        return result;
    }

    // Every name record is 2 bytes of padding, a 2-byte byte-length, then that many bytes of text.
    private static void SkipNameRecord(byte[] data, ref int pos)
    {
        pos = CheckedAdd(pos, 2); // skip the 2-byte padding
        var length = ReadUInt16(data, ref pos);
        pos = CheckedAdd(pos, length);
    }

    private static ushort ReadUInt16(byte[] data, ref int pos)
    {
        // Bounds are checked here so a short blob raises ArgumentOutOfRangeException, which Decode
        // turns into null.
        if (pos < 0 || pos + 2 > data.Length)
            throw new ArgumentOutOfRangeException(nameof(pos));

        // BitConverter uses machine byte order, so this reads EOT's little-endian fields correctly
        // only on little-endian hosts.
        var value = BitConverter.ToUInt16(data, pos);
        pos += 2;
        return value;
    }

    private static uint ReadUInt32(byte[] data, ref int pos)
    {
        if (pos < 0 || pos + 4 > data.Length)
            throw new ArgumentOutOfRangeException(nameof(pos));

        var value = BitConverter.ToUInt32(data, pos);
        pos += 4;
        return value;
    }

    private static bool IsValidSfnt(byte[] data)
    {
        if (data.Length < 4) return false;

        // 0x00010000 = standard TrueType; "OTTO" = CFF-flavored OpenType; "true" = Apple TrueType;
        // "ttcf" = TrueType collection. Anything else means this EOT wasn't fully understood.
        if (data[0] == 0 && data[1] == 1 && data[2] == 0 && data[3] == 0) return true;

        var tag = System.Text.Encoding.ASCII.GetString(data, 0, 4);
        return tag is "OTTO" or "true" or "ttcf";
    }
}
