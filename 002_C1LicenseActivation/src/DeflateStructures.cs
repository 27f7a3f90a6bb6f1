// a code word of a huffman table: the symbol and its code length
internal struct HuffmanCode
{
    public int Symbol;
    public int Length;
}

internal sealed class HuffmanNode
{
    internal bool IsLeaf;
    internal ushort Value;
    internal HuffmanNode Zero;
    internal HuffmanNode One;
}

// literal/length tree on the left, distance tree on the right
internal sealed class HuffmanTree
{
    internal HuffmanNode Left;
    internal HuffmanNode Right;
}
