/*
 * Builds compressed streams bit by bit and checks that Inflate decodes them. The block header read
 * here is one final bit and a four-bit type (stored 14, fixed 4, dynamic 8), where standard
 * Deflate uses two bits. The Huffman codes follow standard fixed Deflate, and a dynamic block is
 * made by rewriting the header of one that DeflateStream produced. InflateStream is also read in
 * part with SkipBytes and Drain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

public class InflateTests
{
    // Writes bits least significant first, as the program's streams carry them.
    private class BitWriter
    {
        private readonly List<bool> _bits = new List<bool>();

        /// <summary>
        /// For example, Bits(4, 4) adds 0, 0, 1, 0.
        /// </summary>
        public BitWriter Bits(int value, int count)
        {
            for (int i = 0; i < count; i++)
                _bits.Add(((value >> i) & 1) == 1);
            return this;
        }

        // A huffman code goes from its first bit on.
        public BitWriter Code(int code, int length)
        {
            for (int i = length - 1; i >= 0; i--)
                _bits.Add(((code >> i) & 1) == 1);
            return this;
        }

        public BitWriter Align()
        {
            while (_bits.Count % 8 != 0)
                _bits.Add(false);
            return this;
        }

        public BitWriter Bytes(byte[] bytes)
        {
            foreach (byte b in bytes)
                Bits(b, 8);
            return this;
        }

        public Stream ToStream()
        {
            Align();
            // After Align the bit count is a multiple of 8, so the division loses nothing.
            var bytes = new byte[_bits.Count / 8];
            for (int i = 0; i < _bits.Count; i++)
                if (_bits[i])
                    bytes[i / 8] |= (byte)(1 << (i % 8));
            return new MemoryStream(bytes);
        }
    }

    // Hands out one byte per Read, as a network stream may.
    private class TrickleStream : MemoryStream
    {
        public TrickleStream(byte[] bytes) : base(bytes) { }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // This checks that the decoder keeps reading after short reads.
            return base.Read(buffer, offset, Math.Min(count, 1));
        }
    }

    private static string Inflated(Stream input)
    {
        var output = new MemoryStream();
        Inflate.Decompress(input, output);
        return Encoding.ASCII.GetString(output.ToArray());
    }

    private static BitWriter StoredBlock(BitWriter writer, bool final, string text)
    {
        // The stored header has one 16-bit field, the length xored with 25013: for "stored", 6 ^
        // 25013 = 25011. No second length field follows it.
        return writer.Bits(final ? 1 : 0, 1).Bits(14, 4).Align().Bits(text.Length ^ 25013, 16).Bytes(Encoding.ASCII.GetBytes(text));
    }

    // A fixed block: literals a, b, c, then length 3 at distance 3, then the end of the block.
    private static BitWriter FixedBlock(int distanceCode)
    {
        var writer = new BitWriter().Bits(1, 1).Bits(4, 4);
        foreach (char c in "abc")
            writer.Code(0x30 + c, 8);
        // Each literal's code is 0x30 plus its value, so 'a' goes as 145 in 8 bits. Code(1, 7) is
        // symbol 257, length 3. Distance code 2 is distance 3, and code 3 is distance 4. Code(0,
        // 7) is symbol 256, the end of the block.
        return writer.Code(1, 7).Code(distanceCode, 5).Code(0, 7);
    }

    [Fact]
    public void StoredAndFixedBlocks()
    {
        byte[] stored = ((MemoryStream)StoredBlock(new BitWriter(), true, "stored").ToStream()).ToArray();
        Assert.Equal("stored", Inflated(new MemoryStream(stored)));
        Assert.Equal("stored", Inflated(new TrickleStream(stored)));
        // Cutting two bytes off the text makes the decoder run out of input.
        Assert.Throws<EndOfStreamException>(() => Inflated(new MemoryStream(stored, 0, stored.Length - 2)));
        Assert.Equal("abcabc", Inflated(FixedBlock(2).ToStream()));
        // distance code 3 is 4 bytes back, before the first byte written
        Assert.Throws<InvalidDataException>(() => Inflated(FixedBlock(3).ToStream()));
    }

    [Fact]
    public void DynamicBlock()
    {
        string text = string.Concat(Enumerable.Range(0, 200).Select(i => "line " + (i % 17) + " of the text; "));
        var deflated = new MemoryStream();
        using (var deflate = new DeflateStream(deflated, CompressionMode.Compress, true))
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            deflate.Write(bytes, 0, bytes.Length);
        }

        // The standard stream's two-bit block type 2 becomes the program's four-bit type 8.
        byte[] data = deflated.ToArray();
        Func<int, int> bit = i => (data[i / 8] >> (i % 8)) & 1;
        // The first block is final, so the whole standard stream is that one block.
        Assert.Equal(1, bit(0));
        Assert.Equal(2, bit(1) | bit(2) << 1);
        var writer = new BitWriter().Bits(1, 1).Bits(8, 4);
        // From bit 3 on, the standard stream's dynamic block follows unchanged after the rewritten
        // five-bit header.
        for (int i = 3; i < data.Length * 8; i++)
            writer.Bits(bit(i), 1);

        Assert.Equal(text, Inflated(writer.ToStream()));
    }

    [Fact]
    public void SkipBytesAndDrain()
    {
        var writer = StoredBlock(new BitWriter(), false, "0123456789");
        var stream = new Inflate.InflateStream(StoredBlock(writer, true, "abc").ToStream());
        // Skipping 8 bytes passes "01234567". The next Read of 4 crosses the block boundary to
        // give "89ab". Only "c" is then left, so skipping 5 answers false.
        Assert.True(stream.SkipBytes(8));
        var buffer = new byte[4];
        Assert.Equal(4, stream.Read(buffer, 0, 4));
        Assert.Equal("89ab", Encoding.ASCII.GetString(buffer));
        Assert.False(stream.SkipBytes(5));

        stream = new Inflate.InflateStream(StoredBlock(new BitWriter(), true, "abc").ToStream());
        stream.Drain();
        Assert.Equal(0, stream.Read(buffer, 0, 4));
    }
}
