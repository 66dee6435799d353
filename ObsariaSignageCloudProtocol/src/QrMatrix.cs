/*
 * Turns a text into a QR module matrix in three stages. Encode takes the UTF-8 bytes and
 * ChooseVersion picks the smallest version from 1 to 9 that holds them. Payload and Interleave
 * then build the data and Reed-Solomon codewords, using the GF(2^8) tables that the static
 * constructor fills. Build draws eight candidate matrices, one per mask, each with function
 * patterns, format and version bits, and masked data. It returns the candidate with the lowest
 * Penalty score. Each candidate uses its own fresh arrays, so nothing is shared between masks
 * except the read-only tables.
 */
namespace Obsaria.Signage.Cloud.Protocol;

/// <summary>
/// Pure QR symbol construction for the enrolment screen (docs/player-enrollment.md "Enrollment
/// URL QR code"): byte mode, error correction level L, versions 1 through 9, the lowest
/// version that fits, Reed-Solomon over GF(2^8) from the protocol's own description, the eight
/// data masks with the mandated penalty choice. Independent of any UI toolkit, correspondents
/// from other stacks reproduce the matrix from the specification without proprietary code.
/// </summary>
public static class QrMatrix
{
    /// <summary>Version-9 byte-mode capacity at level L, the hard ceiling the design contract
    /// states for the enrolment URL.</summary>
    public const int MaxBytes = 230;

    /// <summary>Quiet zone width in modules the design contract requires.</summary>
    public const int QuietZoneModules = 4;

    // ---- the specification's own tables (ISO/IEC 18004) -------------------
    private static readonly int[] TotalCodewords =
        { 0, 26, 44, 70, 100, 134, 172, 196, 242, 292 };
    /// <summary>
    /// Each table is indexed by version, with slot 0 unused. The error-correction count here is per
    /// block, so the total error-correction codewords are this value times Blocks.
    /// </summary>
    private static readonly int[] EcCodewordsPerBlock =
        { 0, 7, 10, 15, 20, 26, 18, 20, 24, 30 };
    private static readonly int[] Blocks = { 0, 1, 1, 1, 1, 1, 2, 2, 2, 2 };
    /// <summary>
    /// Versions 1 to 6 list two centre coordinates and versions 7 to 9 list three.
    /// DrawFunctionPatterns places an alignment pattern at every pairing of these coordinates
    /// except the three that fall on finder corners.
    /// </summary>
    private static readonly int[][] AlignmentCentres =
    {
        Array.Empty<int>(),
        Array.Empty<int>(), new[] { 6, 18 }, new[] { 6, 22 }, new[] { 6, 26 },
        new[] { 6, 30 }, new[] { 6, 34 }, new[] { 6, 22, 38 }, new[] { 6, 24, 42 },
        new[] { 6, 26, 46 }
    };

    // Format information: (data 5 bits << 10 | BCH remainder) XOR 0x5412, per mask 0-7 at
    // level L (the specification's precomputed values).
    private static readonly int[] FormatBits =
        { 0x77C4, 0x72F3, 0x7DAA, 0x789D, 0x662F, 0x6318, 0x6C41, 0x6976 };

    // Version information words for versions 7-9.
    private static readonly int[] VersionBits = { 0, 0, 0, 0, 0, 0, 0, 0x7C94, 0x85BC, 0x9A99 };

    // GF(2^8) antilog table, generator polynomial x^8 + x^4 + x^3 + x^2 + 1.
    private static readonly byte[] Exp = new byte[512];
    /// <summary>
    /// Log maps a nonzero field element to its exponent. Exp is doubled to 512 entries so that
    /// Multiply can index Log[a] + Log[b], at most 508, without a modulo.
    /// </summary>
    private static readonly byte[] Log = new byte[256];

    static QrMatrix()
    {
        // Builds the table by repeated doubling in the field. When the shift carries into bit 8,
        // XOR with 0x11D reduces it back below 256, so the 255 nonzero elements each appear once.
        int value = 1;
        for (int i = 0; i < 255; i++)
        {
            Exp[i] = (byte)value;
            Log[value] = (byte)i;
            value <<= 1;
            if ((value & 0x100) != 0)
            {
                value ^= 0x11D;
            }
        }
        // Copies the first 255 entries into the upper half, because 2^255 = 1 in this field.
        for (int i = 255; i < 512; i++)
        {
            Exp[i] = Exp[i - 255];
        }
    }

    /// <summary>Encode a URL into a square module-map (true = dark), lowest version that fits,
    /// mask chosen by the mandated penalty rules.</summary>
    public static bool[,] Encode(string text)
    {
        // Null or empty text throws here. A payload over MaxBytes throws
        // ArgumentOutOfRangeException from ChooseVersion, so callers can test Fits first.
        ArgumentException.ThrowIfNullOrEmpty(text);
        byte[] data = System.Text.Encoding.UTF8.GetBytes(text);
        int version = ChooseVersion(data.Length);
        return Build(version, data);
    }

    /// <summary>Whether a text fits any renderable version at level L.</summary>
    public static bool Fits(string text) =>
        !string.IsNullOrEmpty(text)
        && System.Text.Encoding.UTF8.GetByteCount(text) <= MaxBytes;

    private static int ChooseVersion(int byteCount)
    {
        for (int v = 1; v <= 9; v++)
        {
            // byte mode: 4 mode bits + 8 (v<=9) / 16 (v>9) length bits + 8 per byte
            int lengthBits = v <= 9 ? 8 : 16;
            int capacityBits = DataCodewords(v) * 8;
            // The full bit count must fit the data capacity. At version 9 there are 232 data
            // codewords, or 1856 bits; 230 bytes need 4 + 8 + 1840 = 1852 bits, which fits, while
            // 231 bytes need 1860, which does not. This matches MaxBytes.
            if (4 + lengthBits + byteCount * 8 <= capacityBits)
            {
                return v;
            }
        }
        throw new ArgumentOutOfRangeException(nameof(byteCount), "the payload does not fit a version 9 symbol");
    }

    /// <summary>
    /// Data capacity is what is left after error correction. For version 1 that is 26 - 7 × 1 = 19
    /// codewords.
    /// </summary>
    private static int DataCodewords(int version) =>
        TotalCodewords[version] - EcCodewordsPerBlock[version] * Blocks[version];

    private static bool[,] Build(int version, byte[] data)
    {
        byte[] payload = Interleave(version, Payload(version, data));
        // The side grows by 4 modules per version: 21 at version 1 and 53 at version 9.
        int side = version * 4 + 17;
        bool[,] best = new bool[side, side];
        int bestPenalty = int.MaxValue;
        for (int mask = 0; mask < 8; mask++)
        {
            bool[,] modules = new bool[side, side];
            bool[,] reserved = new bool[side, side];
            DrawFunctionPatterns(modules, reserved, version);
            DrawFormatAndVersion(modules, version, mask);
            PlaceData(modules, reserved, payload, mask);
            int penalty = Penalty(modules);
            // The comparison is strict, so on a tie the lower-numbered mask wins. The first mask
            // always replaces the blank initial matrix.
            if (penalty < bestPenalty)
            {
                bestPenalty = penalty;
                best = modules;
            }
        }
        return best;
    }

    // ---- data encoding ----------------------------------------------------

    private static byte[] Payload(int version, byte[] data)
    {
        int capacity = DataCodewords(version);
        List<bool> bits = new((capacity + 2) * 8);
        AppendBits(bits, 0b0100, 4); // byte mode
        AppendBits(bits, data.Length, version <= 9 ? 8 : 16);
        foreach (byte b in data)
        {
            AppendBits(bits, b, 8);
        }
        // The terminator is at most 4 zero bits and shrinks when fewer bits of capacity remain, so
        // it never overflows the codeword array.
        int terminator = Math.Min(4, capacity * 8 - bits.Count);
        AppendBits(bits, 0, terminator);
        while (bits.Count % 8 != 0)
        {
            bits.Add(false);
        }
        byte[] codewords = new byte[capacity];
        for (int i = 0; i < bits.Count; i += 8)
        {
            int word = 0;
            for (int b = 0; b < 8; b++)
            {
                word = (word << 1) | (bits[i + b] ? 1 : 0);
            }
            codewords[i / 8] = (byte)word;
        }
        // Any capacity still unfilled after the padded bit stream gets alternating filler
        // codewords, starting with 0xEC.
        int produced = bits.Count / 8;
        for (int pad = 0; produced < capacity; pad++, produced++)
        {
            codewords[produced] = (byte)(pad % 2 == 0 ? 0xEC : 0x11); // 236, 17
        }
        return codewords;
    }

    private static void AppendBits(List<bool> bits, int value, int count)
    {
        for (int i = count - 1; i >= 0; i--)
        {
            bits.Add(((value >> i) & 1) == 1);
        }
    }

    /// <summary>Split into the version's blocks, Reed-Solomon each, interleave per specification.</summary>
    private static byte[] Interleave(int version, byte[] payload)
    {
        int blockCount = Blocks[version];
        // The data is split evenly into blocks. Version 7, for example, has 156 data codewords in
        // two blocks of 78. Each block gets 20 error-correction codewords, giving 196 in total.
        int blockLength = payload.Length / blockCount;
        int ecLength = EcCodewordsPerBlock[version];
        byte[][] datablocks = new byte[blockCount][];
        byte[][] ecblocks = new byte[blockCount][];
        for (int i = 0; i < blockCount; i++)
        {
            datablocks[i] = payload.AsSpan(i * blockLength, blockLength).ToArray();
            ecblocks[i] = ReedSolomon(datablocks[i], ecLength);
        }
        // Interleaving takes column by column: the first codeword of every block, then the second,
        // and so on. All the data columns come first, then all the error-correction columns.
        List<byte> interleaved = new(TotalCodewords[version]);
        for (int col = 0; col < blockLength; col++)
        {
            for (int b = 0; b < blockCount; b++)
            {
                interleaved.Add(datablocks[b][col]);
            }
        }
        for (int col = 0; col < ecLength; col++)
        {
            for (int b = 0; b < blockCount; b++)
            {
                interleaved.Add(ecblocks[b][col]);
            }
        }
        return interleaved.ToArray();
    }

    private static byte Multiply(byte a, byte b)
    {
        return (a == 0 || b == 0) ? (byte)0 : Exp[Log[a] + Log[b]];
    }

    /// <summary>Remainder of data * x^ecLength over the generator polynomial with roots 2^0..2^(ecLength-1).</summary>
    private static byte[] ReedSolomon(byte[] data, int ecLength)
    {
        // Builds the generator polynomial by multiplying in (x - 2^i) once for each i. The
        // coefficients are stored highest degree first, with generator[0] as the constant term
        // after all the multiplications.
        byte[] generator = new byte[ecLength + 1];
        generator[0] = 1;
        for (int i = 0; i < ecLength; i++)
        {
            for (int j = i + 1; j > 0; j--)
            {
                generator[j] = (byte)(generator[j - 1] ^ Multiply(generator[j], Exp[i]));
            }
            generator[0] = Multiply(generator[0], Exp[i]);
        }
        byte[] remainder = new byte[ecLength];
        foreach (byte value in data)
        {
            // This is polynomial long division as a shift register. Each data byte is combined
            // with the leading remainder byte, the remainder shifts left, and the generator scaled
            // by that feedback is added in.
            byte feedback = (byte)(value ^ remainder[0]);
            Array.Copy(remainder, 1, remainder, 0, ecLength - 1);
            remainder[ecLength - 1] = 0;
            for (int i = 0; i < ecLength; i++)
            {
                remainder[i] ^= Multiply(generator[ecLength - 1 - i], feedback);
            }
        }
        return remainder;
    }

    // ---- module placement (specification's own rules) ---------------------

    private static void DrawFunctionPatterns(bool[,] m, bool[,] reserved, int version)
    {
        int side = m.GetLength(0);
        // These are the three finder corners. The loop from -1 to 7 also covers the one-module
        // separator ring, which is clipped where it would leave the matrix and reserved but left
        // light.
        foreach ((int left, int top) in new[] { (0, 0), (side - 7, 0), (0, side - 7) })
        {
            for (int dy = -1; dy <= 7; dy++)
            {
                for (int dx = -1; dx <= 7; dx++)
                {
                    int x = left + dx, y = top + dy;
                    if (x < 0 || y < 0 || x >= side || y >= side)
                    {
                        continue;
                    }
                    reserved[y, x] = true;
                    bool onFinder = dx >= 0 && dx <= 6 && dy >= 0 && dy <= 6;
                    bool dark = onFinder && (dx == 0 || dx == 6 || dy == 0 || dy == 6
                        || (dx >= 2 && dx <= 4 && dy >= 2 && dy <= 4));
                    m[y, x] = dark; // the separator ring stays light
                }
            }
        }
        // The timing row 6 and timing column 6 alternate between the finders, dark on even
        // indices. Marking them reserved keeps data placement off them.
        for (int i = 8; i < side - 8; i++)
        {
            m[6, i] = i % 2 == 0;
            reserved[6, i] = true;
            m[i, 6] = i % 2 == 0;
            reserved[i, 6] = true;
        }
        int[] centres = AlignmentCentres[version];
        foreach (int cx in centres)
        {
            foreach (int cy in centres)
            {
                if ((cx == centres[0] && cy == centres[0]) || (cx == centres[0] && cy == centres[^1])
                    || (cx == centres[^1] && cy == centres[0]))
                {
                    continue; // overlap finder patterns
                }
                for (int dy = -2; dy <= 2; dy++)
                {
                    for (int dx = -2; dx <= 2; dx++)
                    {
                        reserved[cy + dy, cx + dx] = true;
                        // Inside the 5×5 alignment pattern, modules at Chebyshev distance 1 from
                        // the centre are light. The centre and the outer ring are dark.
                        m[cy + dy, cx + dx] = Math.Max(Math.Abs(dx), Math.Abs(dy)) != 1;
                    }
                }
            }
        }
        // Reserves the two format-information strips: row and column 8 next to the top-left
        // finder, plus the matching eight modules beside the other two finders.
        // DrawFormatAndVersion fills them later.
        for (int i = 0; i <= 8; i++)
        {
            reserved[8, i] = true;
            reserved[i, 8] = true;
            if (i != 8)
            {
                reserved[8, side - 1 - i] = true;
                reserved[side - 1 - i, 8] = true;
            }
        }
        m[side - 8, 8] = true; // dark module
        reserved[side - 8, 8] = true;
        // Versions 7 to 9 also reserve two 6×3 version-information blocks next to the top-right
        // and bottom-left finders.
        if (version >= 7)
        {
            for (int i = 0; i < 18; i++)
            {
                reserved[side - 11 + i % 3, i / 3] = true;
                reserved[i / 3, side - 11 + i % 3] = true;
            }
        }
    }

    private static void DrawFormatAndVersion(bool[,] m, int version, int mask)
    {
        int side = m.GetLength(0);
        // Format bits depend on the mask, which is why this runs once per candidate. PlaceData
        // skips reserved modules, so these bits survive data placement.
        int format = FormatBits[mask];
        for (int i = 0; i < 15; i++)
        {
            bool bit = ((format >> i) & 1) == 1;
            if (i < 6)
            {
                m[i, 8] = bit;
            }
            else if (i == 6)
            {
                m[7, 8] = bit;
            }
            else if (i == 7)
            {
                m[8, 8] = bit;
            }
            else if (i == 8)
            {
                m[8, 7] = bit;
            }
            else
            {
                m[8, 14 - i] = bit;
            }
            // second copy
            if (i < 8)
            {
                // The second copy puts bits 0 to 7 along row 8 from the right edge and bits 8 to
                // 14 up column 8 near the bottom.
                m[8, side - 1 - i] = bit;
            }
            else
            {
                m[side - 15 + i, 8] = bit;
            }
        }
        if (version >= 7)
        {
            int word = VersionBits[version];
            for (int i = 0; i < 18; i++)
            {
                bool bit = ((word >> i) & 1) == 1;
                // Bit i goes to row or column i / 3 and offset i % 3 in each 6×3 block, mirrored
                // between the two blocks.
                m[side - 11 + i % 3, i / 3] = bit;
                m[i / 3, side - 11 + i % 3] = bit;
            }
        }
    }

    private static void PlaceData(bool[,] m, bool[,] reserved, byte[] codewords, int mask)
    {
        int side = m.GetLength(0);
        int bitIndex = 0;
        bool upward = true;
        // Reads codeword bits most significant bit first. Past the last codeword it returns light
        // (false) bits for any leftover unreserved modules.
        bool FetchBit()
        {
            bool bit = bitIndex < codewords.Length * 8
                && ((codewords[bitIndex >> 3] >> (7 - (bitIndex & 7))) & 1) == 1;
            bitIndex++;
            return bit;
        }
        // Data fills two-column strips from the right edge, alternating upward and downward.
        // Within each row the right column is filled before the left. After the strip at 7-8,
        // column 5 replaces 6, so the strips continue at 3-4 and 1-2.
        for (int right = side - 1; right >= 1; right -= 2)
        {
            if (right == 6)
            {
                right = 5; // skip the vertical timing column
            }
            for (int step = 0; step < side; step++)
            {
                int y = upward ? side - 1 - step : step;
                for (int dx = 0; dx < 2; dx++)
                {
                    int x = right - dx;
                    if (reserved[y, x])
                    {
                        continue;
                    }
                    // Each data bit is XORed with the mask pattern at its column x and row y.
                    // Function modules were skipped above, so they are never masked.
                    m[y, x] = FetchBit() ^ MaskAt(mask, x, y);
                }
            }
            upward = !upward;
        }
    }

    private static bool MaskAt(int mask, int x, int y) => mask switch
    {
        0 => (x + y) % 2 == 0,
        1 => y % 2 == 0,
        2 => x % 3 == 0,
        3 => (x + y) % 3 == 0,
        4 => (y / 2 + x / 3) % 2 == 0,
        5 => (x * y % 2 + x * y % 3) == 0,
        6 => (x * y % 2 + x * y % 3) % 2 == 0,
        _ => ((x + y) % 2 + x * y % 3) % 2 == 0
    };

    // ---- penalty (the specification's four rules) -------------------------

    private static int Penalty(bool[,] m)
    {
        // The score adds three of the penalty rules here. Rule 3 is counted inside RunPenalty for
        // each row and column.
        int side = m.GetLength(0);
        int score = 0;
        // rule 1: runs of five or more, rows and columns
        for (int line = 0; line < side; line++)
        {
            score += RunPenalty(m, line, horizontal: true);
            score += RunPenalty(m, line, horizontal: false);
        }
        // rule 2: 2x2 blocks
        for (int y = 0; y < side - 1; y++)
        {
            for (int x = 0; x < side - 1; x++)
            {
                bool dark = m[y, x];
                if (dark == m[y, x + 1] && dark == m[y + 1, x] && dark == m[y + 1, x + 1])
                {
                    // Every 2×2 window of one colour adds 3, and overlapping windows each count. A
                    // 3×3 block of one colour therefore scores 4 × 3 = 12.
                    score += 3;
                }
            }
        }
        // rule 4: dark proportion
        int darkCount = 0;
        for (int y = 0; y < side; y++)
        {
            for (int x = 0; x < side; x++)
            {
                if (m[y, x])
                {
                    darkCount++;
                }
            }
        }
        // Integer percentages are used. For example, 45% dark gives |45 - 50| / 5 × 10 = 10, while
        // 54% gives 4 / 5 = 0, so no penalty.
        int proportion = darkCount * 100 / (side * side);
        score += Math.Abs(proportion - 50) / 5 * 10;
        return score;
    }

    /// <summary>
    /// Scores one row or column. A run of n ≥ 5 same-coloured modules adds n - 2, so a run of 5
    /// adds 3 and a run of 7 adds 5. The finder-like windows along the same line are scored too.
    /// </summary>
    private static int RunPenalty(bool[,] m, int line, bool horizontal)
    {
        int side = m.GetLength(0);
        int score = 0;
        int run = 1;
        bool previous = horizontal ? m[line, 0] : m[0, line];
        var bits = new bool[side];
        for (int i = 0; i < side; i++)
        {
            bits[i] = horizontal ? m[line, i] : m[i, line];
        }
        for (int i = 1; i < side; i++)
        {
            if (bits[i] == previous)
            {
                run++;
            }
            else
            {
                if (run >= 5)
                {
                    score += run - 2;
                }
                previous = bits[i];
                run = 1;
            }
        }
        // Handles a run that reaches the end of the line, since the loop only scores runs when the
        // colour changes.
        if (run >= 5)
        {
            score += run - 2;
        }
        // rule 3: finder-like 1:1:3:1:1 preceded or followed by four clear
        for (int i = 0; i + 11 <= side; i++)
        {
            // Every 11-module window matching either orientation adds 40, and windows may overlap.
            if (MatchesFinderLike(bits, i))
            {
                score += 40;
            }
        }
        return score;
    }

    private static bool MatchesFinderLike(bool[] bits, int at)
    {
        // 1:1:3:1:1 with four light modules on either side.
        ReadOnlySpan<bool> forward = [true, false, true, true, true, false, true, false, false, false, false];
        ReadOnlySpan<bool> backward = [false, false, false, false, true, false, true, true, true, false, true];
        bool direct = true, reverse = true;
        for (int i = 0; i < 11; i++)
        {
            if (bits[at + i] != forward[i])
            {
                direct = false;
            }
            if (bits[at + i] != backward[i])
            {
                reverse = false;
            }
        }
        // The backward pattern is the forward one reversed, so a window matches when the four
        // light modules sit on either side of the 1:1:3:1:1 core.
        return direct || reverse;
    }
}
