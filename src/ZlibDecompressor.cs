/*
 * Inflates raw deflate incrementally. Write appends compressed bytes to an input buffer after
 * dropping bytes already consumed. Read calls Step, which decodes one unit into the pending output
 * buffer, until the request is filled or input runs out. Block type, Huffman tables, stored bytes
 * left and the last-block flag persist between calls. Each Step either completes its unit or
 * rewinds bitPosition to where it began, so a cut symbol or header is decoded again in full once
 * more input arrives.
 */
using System;
using System.IO;
using ComponentPro.Net;

/// <summary>
/// The zlib decompressor of a packet stream: an inflater of raw deflate (RFC 1951) that keeps its
/// 32 KiB history in a SlidingWindow, so back-references reach into earlier packets. Input may be
/// cut anywhere: a symbol or block header that is not complete waits for the next Write.
/// </summary>
internal class ZlibDecompressor : IDataCodec {
    /// <summary>
    /// Base lengths and extra-bit counts for length codes 257 to 285, indexed by code minus 257;
    /// code 285 is length 258 with no extra bits.
    /// </summary>
    private static readonly short[] LengthBase = { 3, 4, 5, 6, 7, 8, 9, 10, 11, 13, 15, 17, 19, 23, 27, 31, 35, 43, 51, 59, 67, 83, 99, 115, 131, 163, 195, 227, 258 };
    private static readonly short[] LengthExtra = { 0, 0, 0, 0, 0, 0, 0, 0, 1, 1, 1, 1, 2, 2, 2, 2, 3, 3, 3, 3, 4, 4, 4, 4, 5, 5, 5, 5, 0 };
    private static readonly short[] DistanceBase = { 1, 2, 3, 4, 5, 7, 9, 13, 17, 25, 33, 49, 65, 97, 129, 193, 257, 385, 513, 769, 1025, 1537, 2049, 3073, 4097, 6145, 8193, 12289, 16385, 24577 };
    private static readonly short[] DistanceExtra = { 0, 0, 0, 0, 1, 1, 2, 2, 3, 3, 4, 4, 5, 5, 6, 6, 7, 7, 8, 8, 9, 9, 10, 10, 11, 11, 12, 12, 13, 13 };
    private static readonly byte[] CodeLengthOrder = { 16, 17, 18, 0, 8, 7, 9, 6, 10, 5, 11, 4, 12, 3, 13, 2, 14, 1, 15 };

    private readonly SlidingWindow window = new SlidingWindow(15);
    private byte[] input = new byte[1024];
    private int inputLength;
    private long bitPosition;
    /// <summary>
    /// Set by Bits when too few bits remain, and never cleared inside Bits. It therefore stays set
    /// for the rest of the current Step, which then rewinds.
    /// </summary>
    private bool starved;
    private byte[] pending = new byte[1024];
    private int pendingStart, pendingLength;
    private long total;
    /// <summary>
    /// -1 means the next bits are a block header; 0, 1 or 2 is the type of the block being decoded.
    /// </summary>
    private int blockType = -1;
    private bool lastBlock, finished, idle = true;
    private int storedRemaining;
    private short[] literalCounts, literalSymbols, distanceCounts, distanceSymbols;

    public CompressionKind Kind {
        get {
            return CompressionKind.Zlib;
        }
    }

    /// <summary>
    /// Idle once the input has been expanded as far as it goes and all output has been read.
    /// </summary>
    public CodecState State {
        get {
            return idle ? CodecState.Idle : CodecState.Running;
        }
    }

    public void Write(byte[] buffer, int offset, int count, FlushMode flush) {
        // Whole consumed bytes are shifted out, while the 0 to 7 bit offset into the current byte
        // survives, so a symbol straddling two writes still lines up.
        int consumed = (int)(bitPosition >> 3);
        inputLength -= consumed;
        Array.Copy(input, consumed, input, 0, inputLength);
        bitPosition -= consumed * 8L;
        if (inputLength + count > input.Length)
            Array.Resize(ref input, Math.Max(input.Length * 2, inputLength + count));
        Array.Copy(buffer, offset, input, inputLength, count);
        inputLength += count;
        idle = false;
    }

    public int Read(byte[] buffer, int offset, int count) {
        bool more = true;
        // Steps until pending holds count bytes or Step makes no progress. more stays true when
        // the loop stops because enough output is already waiting.
        while (pendingLength < count && (more = Step())) {
        }
        int length = Math.Min(count, pendingLength);
        Array.Copy(pending, pendingStart, buffer, offset, length);
        pendingStart += length;
        pendingLength -= length;
        // Idle only when input gave out and the caller took every decoded byte. A read that is
        // merely filled leaves it Running, so the caller reads again.
        idle = !more && pendingLength == 0;
        return length;
    }

    public int Finish() {
        return pendingLength;
    }

    private int Bits(int count) {
        // When too few bits remain, nothing is consumed and 0 is returned, so callers check
        // starved before trusting the value.
        if (inputLength * 8L - bitPosition < count) {
            starved = true;
            return 0;
        }
        int value = 0;
        for (int i = 0; i < count; i++, bitPosition++)
            value |= (input[bitPosition >> 3] >> (int)(bitPosition & 7) & 1) << i;
        return value;
    }

    private void Emit(byte value) {
        Reserve(1);
        pending[pendingStart + pendingLength++] = value;
        window.Put(value);
        total++;
    }

    private void Reserve(int count) {
        if (pendingStart + pendingLength + count <= pending.Length)
            return;
        Array.Copy(pending, pendingStart, pending, 0, pendingLength);
        pendingStart = 0;
        if (pendingLength + count > pending.Length)
            Array.Resize(ref pending, Math.Max(pending.Length * 2, pendingLength + count));
    }

    /// <summary>
    /// Decodes one block header, literal, match or run of stored bytes. Returns false, with the
    /// input position unchanged, when the input ends first.
    /// </summary>
    private bool Step() {
        if (finished)
            return false;
        long start = bitPosition;
        starved = false;
        if (blockType < 0) {
            lastBlock = Bits(1) == 1;
            int type = Bits(2);
            if (type == 0) {
                // Stored blocks start on a byte boundary. The clamp keeps the position inside the
                // input, so the LEN and NLEN reads starve instead of running past it.
                bitPosition = Math.Min((bitPosition + 7) & ~7L, inputLength * 8L);
                int length = Bits(16);
                int complement = Bits(16);
                // LEN must equal the 16-bit ones' complement of NLEN; for example, LEN 5 needs
                // NLEN 0xFFFA.
                if (!starved && length != (~complement & 0xFFFF))
                    throw new InvalidDataException("Invalid stored block length.");
                storedRemaining = length;
            } else if (type == 1) {
                FixedTables();
            } else if (type == 2) {
                DynamicTables();
            } else if (!starved) {
                throw new InvalidDataException("Invalid block type.");
            }
            // A header takes effect only when it has been read whole. Otherwise the position
            // returns to its first bit, and the whole header, dynamic tables included, is read
            // again later.
            if (starved) {
                bitPosition = start;
                return false;
            }
            blockType = type;
            return true;
        }
        if (blockType == 0) {
            if (storedRemaining == 0) {
                EndBlock();
                return true;
            }
            // Copies as many stored bytes as are both present and still owed, so one stored block
            // can span many writes.
            int available = Math.Min(inputLength - (int)(bitPosition >> 3), storedRemaining);
            if (available == 0)
                return false;
            for (int i = 0; i < available; i++)
                Emit(input[(bitPosition >> 3) + i]);
            bitPosition += available * 8L;
            storedRemaining -= available;
            return true;
        }
        int symbol = Decode(literalCounts, literalSymbols);
        if (symbol < 256) {
            if (starved) {
                bitPosition = start;
                return false;
            }
            Emit((byte)symbol);
            return true;
        }
        if (symbol == 256) {
            EndBlock();
            return true;
        }
        // Example: code 265 becomes index 8, which is base 11 plus 1 extra bit, so length 11 or
        // 12. Codes 286 and 287 exist only in the fixed table and are rejected here.
        symbol -= 257;
        if (symbol >= 29)
            throw new InvalidDataException("Invalid length code.");
        int matchLength = LengthBase[symbol] + Bits(LengthExtra[symbol]);
        int distanceSymbol = Decode(distanceCounts, distanceSymbols);
        if (!starved && distanceSymbol >= 30)
            throw new InvalidDataException("Invalid distance code.");
        int distance = starved ? 0 : DistanceBase[distanceSymbol] + Bits(DistanceExtra[distanceSymbol]);
        if (starved) {
            bitPosition = start;
            return false;
        }
        // A match may not reach before the first byte ever output, nor past the history the window
        // holds.
        if (distance > total || distance > window.Size)
            throw new InvalidDataException("Distance too far back.");
        Reserve(matchLength);
        window.Copy(distance, matchLength, pending, pendingStart + pendingLength);
        pendingLength += matchLength;
        total += matchLength;
        return true;
    }

    private void EndBlock() {
        blockType = -1;
        // After the final block, finished makes every later Step return false, so any trailing
        // input is left undecoded.
        finished = lastBlock;
    }

    /// <summary>
    /// Decodes one symbol of a canonical Huffman code, reading a bit at a time; -1 when the input
    /// ends first.
    /// </summary>
    private int Decode(short[] counts, short[] symbols) {
        // Code bits arrive most significant first: each bit is appended to code, and first is the
        // smallest code of the current length. A code below first plus that length's count belongs
        // to this length, and its offset picks the symbol.
        int code = 0, first = 0, index = 0;
        for (int length = 1; length <= 15; length++) {
            code |= Bits(1);
            if (starved)
                return -1;
            int count = counts[length];
            if (code - count < first)
                return symbols[index + (code - first)];
            index += count;
            first = (first + count) << 1;
            code <<= 1;
        }
        throw new InvalidDataException("Invalid Huffman code.");
    }

    /// <summary>
    /// counts[n] is the number of symbols of length n, and symbols lists the used symbols sorted by
    /// length and then by value, which is the order in which canonical codes are assigned.
    /// </summary>
    private static void Build(byte[] lengths, int offset, int count, out short[] counts, out short[] symbols) {
        counts = new short[16];
        symbols = new short[count];
        for (int i = 0; i < count; i++)
            counts[lengths[offset + i]]++;
        int left = 1;
        for (int length = 1; length <= 15; length++) {
            // left counts the codes still free at this length, and below zero means too many codes
            // for the lengths. Incomplete codes pass here and fail only if Decode meets an unused
            // code.
            left = (left << 1) - counts[length];
            if (left < 0)
                throw new InvalidDataException("Over-subscribed Huffman code.");
        }
        var offsets = new short[16];
        for (int length = 1; length < 15; length++)
            offsets[length + 1] = (short)(offsets[length] + counts[length]);
        for (int i = 0; i < count; i++)
            if (lengths[offset + i] != 0)
                symbols[offsets[lengths[offset + i]]++] = (short)i;
    }

    private void FixedTables() {
        var lengths = new byte[320];
        // These are the fixed lengths of RFC 1951: 0 to 143 take 8 bits, 144 to 255 take 9, 256 to
        // 279 take 7, and 280 to 287 take 8. All 30 distance codes take 5 bits.
        for (int i = 0; i < 288; i++)
            lengths[i] = (byte)(i < 144 ? 8 : i < 256 ? 9 : i < 280 ? 7 : 8);
        for (int i = 288; i < 320; i++)
            lengths[i] = 5;
        Build(lengths, 0, 288, out literalCounts, out literalSymbols);
        Build(lengths, 288, 30, out distanceCounts, out distanceSymbols);
    }

    private void DynamicTables() {
        int literals = Bits(5) + 257, distances = Bits(5) + 1, codeLengths = Bits(4) + 4;
        var lengths = new byte[320];
        for (int i = 0; i < codeLengths; i++)
            lengths[CodeLengthOrder[i]] = (byte)Bits(3);
        if (starved)
            return;
        short[] counts, symbols;
        Build(lengths, 0, 19, out counts, out symbols);
        // The 19 code-length lengths are cleared so the same array can collect the literal and
        // distance lengths from index 0.
        Array.Clear(lengths, 0, 19);
        for (int i = 0; i < literals + distances; ) {
            int symbol = Decode(counts, symbols);
            if (starved)
                return;
            if (symbol < 16) {
                lengths[i++] = (byte)symbol;
                continue;
            }
            byte value = 0;
            int repeat;
            // 16 repeats the previous length 3 to 6 times, 17 writes 3 to 10 zeros, and 18 writes
            // 11 to 138 zeros. A run may cross from literal into distance lengths, since both
            // share one array.
            if (symbol == 16) {
                if (i == 0)
                    throw new InvalidDataException("Repeat with no previous length.");
                value = lengths[i - 1];
                repeat = 3 + Bits(2);
            } else if (symbol == 17) {
                repeat = 3 + Bits(3);
            } else {
                repeat = 11 + Bits(7);
            }
            if (starved)
                return;
            if (i + repeat > literals + distances)
                throw new InvalidDataException("Too many code lengths.");
            while (repeat-- > 0)
                lengths[i++] = value;
        }
        // Symbol 256 needs a code, or the block could never end.
        if (lengths[256] == 0)
            throw new InvalidDataException("No end-of-block code.");
        Build(lengths, 0, literals, out literalCounts, out literalSymbols);
        Build(lengths, literals, distances, out distanceCounts, out distanceSymbols);
    }
}
