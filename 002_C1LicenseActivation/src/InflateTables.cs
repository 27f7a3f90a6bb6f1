using System;
using System.Linq;

// the standard deflate tables of RFC 1951, and the canonical huffman trees built from code lengths.
internal static class InflateTables
{
    // base length and extra bits of the length symbols 257 to 285
    private static readonly int[] LengthBase = { 3, 4, 5, 6, 7, 8, 9, 10, 11, 13, 15, 17, 19, 23, 27, 31, 35, 43, 51, 59, 67, 83, 99, 115, 131, 163, 195, 227, 258 };
    private static readonly int[] LengthExtraBits = { 0, 0, 0, 0, 0, 0, 0, 0, 1, 1, 1, 1, 2, 2, 2, 2, 3, 3, 3, 3, 4, 4, 4, 4, 5, 5, 5, 5, 0 };

    internal static readonly int[] DistanceBase = { 1, 2, 3, 4, 5, 7, 9, 13, 17, 25, 33, 49, 65, 97, 129, 193, 257, 385, 513, 769, 1025, 1537, 2049, 3073, 4097, 6145, 8193, 12289, 16385, 24577 };
    internal static readonly int[] DistanceExtraBits = { 0, 0, 0, 0, 1, 1, 2, 2, 3, 3, 4, 4, 5, 5, 6, 6, 7, 7, 8, 8, 9, 9, 10, 10, 11, 11, 12, 12, 13, 13 };

    // the order in which a dynamic block sends the code lengths of the code length alphabet
    internal static readonly int[] CodeLengthOrder = { 16, 17, 18, 0, 8, 7, 9, 6, 10, 5, 11, 4, 12, 3, 13, 2, 14, 1, 15 };

    internal static readonly HuffmanTree FixedTree = BuildTree(CreateCodes(FixedLiteralLengths()), CreateCodes(Enumerable.Repeat(5, 30).ToArray()));

    private static int[] FixedLiteralLengths()
    {
        int[] lengths = new int[288];
        for (int i = 0; i < lengths.Length; i++)
            lengths[i] = i < 144 ? 8 : i < 256 ? 9 : i < 280 ? 7 : 8;
        return lengths;
    }

    internal static void GetLengthCode(int symbol, out int baseLength, out int extraBits)
    {
        baseLength = LengthBase[symbol - 257];
        extraBits = LengthExtraBits[symbol - 257];
    }

    // one code a symbol, in symbol order, with the symbol's code length (0: the symbol is not used)
    internal static HuffmanCode[] CreateCodes(int[] lengths)
    {
        HuffmanCode[] codes = new HuffmanCode[lengths.Length];
        for (int i = 0; i < lengths.Length; i++)
            codes[i].Length = lengths[i];
        AssignCodes(codes);
        return codes;
    }

    // gives each code the symbol of the place it stands at
    internal static void AssignCodes(HuffmanCode[] codes)
    {
        for (int i = 0; i < codes.Length; i++)
            codes[i].Symbol = i;
    }

    internal static HuffmanTree BuildTree(HuffmanCode[] literalCodes, HuffmanCode[] distanceCodes)
    {
        return new HuffmanTree { Left = BuildNode(literalCodes), Right = BuildNode(distanceCodes) };
    }

    // the canonical codes of RFC 1951 (3.2.2): shorter codes come first, codes of one length follow
    // symbol order. each code is walked from its first bit, Zero for 0 and One for 1.
    internal static HuffmanNode BuildNode(HuffmanCode[] codes)
    {
        int maxLength = 0;
        foreach (HuffmanCode code in codes)
            maxLength = Math.Max(maxLength, code.Length);
        int[] lengthCount = new int[maxLength + 1];
        foreach (HuffmanCode code in codes)
            if (code.Length > 0)
                lengthCount[code.Length]++;
        int[] nextCode = new int[maxLength + 1];
        for (int bits = 1, next = 0; bits <= maxLength; bits++)
            nextCode[bits] = next = (next + lengthCount[bits - 1]) << 1;

        HuffmanNode root = new HuffmanNode();
        foreach (HuffmanCode code in codes)
        {
            if (code.Length == 0)
                continue;
            int value = nextCode[code.Length]++;
            HuffmanNode node = root;
            for (int bit = code.Length - 1; bit >= 0; bit--)
            {
                if (((value >> bit) & 1) == 1)
                    node = node.One ?? (node.One = new HuffmanNode());
                else
                    node = node.Zero ?? (node.Zero = new HuffmanNode());
            }
            node.IsLeaf = true;
            node.Value = (ushort)code.Symbol;
        }
        return root;
    }
}
