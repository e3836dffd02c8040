/*
 * Decompresses a bit-packed stream of stored and Huffman-coded blocks into an output stream.
 * Inflate pulls decoded bytes in 4096-byte chunks from an InflateState and writes them out until a
 * read returns zero. InflateState reads each block header through one shared BitReader. It then
 * either copies stored bytes as they are, or walks Huffman trees for literal and length/distance
 * symbols, taking back-references from an OutputWindow that records every byte produced. Decoding
 * can pause and resume: a back-reference that does not fit the caller's buffer waits in
 * pendingLength, and blockType -1 means the next header must be read.
 */
using System;
using System.IO;

/// <summary>
/// Decompressor for deflate-style streams built from stored and Huffman coded blocks.
/// </summary>
internal sealed class Inflater
{

    /// <summary>
    /// Runs until ReadDecoded returns 0, which happens only after the final block is exhausted; the
    /// output stream is written to but not flushed or closed here.
    /// </summary>
    public static void Inflate(Stream input, Stream output)
    {
        byte[] buffer = new byte[4096];

        InflateState state = new InflateState(input);

        while (true)
        {
            int readCount = state.ReadDecoded(buffer, 0, buffer.Length);

            // End of stream; done.
            if (readCount <= 0)
            {
                return;
            }

            output.Write(buffer, 0, readCount);
        }
    }

    /// <summary>
    /// Decoding state of a single compressed stream.
    /// </summary>
    public sealed class InflateState
    {
        private BitReader reader;
        private CodeTables tables;
        private bool finalBlock;
        private int storedRemaining;
        /// <summary>
        /// blockStart and bitPosition record reader.position, a count of bits, at the block header
        /// and after each decode step.
        /// </summary>
        private long blockStart;
        private long bitPosition;
        private bool finished;
        /// <summary>
        /// Bytes of the current back-reference not yet copied because the caller's buffer filled
        /// first; DecodeBlock finishes them before decoding any new symbol.
        /// </summary>
        private int pendingLength;
        /// <summary>
        /// True once symbol 256 ends a Huffman block; stored blocks set it at the header so
        /// DecodeBlock never enters the Huffman branch for them.
        /// </summary>
        private bool blockEnd;
        private OutputWindow window = new OutputWindow(32769);
        /// <summary>
        /// -1 means no block is in progress, which makes ReadDecoded read a header before decoding.
        /// </summary>
        private int blockType = -1;
        private int copyDistance = -1;

        public InflateState(Stream input)
        {
            reader = new BitReader(input);
        }

        /// <summary>
        /// Decodes up to count bytes into the buffer and returns the number of bytes written.
        /// </summary>
        public int ReadDecoded(byte[] buffer, int offset, int count)
        {
            // Zero is the end signal for Inflate, Skip and Drain, so once finished every later
            // call returns 0.
            if (count == 0 || finished)
            {
                return 0;
            }

            int total = 0;
            while (total < count)
            {
                while (blockType < 0 && !finished)
                {
                    // ReadBlockHeader returns false only when asked for a header after the final
                    // block, so finished becomes true exactly then.
                    finished = !ReadBlockHeader();
                }

                if (finished)
                {
                    break;
                }

                // A result of 0 means the current block is exhausted (stored count reached zero or
                // the end symbol was seen); resetting blockType makes the next pass read a new
                // header.
                int decoded = DecodeBlock(buffer, offset + total, count - total);
                if (decoded <= 0)
                {
                    blockType = -1;
                    continue;
                }

                total += decoded;
            }
            return total;
        }

        private bool ReadBlockHeader()
        {
            if (finalBlock)
            {
                return false;
            }

            blockStart = reader.position;
            // Header layout: one bit for the final-block flag, then a 4-bit type; types 2, 12 and
            // 14 are handled below.
            finalBlock = reader.ReadBits(1) > 0;
            blockType = reader.ReadBits(4);

            if (blockType == 2)
            {
                // Stored block
                reader.AlignToByte();
                // The byte count comes from a 16-bit field read after byte alignment and XORed
                // with a constant; blockEnd is set so only the stored branch of DecodeBlock runs.
                storedRemaining = reader.ReadBits(16) ^ 22275;
                tables = null;
                blockEnd = true;
            }
            else if (blockType == 12)
            {
                // Fixed Huffman codes
                storedRemaining = 0;
                tables = HuffmanTables.ccp;
                blockEnd = false;
            }
            else if (blockType == 14)
            {
                // Dynamic Huffman codes
                HuffmanCode[] literalCodes;
                HuffmanCode[] distanceCodes;
                // Code lengths come from the stream itself and are turned into this block's tables
                // by ccz; the fixed type instead reuses the shared ccp tables.
                ReadDynamicCodes(reader, out literalCodes, out distanceCodes);
                storedRemaining = 0;
                tables = HuffmanTables.ccz(literalCodes, distanceCodes);
                blockEnd = false;
            }

            bitPosition = reader.position;
            return true;
        }

        private int DecodeBlock(byte[] buffer, int offset, int count)
        {
            int start = offset;

            if (blockType == 2)
            {
                // Stored bytes also go into the window so back-references in later blocks can
                // reach them; for example count 4096 with storedRemaining 10000 copies 4096 and
                // leaves 5904.
                if (storedRemaining > 0)
                {
                    int length = Math.Min(count, storedRemaining);
                    reader.ReadBytes(buffer, offset, length);
                    window.Write(buffer, offset, length);
                    storedRemaining -= length;
                    count -= length;
                    offset += length;
                }
            }
            else if (!blockEnd)
            {
                // A back-reference left over from the previous call must be finished first so
                // bytes come out in order.
                if (pendingLength > 0)
                {
                    CopyFromWindow(buffer, ref offset, ref count);
                }

                while (count > 0)
                {
                    int symbol = DecodeSymbol(reader, tables.cea);
                    blockEnd = symbol == 256;
                    if (blockEnd)
                    {
                        break;
                    }

                    if (symbol < 256)
                    {
                        buffer[offset++] = (byte)symbol;
                        window.WriteByte((byte)symbol);
                        count--;
                    }
                    else if (symbol <= 285)
                    {
                        int length = DecodeLength(reader, symbol);
                        copyDistance = DecodeDistance(reader, tables.ceb);
                        // Example: after 10 bytes of output a distance of 11 is rejected because
                        // it would point before the first byte written.
                        if (copyDistance <= 0 || copyDistance > window.windowSize || copyDistance > window.totalWritten)
                        {
                            throw new InvalidDataException("Invalid back-reference distance in compressed data.");
                        }
                        pendingLength = length;
                        CopyFromWindow(buffer, ref offset, ref count);
                    }
                }
            }

            bitPosition = reader.position;
            // Returns the bytes produced in this call; 0 tells ReadDecoded the block is done.
            return offset - start;
        }

        private void CopyFromWindow(byte[] buffer, ref int offset, ref int count)
        {
            // Only copyDistance bytes exist behind the write point, so the chunk holds at most
            // that many and is repeated for longer copies. Example: distance 1, length 5 fetches
            // one byte and writes it five times. Each piece also goes into the window, so resuming
            // later with the same copyDistance still points at the right bytes.
            int length = Math.Min(pendingLength, count);
            byte[] chunk = window.GetWindowBytes(copyDistance, Math.Min(length, copyDistance));
            count -= length;
            pendingLength -= length;

            while (length > chunk.Length)
            {
                Array.Copy(chunk, 0, buffer, offset, chunk.Length);
                offset += chunk.Length;
                length -= chunk.Length;
                window.Write(chunk, 0, chunk.Length);
            }

            Array.Copy(chunk, 0, buffer, offset, length);
            offset += length;
            window.Write(chunk, 0, length);
        }

        /// <summary>
        /// Skips count decoded bytes. Returns true if all of them could be skipped.
        /// </summary>
        public bool Skip(int count)
        {
            byte[] buffer = new byte[1024];
            while (count > 0)
            {
                int readCount = ReadDecoded(buffer, 0, Math.Min(1024, count));
                if (readCount <= 0)
                {
                    break;
                }
                count -= readCount;
            }
            // False means the stream ended before count bytes could be skipped.
            return count <= 0;
        }

        /// <summary>
        /// Decodes and discards the rest of the stream.
        /// </summary>
        public void Drain()
        {
            byte[] buffer = new byte[1024];
            while (ReadDecoded(buffer, 0, 1024) > 0)
            {
            }
        }

        private static int DecodeSymbol(BitReader bitReader, HuffmanNode node)
        {
            // Walks from the root one bit per level, a 1 bit following cdz and a 0 bit following
            // cdy, until a node with cdw set, whose cdx is the symbol; a missing child means the
            // bits match no code.
            while (node != null && !node.cdw)
            {
                node = bitReader.ReadBits(1) > 0 ? node.cdz : node.cdy;
            }
            if (node == null)
            {
                throw new InvalidDataException("Invalid Huffman code in compressed data.");
            }
            return node.cdx;
        }

        private static int DecodeLength(BitReader bitReader, int symbol)
        {
            int baseLength;
            int extraBits;
            // cdc gives the base length and extra bit count for the symbol; the extra bits, read
            // LSB first, are added to the base.
            HuffmanTables.cdc(symbol, out baseLength, out extraBits);
            if (extraBits > 0)
            {
                return baseLength + bitReader.ReadBits(extraBits);
            }
            return baseLength;
        }

        private static int DecodeDistance(BitReader bitReader, HuffmanNode node)
        {
            int symbol = DecodeSymbol(bitReader, node);
            // The distance symbol indexes cct for its base and ccu for its extra bit count.
            int baseDistance = HuffmanTables.cct[symbol];
            int extraBits = HuffmanTables.ccu[symbol];
            if (extraBits > 0)
            {
                return baseDistance + bitReader.ReadBits(extraBits);
            }
            return baseDistance;
        }

        private void ReadDynamicCodes(BitReader bitReader, out HuffmanCode[] literalCodes, out HuffmanCode[] distanceCodes)
        {
            // Counts are stored with offsets: literal count 257 to 288, distance count 1 to 32,
            // code-length count 4 to 19.
            int literalCount = bitReader.ReadBits(5) + 257;
            int distanceCount = bitReader.ReadBits(5) + 1;
            int codeLengthCount = bitReader.ReadBits(4) + 4;

            int[] order = HuffmanTables.ccq;
            int[] codeLengths = new int[19];
            for (int index = 0; index < codeLengthCount; index++)
            {
                // Lengths arrive in the order given by ccq; positions not listed stay 0. Example:
                // codeLengthCount 4 fills only order[0] to order[3].
                codeLengths[order[index]] = bitReader.ReadBits(3);
            }

            HuffmanNode codeLengthTree = HuffmanTables.cda(HuffmanTables.ccx(codeLengths));
            // Literal and distance lengths are read as one sequence, so a repeat run may cross
            // from one set into the other before they are split below.
            int[] lengths = ReadCodeLengths(bitReader, codeLengthTree, literalCount + distanceCount);

            literalCodes = new HuffmanCode[literalCount];
            for (int index = 0; index < literalCount; index++)
            {
                literalCodes[index].Value = lengths[index];
            }
            HuffmanTables.ccy(literalCodes);

            distanceCodes = new HuffmanCode[distanceCount];
            for (int index = 0; index < distanceCount; index++)
            {
                distanceCodes[index].Value = lengths[index + literalCount];
            }
            HuffmanTables.ccy(distanceCodes);
        }

        private static int[] ReadCodeLengths(BitReader bitReader, HuffmanNode tree, int count)
        {
            int[] lengths = new int[count];
            for (int index = 0; index < count; index++)
            {
                int symbol = DecodeSymbol(bitReader, tree);
                if (symbol < 16)
                {
                    lengths[index] = symbol;
                }
                else if (symbol == 16)
                {
                    // Repeat the previous length
                    int repeat = bitReader.ReadBits(2) + 3;
                    // Symbol 16 repeats the previous length 3 to 6 times; it is rejected at index
                    // 0 or if it would run past count.
                    if (index == 0 || index + repeat > count)
                    {
                        throw new InvalidDataException("Invalid code length repeat in compressed data.");
                    }
                    for (int offset = 0; offset < repeat; offset++)
                    {
                        lengths[index + offset] = lengths[index - 1];
                    }
                    // Subtracts one because the for loop adds one itself.
                    index += repeat - 1;
                }
                else if (symbol == 17)
                {
                    // Symbols 17 (3 to 10) and 18 (11 to 138) only advance index, since the new
                    // array is already zero.
                    int zeros = bitReader.ReadBits(3) + 3;
                    index += zeros - 1;
                }
                else if (symbol == 18)
                {
                    int zeros = bitReader.ReadBits(7) + 11;
                    index += zeros - 1;
                }
            }
            return lengths;
        }
    }

    /// <summary>
    /// Reads bit fields, least significant bit first, from a stream.
    /// </summary>
    private sealed class BitReader
    {
        /// <summary>
        /// bitBuffer holds loaded bits; bitOffset marks the first unread one and bitCount how many
        /// are loaded.
        /// </summary>
        private uint bitBuffer;
        private int bitOffset;
        private int bitCount;
        private Stream stream;
        /// <summary>
        /// Total bits consumed, including bits skipped by AlignToByte and whole bytes read by
        /// ReadBytes.
        /// </summary>
        internal long position;

        internal BitReader(Stream stream)
        {
            this.stream = stream;
        }

        internal int ReadBits(int count)
        {
            position += count;

            // Example: bitCount 8, bitOffset 5, count 6 gives needed 3, so one more byte is loaded
            // above the existing bits and bitCount becomes 16.
            int needed = count - (bitCount - bitOffset);
            while (needed > 0)
            {
                // ReadByte returns -1 at end of stream, and the checked cast then throws
                // OverflowException.
                bitBuffer = bitBuffer | checked((uint)stream.ReadByte()) << bitCount;
                bitCount += 8;
                needed -= 8;
            }

            int result = (int)(bitBuffer >> bitOffset) & ((1 << count) - 1);
            bitOffset += count;

            // When every loaded bit is used, the buffer resets; otherwise, once at least a byte is
            // consumed, those bits are shifted out so new bytes load above the remaining ones.
            if (bitCount == bitOffset)
            {
                bitCount = bitOffset = 0;
                bitBuffer = 0u;
                return result;
            }

            if (bitOffset >= 8)
            {
                bitBuffer >>= bitOffset;
                bitCount -= bitOffset;
                bitOffset = 0;
            }
            return result;
        }

        internal void AlignToByte()
        {
            // Drops the unread buffered bits, counting them in position, so the next read starts
            // at the next stream byte.
            if (bitCount != bitOffset)
            {
                position += bitCount - bitOffset;
            }
            bitCount = bitOffset = 0;
            bitBuffer = 0u;
        }

        /// <summary>
        /// Reads straight from the stream, bypassing the bit buffer; the stored path reaches it
        /// only after AlignToByte has emptied that buffer. A short stream throws
        /// EndOfStreamException.
        /// </summary>
        internal void ReadBytes(byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                int readCount = stream.Read(buffer, offset, count);
                if (readCount <= 0)
                {
                    throw new EndOfStreamException();
                }
                position += readCount << 3;
                offset += readCount;
                count -= readCount;
            }
        }
    }

    /// <summary>
    /// Circular buffer holding the most recently decoded bytes.
    /// </summary>
    private sealed class OutputWindow
    {
        private byte[] buffer;
        private int writeIndex;
        internal int windowSize;
        /// <summary>
        /// Counts every byte ever written; DecodeBlock compares distances against it so no copy
        /// reaches before the start.
        /// </summary>
        internal long totalWritten;

        internal OutputWindow(int size)
        {
            windowSize = size;
            buffer = new byte[size];
        }

        internal void WriteByte(byte value)
        {
            buffer[writeIndex++] = value;
            if (writeIndex >= windowSize)
            {
                writeIndex = 0;
            }
            totalWritten++;
        }

        internal void Write(byte[] data, int offset, int count)
        {
            totalWritten += count;

            // A write at least as long as the window keeps only its last windowSize bytes and
            // restarts at index 0.
            if (count >= windowSize)
            {
                Array.Copy(data, offset + count - windowSize, buffer, 0, windowSize);
                writeIndex = 0;
                return;
            }

            if (writeIndex + count > windowSize)
            {
                // Example: windowSize 32769, writeIndex 32760, count 20 puts 9 bytes at the end,
                // 11 at the start, and leaves writeIndex 11.
                int first = windowSize - writeIndex;
                int rest = writeIndex + count - windowSize;
                Array.Copy(data, offset, buffer, writeIndex, first);
                Array.Copy(data, offset + first, buffer, 0, rest);
                writeIndex = rest;
                return;
            }

            Array.Copy(data, offset, buffer, writeIndex, count);
            writeIndex += count;
            if (writeIndex == windowSize)
            {
                writeIndex = 0;
            }
        }

        /// <summary>
        /// Returns length bytes starting distance back from writeIndex; callers keep length at or
        /// below distance. Example: writeIndex 3, distance 5, length 4 gives tail 2, so 2 bytes
        /// come from the end of the buffer and 2 from its start.
        /// </summary>
        internal byte[] GetWindowBytes(int distance, int length)
        {
            byte[] result = new byte[length];

            if (writeIndex >= distance)
            {
                Array.Copy(buffer, writeIndex - distance, result, 0, length);
                return result;
            }

            int tail = distance - writeIndex;
            if (tail >= length)
            {
                Array.Copy(buffer, windowSize - tail, result, 0, length);
                return result;
            }

            Array.Copy(buffer, windowSize - tail, result, 0, tail);
            Array.Copy(buffer, 0, result, tail, length - tail);
            return result;
        }
    }
}
