/*
 * Encodes a string as a QR symbol of version 1 to 10 at error-correction level M, using only 8-bit
 * byte mode. Encode converts the text to UTF-8 bytes, adding a BOM for non-ASCII text, and picks
 * the smallest version whose capacity fits. Model then builds the padded bit stream and
 * Reed-Solomon codewords once, through CreateData and CreateBytes. It draws the function patterns,
 * lays the codewords in a zigzag, and scores all eight masks with LostPoint. The lowest-scoring
 * mask is redrawn with real format bits. GF(256) arithmetic runs on exp/log tables filled in the
 * static constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Zalvoza.Core.Donation;

/// <summary>
/// Minimalistické generování QR kódu (verze 1–10, úroveň opravy M) — jen pro SPD platbu.
/// Vrací pole modulů: true = tmavý modul. Žádné závislosti: výstup je data, které si volající vykreslí sám.
/// </summary>
public static class QrEncoder
{
    // Kapacita verzí 1–10 při opravě M (počet uživatelských bajtů v režimu byte).
    private static readonly int[] CapacityM = [14, 26, 42, 62, 84, 106, 122, 152, 180, 213];

    // GF(256) pro Reed-Solomon (primitivní polynom 0x11d).
    private static readonly int[] ExpTable = new int[256];
    /// <summary>
    /// Inverse of ExpTable for nonzero values; LogTable[0] is never filled, which is why Glog
    /// rejects inputs below 1.
    /// </summary>
    private static readonly int[] LogTable = new int[256];

    // Parametry bloků verzí 1–10 v úrovni opravy M: (počet bloků, celkem kodewordů, datových kodewordů).
    private static readonly int[][] RsBlocksM =
    [
        [1, 26, 16],   // verze 1
        [1, 44, 28],
        [1, 70, 44],
        [2, 50, 32],
        [2, 67, 43],
        [4, 43, 27],
        [4, 49, 31],   // verze 7
        [2, 60, 38, 2, 61, 39],
        [3, 58, 36, 2, 59, 37],
        [4, 69, 43, 1, 70, 44] // verze 10
    ];

    // Pozice vyrovnávacích vzorů (center) podle verze.
    private static readonly int[][] PatternPositions =
    [
        [],
        [6, 18],
        [6, 22],
        [6, 26],
        [6, 30],
        [6, 34],
        [6, 22, 38],
        [6, 24, 42],
        [6, 26, 46],
        [6, 28, 50]
    ];

    /// <summary>
    /// Pad0 and Pad1 alternate, Pad0 first, to fill data capacity left after the terminator.
    /// </summary>
    private const int Pad0 = 0xec;   // 11101100
    private const int Pad1 = 0x11;   // 00010001

    /// <summary>
    /// Entries 0 to 7 are 1, 2, 4 … 128. Each later entry XORs the entries 4, 5, 6 and 8 places
    /// back, which is multiplication by x reduced by 0x11d. For example, ExpTable[8] = 16 ^ 8 ^ 4 ^
    /// 1 = 29.
    /// </summary>
    static QrEncoder()
    {
        for (int i = 0; i < 8; i++)
        {
            ExpTable[i] = 1 << i;
        }

        for (int i = 8; i < 256; i++)
        {
            ExpTable[i] = ExpTable[i - 4] ^ ExpTable[i - 5] ^ ExpTable[i - 6] ^ ExpTable[i - 8];
        }

        // Only indices 0 to 254 feed the inverse, because powers repeat after 255 steps and
        // ExpTable[255] is again 1.
        for (int i = 0; i < 255; i++)
        {
            LogTable[ExpTable[i]] = i;
        }
    }

    /// <summary>
    /// Zakóduje text. Verzi (1..10) vybírá podle délky dat, masku (0..7) podle nejmenší penalizace.
    /// </summary>
    public static bool[][] Encode(string text)
    {
        byte[] data = ToParsedData(text);
        // The version is chosen from the text's UTF-8 byte count, not from data, so the BOM is
        // covered by the fixed three-byte reserve.
        int version = ChooseVersion(text);
        // The Model constructor computes all codewords once; MakeBest only redraws the matrix per
        // mask.
        Model model = new(version, data);
        return model.MakeBest();
    }

    private static int ChooseVersion(string text)
    {
        int needed = Encoding.UTF8.GetByteCount(text) + 3; // 3 = rezerva na BOM
        // Returns the first version whose capacity reaches needed. For 20 ASCII bytes, needed is
        // 23, which exceeds 14 but fits 26, so the result is version 2. The reserve is added even
        // when no BOM will be written.
        for (int v = 1; v <= CapacityM.Length; v++)
        {
            if (CapacityM[v - 1] >= needed)
            {
                return v;
            }
        }

        // Reached when needed exceeds 213, the version 10 capacity.
        throw new InvalidOperationException("Text se nevejde do QR verze 10 — na SPD platbu bohatě stačí.");
    }

    /// <summary>Bajty pro režim 8-bit byte (UTF-8; s BOM, pokud text není čisté ASCII).</summary>
    private static byte[] ToParsedData(string text)
    {
        List<byte> bytes = new(text.Length + 3);
        // Each character is encoded separately; a surrogate pair is one character of four bytes.
        // For example, "Kč" gives 4B, then C4 8D.
        foreach (Rune r in text.EnumerateRunes())
        {
            // Rune.Value is the whole code point, so a surrogate pair arrives here as one value at
            // or above 0x10000.
            int c = r.Value;
            if (c >= 0x10000)
            {
                // Four-byte form: the top 3 bits of the code point go under the 11110 lead, then
                // three 6-bit groups, each under 10.
                bytes.Add((byte)(0xf0 | (c >> 18)));
                bytes.Add((byte)(0x80 | ((c & 0x3f000) >> 12)));
                bytes.Add((byte)(0x80 | ((c & 0x0fc0) >> 6)));
                bytes.Add((byte)(0x80 | (c & 0x3f)));
            }
            else if (c >= 0x800)
            {
                // Three-byte form for U+0800 to U+FFFF: 4, 6 and 6 bits. For example, '€' (U+20AC)
                // becomes E2 82 AC.
                bytes.Add((byte)(0xe0 | ((c & 0xf000) >> 12)));
                bytes.Add((byte)(0x80 | ((c & 0x0fc0) >> 6)));
                bytes.Add((byte)(0x80 | (c & 0x3f)));
            }
            else if (c >= 0x80)
            {
                // Two-byte form for U+0080 to U+07FF: 5 bits under 110, then 6 bits. For example,
                // 'é' (U+00E9) becomes C3 A9.
                bytes.Add((byte)(0xc0 | ((c & 0x07c0) >> 6)));
                bytes.Add((byte)(0x80 | (c & 0x3f)));
            }
            else
            {
                bytes.Add((byte)c);
            }
        }

        // ASCII gives one byte per UTF-16 unit, while every non-ASCII rune yields more bytes than
        // UTF-16 units. So the BOM is prepended exactly when the text is not pure ASCII.
        if (bytes.Count != text.Length)
        {
            bytes.InsertRange(0, [0xef, 0xbb, 0xbf]); // UTF-8 BOM
        }

        return bytes.ToArray();
    }

    /// <summary>
    /// Discrete logarithm in GF(256); for example, Glog(29) is 8. Zero has no logarithm, hence the
    /// exception.
    /// </summary>
    private static int Glog(int n)
    {
        if (n < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(n));
        }

        return LogTable[n];
    }

    /// <summary>
    /// Folds the exponent into 0..255 in steps of 255, since powers repeat with that period.
    /// Gexp(260) reads ExpTable[5] = 32, and Gexp(-1) reads ExpTable[254].
    /// </summary>
    private static int Gexp(int n)
    {
        while (n < 0)
        {
            n += 255;
        }

        while (n >= 256)
        {
            n -= 255;
        }

        return ExpTable[n];
    }

    /// <summary>
    /// Product of (x + α^i) for i = 0 to ecCount-1. Coefficients run highest degree first with a
    /// leading 1, so the result has ecCount + 1 terms.
    /// </summary>
    private static Polynomial ErrorCorrectPolynomial(int ecCount)
    {
        Polynomial poly = new([1], 0);
        for (int i = 0; i < ecCount; i++)
        {
            poly = poly.Multiply(new Polynomial([1, Gexp(i)], 0));
        }

        return poly;
    }

    /// <summary>
    /// Rozbalí bloky dané verze do seznamu dvojic (celkem kodewordů, datové).
    /// </summary>
    private static List<(int TotalCount, int DataCount)> GetRsBlocks(int version)
    {
        // Each group of three is (block count, total codewords, data codewords). Version 8's row
        // [2, 60, 38, 2, 61, 39] expands to two (60, 38) blocks followed by two (61, 39) blocks.
        int[] raw = RsBlocksM[version - 1];
        List<(int TotalCount, int DataCount)> blocks = new();
        for (int i = 0; i < raw.Length; i += 3)
        {
            for (int j = 0; j < raw[i]; j++)
            {
                blocks.Add((raw[i + 1], raw[i + 2]));
            }
        }

        return blocks;
    }

    /// <summary>
    /// Z datových slov spočítá pole kodewordů včetně bit padding / pad bytes a Reed-Solomon EC.
    /// </summary>
    private static byte[] CreateData(int version, byte[] data)
    {
        List<(int TotalCount, int DataCount)> rsBlocks = GetRsBlocks(version);

        BitBuffer buffer = new();
        buffer.Put(4, 4);                 // mode indicator = byte (0100)
        // The character count field is 8 bits wide below version 10 and 16 bits at version 10.
        buffer.Put(data.Length, version < 10 ? 8 : 16);
        foreach (byte b in data)
        {
            buffer.Put(b, 8);
        }

        // Capacity is the sum of data codewords over all blocks, times 8; for version 1 that is 16
        // × 8 = 128 bits.
        int totalDataBits = rsBlocks.Sum(static b => b.DataCount) * 8;
        if (buffer.LengthInBits > totalDataBits)
        {
            throw new InvalidOperationException($"Přetečení dat QR kódu ({buffer.LengthInBits} > {totalDataBits}).");
        }

        // terminator (max 4 bity)
        if (buffer.LengthInBits + 4 <= totalDataBits)
        {
            // When fewer than four bits remain, the terminator is omitted here, and the alignment
            // loop below supplies the zero bits that still fit.
            buffer.Put(0, 4);
        }

        while (buffer.LengthInBits % 8 != 0)
        {
            buffer.PutBit(false);
        }

        // Example: "ABC" in version 1 uses 4 + 8 + 24 = 36 bits. The terminator brings it to 40,
        // which is already byte-aligned. Eleven pad bytes, EC 11 EC … EC, then fill the remaining
        // 88 bits.
        while (buffer.LengthInBits < totalDataBits)
        {
            buffer.Put(Pad0, 8);
            // Stops after a lone Pad0 when only one byte was still missing, so the buffer never
            // exceeds capacity.
            if (buffer.LengthInBits >= totalDataBits)
            {
                break;
            }

            buffer.Put(Pad1, 8);
        }

        return CreateBytes(buffer, rsBlocks);
    }

    /// <summary>
    /// Cuts the data bytes into consecutive blocks and computes each block's EC bytes. It then
    /// interleaves them: the i-th data byte of every block in block order, then the i-th EC byte of
    /// every block the same way.
    /// </summary>
    private static byte[] CreateBytes(BitBuffer buffer, List<(int TotalCount, int DataCount)> rsBlocks)
    {
        int offset = 0;
        int maxDcCount = 0;
        int maxEcCount = 0;
        int[][] dcData = new int[rsBlocks.Count][];
        int[][] ecData = new int[rsBlocks.Count][];

        for (int r = 0; r < rsBlocks.Count; r++)
        {
            int dcCount = rsBlocks[r].DataCount;
            int ecCount = rsBlocks[r].TotalCount - dcCount;

            maxDcCount = Math.Max(maxDcCount, dcCount);
            maxEcCount = Math.Max(maxEcCount, ecCount);

            dcData[r] = new int[dcCount];
            for (int i = 0; i < dcCount; i++)
            {
                dcData[r][i] = 0xff & buffer.Bytes[i + offset];
            }

            offset += dcCount;

            Polynomial rsPoly = ErrorCorrectPolynomial(ecCount);
            // Shifting by the generator's degree multiplies the data by x^ecCount, so the
            // remainder from Mod is exactly the EC codewords.
            Polynomial rawPoly = new(dcData[r], rsPoly.Length - 1);
            Polynomial modPoly = rawPoly.Mod(rsPoly);

            ecData[r] = new int[rsPoly.Length - 1];
            for (int i = 0; i < ecData[r].Length; i++)
            {
                // Mod strips leading zeros, so the remainder can be shorter than ecCount. Reading
                // right-aligned fills the missing high-order positions with 0.
                int index = i + modPoly.Length - ecData[r].Length;
                ecData[r][i] = index >= 0 ? modPoly.Get(index) : 0;
            }
        }

        int totalCodeCount = rsBlocks.Sum(static b => b.TotalCount);
        byte[] data = new byte[totalCodeCount];
        int index2 = 0;

        // Example for version 8: the blocks hold 38, 38, 39 and 39 data bytes. Rows 0 to 37 take a
        // byte from each block, and row 38 takes one only from the last two. That gives 154 data
        // bytes ahead of the 88 EC bytes.
        for (int i = 0; i < maxDcCount; i++)
        {
            for (int r = 0; r < rsBlocks.Count; r++)
            {
                if (i < dcData[r].Length)
                {
                    data[index2++] = (byte)dcData[r][i];
                }
            }
        }

        for (int i = 0; i < maxEcCount; i++)
        {
            for (int r = 0; r < rsBlocks.Count; r++)
            {
                if (i < ecData[r].Length)
                {
                    data[index2++] = (byte)ecData[r][i];
                }
            }
        }

        return data;
    }

    /// <summary>
    /// GF(256) polynomial with coefficients stored highest degree first. The constructor drops
    /// leading zero coefficients and appends shift zero terms, multiplying by x^shift.
    /// </summary>
    private sealed class Polynomial
    {
        private readonly int[] _num;

        public Polynomial(int[] num, int shift)
        {
            int offset = 0;
            while (offset < num.Length && num[offset] == 0)
            {
                offset++;
            }

            _num = new int[num.Length - offset + shift];
            Array.Copy(num, offset, _num, 0, num.Length - offset);
        }

        public int Length => _num.Length;

        public int Get(int index) => _num[index];

        /// <summary>
        /// Schoolbook product, with XOR as addition and each coefficient product computed as
        /// Gexp(Glog(a) + Glog(b)).
        /// </summary>
        public Polynomial Multiply(Polynomial e)
        {
            int[] num = new int[Length + e.Length - 1];
            for (int i = 0; i < Length; i++)
            {
                for (int j = 0; j < e.Length; j++)
                {
                    num[i + j] ^= Gexp(Glog(Get(i)) + Glog(e.Get(j)));
                }
            }

            return new Polynomial(num, 0);
        }

        /// <summary>
        /// Long division by repeated elimination. Scales e so its leading term matches this one's,
        /// XORs it in, and recurses on the result, whose cancelled leading term the constructor
        /// strips. It stops once the remainder is shorter than e.
        /// </summary>
        public Polynomial Mod(Polynomial e)
        {
            if (Length - e.Length < 0)
            {
                return this;
            }

            int ratio = Glog(Get(0)) - Glog(e.Get(0));

            int[] num = new int[Length];
            for (int i = 0; i < Length; i++)
            {
                num[i] = Get(i);
            }

            for (int i = 0; i < e.Length; i++)
            {
                num[i] ^= Gexp(Glog(e.Get(i)) + ratio);
            }

            return new Polynomial(num, 0).Mod(e);
        }
    }

    /// <summary>
    /// Appends bits most significant first, so Put(4, 4) writes 0 1 0 0. A new zero byte is added
    /// whenever LengthInBits enters a new byte.
    /// </summary>
    private sealed class BitBuffer
    {
        public List<byte> Bytes { get; } = new();

        public int LengthInBits;

        public void Put(int num, int length)
        {
            for (int i = 0; i < length; i++)
            {
                PutBit(((num >> (length - i - 1)) & 1) == 1);
            }
        }

        public void PutBit(bool bit)
        {
            int bufIndex = LengthInBits / 8;
            if (Bytes.Count <= bufIndex)
            {
                Bytes.Add(0);
            }

            if (bit)
            {
                // Bit positions count from the high end of the byte: at LengthInBits 10 this sets
                // 0x20 in byte 1.
                Bytes[bufIndex] |= (byte)(0x80 >> (LengthInBits % 8));
            }

            LengthInBits++;
        }
    }

    /// <summary>
    /// Model symbolu: kreslí funkční vzory, kodewordy, pak vybírá masku s nejmenší ztrátou.
    /// null = modul zatím nemá hodnotu (volný modul pro data).
    /// </summary>
    private sealed class Model
    {
        private const int EccM = 0; // úroveň opravy M (pro formát není nutný enum)

        private readonly int _version;
        private readonly byte[] _dataCache;
        private readonly int _count;
        private bool?[][] _modules = [];

        public Model(int version, byte[] data)
        {
            _version = version;
            // Side length in modules: 21 for version 1, 57 for version 10.
            _count = version * 4 + 17;
            _dataCache = CreateData(version, data);
        }

        /// <summary>
        /// Draws the symbol with each mask in test mode, where format and version modules are all
        /// light, and scores it. A tie keeps the lower mask number, because the comparison is
        /// strict. The winner is then redrawn with the real bits.
        /// </summary>
        public bool[][] MakeBest()
        {
            double minLostPoint = 0;
            int pattern = 0;
            for (int i = 0; i < 8; i++)
            {
                MakeImpl(true, i);
                double lostPoint = LostPoint();
                if (i == 0 || minLostPoint > lostPoint)
                {
                    minLostPoint = lostPoint;
                    pattern = i;
                }
            }

            MakeImpl(false, pattern);

            bool[][] result = new bool[_count][];
            for (int row = 0; row < _count; row++)
            {
                result[row] = new bool[_count];
                for (int col = 0; col < _count; col++)
                {
                    // Any module still unset is output as light.
                    result[row][col] = _modules[row][col] ?? false;
                }
            }

            return result;
        }

        private bool IsDark(int row, int col) => _modules[row][col] == true;

        /// <summary>
        /// Order matters: MapData writes only into modules that are still null. Every function
        /// pattern and the format and version areas must therefore be claimed first.
        /// </summary>
        private void MakeImpl(bool test, int maskPattern)
        {
            _modules = new bool?[_count][];
            for (int row = 0; row < _count; row++)
            {
                _modules[row] = new bool?[_count];
            }

            SetupPositionProbePattern(0, 0);
            SetupPositionProbePattern(_count - 7, 0);
            SetupPositionProbePattern(0, _count - 7);
            SetupPositionAdjustPattern();
            SetupTimingPattern();
            SetupTypeInfo(test, maskPattern);

            if (_version >= 7)
            {
                SetupTypeNumber(test);
            }

            MapData(_dataCache, maskPattern);
        }

        /// <summary>
        /// Draws a 7×7 finder with its top-left at (row, col), plus the light separator at offsets
        /// -1 and 7, clipped at the symbol edge. The outer ring and the 3×3 center are dark.
        /// </summary>
        private void SetupPositionProbePattern(int row, int col)
        {
            for (int r = -1; r <= 7; r++)
            {
                if (row + r <= -1 || _count <= row + r)
                {
                    continue;
                }

                for (int c = -1; c <= 7; c++)
                {
                    if (col + c <= -1 || _count <= col + c)
                    {
                        continue;
                    }

                    bool dark = (r >= 0 && r <= 6 && (c == 0 || c == 6))
                        || (c >= 0 && c <= 6 && (r == 0 || r == 6))
                        || (r >= 2 && r <= 4 && c >= 2 && c <= 4);

                    _modules[row + r][col + c] = dark;
                }
            }
        }

        /// <summary>
        /// Places a 5×5 alignment pattern at every pairing of the version's coordinates, skipping
        /// pairings whose center is already set. For version 7, [6, 22, 38] gives nine pairings. Of
        /// these, (6, 6), (6, 38) and (38, 6) lie on finders, leaving six patterns.
        /// </summary>
        private void SetupPositionAdjustPattern()
        {
            int[] positions = PatternPositions[_version - 1];
            foreach (int row in positions)
            {
                foreach (int col in positions)
                {
                    if (_modules[row][col].HasValue)
                    {
                        continue;
                    }

                    for (int r = -2; r <= 2; r++)
                    {
                        for (int c = -2; c <= 2; c++)
                        {
                            bool dark = r == -2 || r == 2 || c == -2 || c == 2 || (r == 0 && c == 0);
                            _modules[row + r][col + c] = dark;
                        }
                    }
                }
            }
        }

        private void SetupTimingPattern()
        {
            // Row 6 and column 6 between the finders are dark on even indices; ??= keeps modules
            // already drawn by alignment patterns.
            for (int i = 8; i < _count - 8; i++)
            {
                _modules[i][6] ??= i % 2 == 0;
                _modules[6][i] ??= i % 2 == 0;
            }
        }

        /// <summary>
        /// Writes the 15-bit format word twice. One copy runs down column 8 (rows 0–5, 7–8, then
        /// the last seven rows). The other runs along row 8 (the last eight columns, then column 7,
        /// then columns 5 down to 0), skipping timing index 6. Test mode reserves all these modules
        /// as light.
        /// </summary>
        private void SetupTypeInfo(bool test, int maskPattern)
        {
            // Level M adds zero bits above the mask number, so for example mask 5 gives data 5.
            int data = (EccM << 3) | maskPattern;
            int bits = BchTypeInfo(data);

            for (int i = 0; i < 15; i++)
            {
                bool mod = !test && ((bits >> i) & 1) == 1;

                if (i < 6)
                {
                    _modules[i][8] = mod;
                }
                else if (i < 8)
                {
                    _modules[i + 1][8] = mod;
                }
                else
                {
                    _modules[_count - 15 + i][8] = mod;
                }
            }

            for (int i = 0; i < 15; i++)
            {
                bool mod = !test && ((bits >> i) & 1) == 1;

                if (i < 8)
                {
                    _modules[8][_count - i - 1] = mod;
                }
                else if (i < 9)
                {
                    _modules[8][15 - i] = mod;
                }
                else
                {
                    _modules[8][15 - i - 1] = mod;
                }
            }

            // Single module at (count-8, 8), beside the lower-left format copy, is dark in the
            // final symbol.
            _modules[_count - 8][8] = !test;
        }

        /// <summary>
        /// From version 7 on, 18 bits fill a 6×3 block at rows 0–5 and columns count-11 to count-9,
        /// left of the top-right finder. They are mirrored in a transposed block above the
        /// bottom-left finder.
        /// </summary>
        private void SetupTypeNumber(bool test)
        {
            int bits = BchTypeNumber(_version);

            for (int i = 0; i < 18; i++)
            {
                bool mod = !test && ((bits >> i) & 1) == 1;
                _modules[i / 3][i % 3 + _count - 8 - 3] = mod;
                _modules[i % 3 + _count - 8 - 3][i / 3] = mod;
            }
        }

        /// <summary>
        /// True where the data bit is inverted; i is the row and j the column.
        /// </summary>
        private static bool Mask(int pattern, int i, int j)
        {
            return pattern switch
            {
                0 => (i + j) % 2 == 0,
                1 => i % 2 == 0,
                2 => j % 3 == 0,
                3 => (i + j) % 3 == 0,
                4 => (i / 2 + j / 3) % 2 == 0,
                5 => (i * j) % 2 + (i * j) % 3 == 0,
                6 => ((i * j) % 2 + (i * j) % 3) % 2 == 0,
                7 => ((i * j) % 3 + (i + j) % 2) % 2 == 0,
                _ => throw new ArgumentOutOfRangeException(nameof(pattern))
            };
        }

        /// <summary>
        /// Fills free modules two columns at a time from the right edge, alternating upward and
        /// downward, right column before left within each row. Column 6 is skipped by shifting to
        /// 5. Bits come most significant first, and modules beyond the data get a light bit before
        /// masking. For version 1 the pairs are (20,19), (18,17) … (8,7), (5,4), (3,2), (1,0).
        /// </summary>
        private void MapData(byte[] data, int maskPattern)
        {
            int inc = -1;
            int row = _count - 1;
            int bitIndex = 7;
            int byteIndex = 0;

            for (int col = _count - 1; col > 0; col -= 2)
            {
                if (col == 6)
                {
                    col--;
                }

                while (true)
                {
                    for (int c = 0; c < 2; c++)
                    {
                        if (_modules[row][col - c].HasValue)
                        {
                            continue;
                        }

                        bool dark = byteIndex < data.Length && ((data[byteIndex] >> bitIndex) & 1) == 1;
                        if (Mask(maskPattern, row, col - c))
                        {
                            dark = !dark;
                        }

                        _modules[row][col - c] = dark;

                        bitIndex--;
                        if (bitIndex == -1)
                        {
                            byteIndex++;
                            bitIndex = 7;
                        }
                    }

                    row += inc;
                    if (row < 0 || _count <= row)
                    {
                        break;
                    }
                }

                // The row has stepped one past the edge. Stepping back and flipping inc starts the
                // next column pair at that same edge row, moving the other way.
                row -= inc;
                inc = -inc;
            }
        }

        /// <summary>
        /// Sums four penalties over the whole matrix, with unset modules counting as light; lower
        /// is better.
        /// </summary>
        private double LostPoint()
        {
            double lostPoint = 0;

            // Condition 1: sousední moduly stejné barvy.
            for (int row = 0; row < _count; row++)
            {
                for (int col = 0; col < _count; col++)
                {
                    int sameCount = 0;
                    bool dark = IsDark(row, col);

                    for (int r = -1; r <= 1; r++)
                    {
                        if (row + r < 0 || _count <= row + r)
                        {
                            continue;
                        }

                        for (int c = -1; c <= 1; c++)
                        {
                            if (col + c < 0 || _count <= col + c)
                            {
                                continue;
                            }

                            if (r == 0 && c == 0)
                            {
                                continue;
                            }

                            if (dark == IsDark(row + r, col + c))
                            {
                                sameCount++;
                            }
                        }
                    }

                    // More than five of up to eight same-coloured neighbours costs 3 plus the
                    // excess, so all eight matching costs 6.
                    if (sameCount > 5)
                    {
                        lostPoint += 3 + sameCount - 5;
                    }
                }
            }

            // Condition 2: kvadraticke bloky.
            for (int row = 0; row < _count - 1; row++)
            {
                for (int col = 0; col < _count - 1; col++)
                {
                    int count = 0;
                    if (IsDark(row, col)) count++;
                    if (IsDark(row + 1, col)) count++;
                    if (IsDark(row, col + 1)) count++;
                    if (IsDark(row + 1, col + 1)) count++;
                    // Every fully dark or fully light 2×2 window costs 3. Windows overlap, so a
                    // uniform 3×3 square costs 12.
                    if (count == 0 || count == 4)
                    {
                        lostPoint += 3;
                    }
                }
            }

            // Condition 3: finder-like vzory.
            for (int row = 0; row < _count; row++)
            {
                for (int col = 0; col < _count - 6; col++)
                {
                    // Runs of dark, light, three dark, light, dark cost 40 each, counted in rows
                    // here and in columns below, including the real finders.
                    if (IsDark(row, col)
                        && !IsDark(row, col + 1)
                        && IsDark(row, col + 2)
                        && IsDark(row, col + 3)
                        && IsDark(row, col + 4)
                        && !IsDark(row, col + 5)
                        && IsDark(row, col + 6))
                    {
                        lostPoint += 40;
                    }
                }
            }

            for (int col = 0; col < _count; col++)
            {
                for (int row = 0; row < _count - 6; row++)
                {
                    if (IsDark(row, col)
                        && !IsDark(row + 1, col)
                        && IsDark(row + 2, col)
                        && IsDark(row + 3, col)
                        && IsDark(row + 4, col)
                        && !IsDark(row + 5, col)
                        && IsDark(row + 6, col))
                    {
                        lostPoint += 40;
                    }
                }
            }

            // Condition 4: pomer tmavych/svetlych modulu.
            int darkCount = 0;
            for (int col = 0; col < _count; col++)
            {
                for (int row = 0; row < _count; row++)
                {
                    if (IsDark(row, col))
                    {
                        darkCount++;
                    }
                }
            }

            // The dark share's distance from 50 percent, in 5-point steps, is multiplied by 10 and
            // not rounded. For version 1, 265 dark of 441 modules is 60.09 percent, giving 2.018 ×
            // 10 = 20.18.
            double ratio = Math.Abs(100.0 * darkCount / _count / _count - 50) / 5;
            lostPoint += ratio * 10;

            return lostPoint;
        }
    }

    /// <summary>
    /// Counts significant bits, which is the highest set bit's position plus one. BchDigit(G15) is
    /// 11 and BchDigit(0) is 0.
    /// </summary>
    private static int BchDigit(int data)
    {
        int digit = 0;
        while (data != 0)
        {
            digit++;
            data >>>= 1;
        }

        return digit;
    }

    /// <summary>
    /// Shifts the 5-bit format data up 10 places and reduces it by G15 until fewer than 11 bits
    /// remain. The 10-bit remainder is placed below the data, then G15Mask is XORed over all 15
    /// bits.
    /// </summary>
    private static int BchTypeInfo(int data)
    {
        int d = data << 10;
        while (BchDigit(d) - BchDigit(G15) >= 0)
        {
            d ^= G15 << (BchDigit(d) - BchDigit(G15));
        }

        return ((data << 10) | d) ^ G15Mask;
    }

    /// <summary>
    /// Same division for the 6-bit version with G18 (13 bits), leaving a 12-bit remainder below it
    /// and no final mask: 18 bits in total.
    /// </summary>
    private static int BchTypeNumber(int data)
    {
        int d = data << 12;
        while (BchDigit(d) - BchDigit(G18) >= 0)
        {
            d ^= G18 << (BchDigit(d) - BchDigit(G18));
        }

        return (data << 12) | d;
    }

    private const int G15 = (1 << 10) | (1 << 8) | (1 << 5) | (1 << 4) | (1 << 2) | (1 << 1) | (1 << 0);
    private const int G18 = (1 << 12) | (1 << 11) | (1 << 10) | (1 << 9) | (1 << 8) | (1 << 5) | (1 << 2) | (1 << 0);
    private const int G15Mask = (1 << 14) | (1 << 12) | (1 << 10) | (1 << 4) | (1 << 1);
}
