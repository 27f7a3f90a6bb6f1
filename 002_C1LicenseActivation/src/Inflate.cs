/*
 * Decompresses a deflate-like stream: Decompress pulls output through InflateStream in 81920-byte
 * chunks and writes it out until Read returns 0. InflateStream reads each block header with
 * BitReader. It then either copies a stored block straight from the stream or decodes Huffman
 * symbols into literals and length/distance back-references. Every produced byte also goes into an
 * OutputWindow, which supplies the bytes for back-references. The block type, the remaining stored
 * bytes and any unfinished match persist between Read calls, so a block or a match may be split
 * across any number of calls.
 */
using System;
using System.IO;

// inflates the deflate-style data used by the program. block types and the stored
// length use the program's own encoding, not the plain RFC 1951 values.
internal sealed class Inflate
{
    public static void Decompress(Stream input, Stream output)
    {
        byte[] buffer = new byte[81920];
        InflateStream stream = new InflateStream(input);
        while (true)
        {
            int read = stream.Read(buffer, 0, buffer.Length);
            if (read <= 0)
                break;
            output.Write(buffer, 0, read);
        }
    }

    public sealed class InflateStream
    {
        /// <summary>
        /// These are the block type codes from the four header bits; any other value opens a block
        /// that yields no bytes.
        /// </summary>
        private const int StoredBlock = 14;
        private const int FixedBlock = 4;
        private const int DynamicBlock = 8;
        private const int EndOfBlockSymbol = 256;

        private BitReader _reader;
        private HuffmanTree _tree;
        private bool _isFinalBlock;
        private int _storedRemaining;
        private bool _endOfStream;
        private int _copyRemaining;
        private bool _endOfBlock;
        /// <summary>
        /// The window keeps 32769 bytes of history for back-references.
        /// </summary>
        private OutputWindow _window = new OutputWindow(32769);
        /// <summary>
        /// -1 means no block is open, which makes Read fetch a header before producing data.
        /// </summary>
        private int _blockType = -1;
        private int _copyDistance = -1;

        public InflateStream(Stream stream)
        {
            _reader = new BitReader(stream);
        }

        // returns 0 only once the last block is done.
        public int Read(byte[] buffer, int offset, int count)
        {
            if (count == 0 || _endOfStream)
                return 0;
            int total = 0;
            while (total < count)
            {
                while (_blockType < 0 && !_endOfStream)
                    _endOfStream = !ReadBlockHeader();
                if (_endOfStream)
                    break;
                int read = ReadBlockData(buffer, offset + total, count - total);
                // A block that delivers no bytes is finished, so resetting _blockType makes the
                // next pass read another header.
                if (read > 0)
                    total += read;
                else
                    _blockType = -1;
            }
            return total;
        }

        // reads the header of the next block and sets up its trees. false once the final block was read.
        private bool ReadBlockHeader()
        {
            if (_isFinalBlock)
                return false;
            _isFinalBlock = _reader.ReadBits(1) > 0;
            _blockType = _reader.ReadBits(4);
            if (_blockType == StoredBlock)
            {
                // Stored data starts on a byte boundary, so the partial byte is dropped. The
                // 16-bit field is then XORed with a fixed constant to give the byte count.
                _reader.AlignToByte();
                _storedRemaining = _reader.ReadBits(16) ^ 25013;
                _tree = null;
                // Setting _endOfBlock keeps the Huffman branch of ReadBlockData from running.
                // Unknown types get the same flag and so produce no bytes.
                _endOfBlock = true;
            }
            else if (_blockType == FixedBlock)
            {
                _storedRemaining = 0;
                _tree = InflateTables.FixedTree;
                _endOfBlock = false;
            }
            else if (_blockType == DynamicBlock)
            {
                HuffmanCode[] literalCodes, distanceCodes;
                ReadDynamicTrees(_reader, out literalCodes, out distanceCodes);
                _storedRemaining = 0;
                _tree = InflateTables.BuildTree(literalCodes, distanceCodes);
                _endOfBlock = false;
            }
            else
                _endOfBlock = true;
            return true;
        }

        private int ReadBlockData(byte[] buffer, int offset, int count)
        {
            int start = offset;
            if (_blockType == StoredBlock)
            {
                if (_storedRemaining > 0)
                {
                    int length = Math.Min(count, _storedRemaining);
                    _reader.ReadBytes(buffer, offset, length);
                    _window.Write(buffer, offset, length);
                    _storedRemaining -= length;
                    offset += length;
                }
            }
            else if (!_endOfBlock)
            {
                if (_copyRemaining > 0)
                    CopyMatch(buffer, ref offset, ref count);
                while (count > 0)
                {
                    int symbol = DecodeSymbol(_reader, _tree.Left);
                    // Symbol 256 ends the block; the flag stays set, so later calls return 0 and
                    // Read moves on to the next header.
                    _endOfBlock = symbol == EndOfBlockSymbol;
                    if (_endOfBlock)
                        break;
                    if (symbol < EndOfBlockSymbol)
                    {
                        buffer[offset++] = (byte)symbol;
                        _window.WriteByte((byte)symbol);
                        count--;
                        continue;
                    }
                    if (symbol <= 285)
                    {
                        int length = DecodeLength(_reader, symbol);
                        int distance = DecodeDistance(_reader, _tree.Right);
                        // A distance must fall inside the window and not before the first byte
                        // ever produced; for example, after 10 bytes, distance 11 throws.
                        if (distance <= 0 || distance > _window.Size || distance > _window.TotalWritten)
                            throw new InvalidDataException("Invalid back-reference distance.");
                        _copyDistance = distance;
                        _copyRemaining = length;
                        CopyMatch(buffer, ref offset, ref count);
                    }
                }
            }
            return offset - start;
        }

        // copies as much of the pending back-reference as fits into the buffer.
        private void CopyMatch(byte[] buffer, ref int offset, ref int count)
        {
            // Example: with distance 2, length 5, 10 bytes free and a window ending in "ab", the
            // chunk is "ab". It is copied twice, then its first byte, giving "ababa". Repeating
            // the chunk reproduces an overlapping match, whose pattern repeats every distance
            // bytes. Any part beyond count stays in _copyRemaining for the next call.
            int length = Math.Min(_copyRemaining, count);
            byte[] chunk = _window.ReadBack(_copyDistance, Math.Min(length, _copyDistance));
            count -= length;
            _copyRemaining -= length;
            while (length > chunk.Length)
            {
                Array.Copy(chunk, 0, buffer, offset, chunk.Length);
                offset += chunk.Length;
                length -= chunk.Length;
                _window.Write(chunk, 0, chunk.Length);
            }
            Array.Copy(chunk, 0, buffer, offset, length);
            offset += length;
            _window.Write(chunk, 0, length);
        }

        /// <summary>
        /// Discards count output bytes; returns true if all were skipped, false if the stream ended
        /// first.
        /// </summary>
        public bool SkipBytes(int count)
        {
            byte[] buffer = new byte[1024];
            int read;
            while (count > 0 && (read = Read(buffer, 0, Math.Min(1024, count))) > 0)
                count -= read;
            return count <= 0;
        }

        public void Drain()
        {
            byte[] buffer = new byte[1024];
            while (Read(buffer, 0, 1024) > 0)
            {
            }
        }

        private static int DecodeSymbol(BitReader reader, HuffmanNode node)
        {
            // Walks from the root one bit per level, with 1 choosing One and 0 choosing Zero,
            // until a leaf gives the symbol.
            while (node != null && !node.IsLeaf)
                node = reader.ReadBits(1) > 0 ? node.One : node.Zero;
            return node.Value;
        }

        private static int DecodeLength(BitReader reader, int symbol)
        {
            int baseLength, extraBits;
            // The length symbol maps to a base length and an extra-bit count; the extra bits read
            // from the stream are added to the base.
            InflateTables.GetLengthCode(symbol, out baseLength, out extraBits);
            if (extraBits > 0)
                return baseLength + reader.ReadBits(extraBits);
            return baseLength;
        }

        private static int DecodeDistance(BitReader reader, HuffmanNode node)
        {
            int code = DecodeSymbol(reader, node);
            int baseDistance = InflateTables.DistanceBase[code];
            int extraBits = InflateTables.DistanceExtraBits[code];
            if (extraBits <= 0)
                return baseDistance;
            return baseDistance + reader.ReadBits(extraBits);
        }

        private void ReadDynamicTrees(BitReader reader, out HuffmanCode[] literalCodes, out HuffmanCode[] distanceCodes)
        {
            // The header gives 257 to 288 literal/length codes, 1 to 32 distance codes and 4 to 19
            // code-length codes.
            int literalCount = reader.ReadBits(5) + 257;
            int distanceCount = reader.ReadBits(5) + 1;
            int codeLengthCount = reader.ReadBits(4) + 4;
            int[] order = InflateTables.CodeLengthOrder;
            int[] codeLengthLengths = new int[19];
            // Each 3-bit length is stored at the position CodeLengthOrder gives; unlisted
            // positions stay 0.
            for (int i = 0; i < codeLengthCount; i++)
                codeLengthLengths[order[i]] = reader.ReadBits(3);

            HuffmanNode codeLengthRoot = InflateTables.BuildNode(InflateTables.CreateCodes(codeLengthLengths));
            // Both length lists are read as one sequence, so a run may cross from literals into
            // distances. For example, 260 and 2 give 262 lengths, the last two for distances.
            int[] lengths = ReadCodeLengths(reader, codeLengthRoot, literalCount + distanceCount);

            literalCodes = new HuffmanCode[literalCount];
            for (int i = 0; i < literalCount; i++)
                literalCodes[i].Length = lengths[i];
            InflateTables.AssignCodes(literalCodes);

            distanceCodes = new HuffmanCode[distanceCount];
            for (int i = 0; i < distanceCount; i++)
                distanceCodes[i].Length = lengths[i + literalCount];
            InflateTables.AssignCodes(distanceCodes);
        }

        private static int[] ReadCodeLengths(BitReader reader, HuffmanNode node, int count)
        {
            int[] lengths = new int[count];
            for (int i = 0; i < count; i++)
            {
                int symbol = DecodeSymbol(reader, node);
                // Symbols 0 to 15 are lengths themselves. Symbol 16 repeats the previous length 3
                // to 6 times, and 17 and 18 give runs of 3 to 10 and 11 to 138 zeros.
                if (symbol < 16)
                {
                    lengths[i] = symbol;
                }
                else if (symbol == 16)
                {
                    int repeat = reader.ReadBits(2) + 3;
                    // Symbol 16 needs an earlier length to copy, and no run may go past count.
                    if (i == 0 || i + repeat > count)
                        throw new InvalidDataException("Invalid code length repeat.");
                    for (int j = 0; j < repeat; j++)
                        lengths[i + j] = lengths[i - 1];
                    i += repeat - 1;
                }
                else if (symbol == 17)
                {
                    int repeat = reader.ReadBits(3) + 3;
                    if (i + repeat > count)
                        throw new InvalidDataException("Invalid code length repeat.");
                    // Zero runs only advance i, since a new array already holds zeros.
                    i += repeat - 1;
                }
                else if (symbol == 18)
                {
                    int repeat = reader.ReadBits(7) + 11;
                    if (i + repeat > count)
                        throw new InvalidDataException("Invalid code length repeat.");
                    i += repeat - 1;
                }
            }
            return lengths;
        }
    }

    /// <summary>
    /// Reads bits least significant first. _buffer holds _bitCount loaded bits, the lowest
    /// _bitOffset of them already used, and BitPosition counts every bit consumed or skipped.
    /// </summary>
    private sealed class BitReader
    {
        private uint _buffer;
        private int _bitOffset;
        private int _bitCount;
        private Stream _stream;
        internal long BitPosition;

        internal BitReader(Stream stream)
        {
            _stream = stream;
        }

        internal int ReadBits(int count)
        {
            BitPosition += count;
            // Bytes load only while unread bits fall short, so fewer than 8 unread bits remain
            // after each call. From empty: reading 3 bits loads a byte and sets offset 3. Reading
            // 4 more loads none and sets offset 7. Reading 5 loads a second byte, takes bits 7 to
            // 11, then shifts out 12 bits.
            for (int needed = count - (_bitCount - _bitOffset); needed > 0; needed -= 8)
            {
                // At the end of the stream ReadByte returns -1, and the checked cast throws
                // OverflowException.
                _buffer |= checked((uint)_stream.ReadByte()) << _bitCount;
                _bitCount += 8;
            }
            int value = (int)(_buffer >> _bitOffset) & ((1 << count) - 1);
            _bitOffset += count;
            if (_bitCount == _bitOffset)
            {
                _bitCount = _bitOffset = 0;
                _buffer = 0u;
                return value;
            }
            // Shifting out the used bits once a whole byte is consumed keeps the loaded bits
            // within 32.
            if (_bitOffset >= 8)
            {
                _buffer >>= _bitOffset;
                _bitCount -= _bitOffset;
                _bitOffset = 0;
            }
            return value;
        }

        internal void AlignToByte()
        {
            if (_bitCount != _bitOffset)
                BitPosition += _bitCount - _bitOffset;
            _bitCount = _bitOffset = 0;
            _buffer = 0u;
        }

        /// <summary>
        /// Reads straight from the stream, which matches the bit position only after AlignToByte
        /// has emptied the buffer.
        /// </summary>
        internal void ReadBytes(byte[] buffer, int offset, int count)
        {
            // A single Stream.Read may return fewer bytes than asked, so it is repeated until all
            // have come; a stream that ends first throws instead of leaving stale bytes.
            while (count > 0)
            {
                int read = _stream.Read(buffer, offset, count);
                if (read <= 0)
                    throw new EndOfStreamException();
                BitPosition += read << 3;
                offset += read;
                count -= read;
            }
        }
    }

    // circular buffer of the most recent output, used for back-references.
    private sealed class OutputWindow
    {
        private byte[] _buffer;
        private int _position;
        internal int Size;
        /// <summary>
        /// TotalWritten counts every byte ever written, so it bounds how far back a distance may
        /// reach.
        /// </summary>
        internal long TotalWritten;

        internal OutputWindow(int size)
        {
            Size = size;
            _buffer = new byte[size];
        }

        internal void WriteByte(byte value)
        {
            _buffer[_position++] = value;
            if (_position >= Size)
                _position = 0;
            TotalWritten++;
        }

        internal void Write(byte[] data, int offset, int count)
        {
            TotalWritten += count;
            // When the data is at least as long as the window, only its last Size bytes are kept.
            if (count >= Size)
            {
                Array.Copy(data, offset + count - Size, _buffer, 0, Size);
                _position = 0;
                return;
            }
            // Example: with Size 10, position 8 and count 5, 2 bytes go to 8 and 9 and 3 go to 0
            // through 2; position becomes 3.
            if (_position + count > Size)
            {
                int first = Size - _position;
                int rest = _position + count - Size;
                Array.Copy(data, offset, _buffer, _position, first);
                Array.Copy(data, offset + first, _buffer, 0, rest);
                _position = rest;
                return;
            }
            Array.Copy(data, offset, _buffer, _position, count);
            _position += count;
            if (_position == Size)
                _position = 0;
        }

        internal byte[] ReadBack(int distance, int count)
        {
            byte[] result = new byte[count];
            // Callers pass count no larger than distance, so the copy never passes the newest
            // byte.
            if (_position >= distance)
            {
                Array.Copy(_buffer, _position - distance, result, 0, count);
                return result;
            }
            // Otherwise the start is wrapped. With Size 10, position 3, distance 5 and count 4,
            // wrapped is 2, so bytes 8 and 9 come before bytes 0 and 1.
            int wrapped = distance - _position;
            if (wrapped < count)
            {
                Array.Copy(_buffer, Size - wrapped, result, 0, wrapped);
                Array.Copy(_buffer, 0, result, wrapped, count - wrapped);
            }
            else
            {
                Array.Copy(_buffer, Size - wrapped, result, 0, count);
            }
            return result;
        }
    }
}
