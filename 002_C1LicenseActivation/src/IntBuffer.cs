/*
 * Growable int array: it starts with room for 16, doubles its storage when full, and ToArray
 * copies out only the Count stored values.
 */
using System;

// growable list of ints
internal class IntBuffer
{
    private int[] _items;
    private int _count;

    public int Count
    {
        get { return _count; }
    }

    public int this[int index]
    {
        get { return _items[index]; }
    }

    public IntBuffer()
    {
        _items = new int[16];
    }

    // returns the index the value was stored at
    public int Add(int value)
    {
        // Doubling is safe because capacity starts at 16, so _count * 2 is never 0 here.
        if (_count == _items.Length)
        {
            int[] grown = new int[_count * 2];
            Array.Copy(_items, 0, grown, 0, _count);
            _items = grown;
        }
        _items[_count] = value;
        return _count++;
    }

    public int[] ToArray()
    {
        int[] result = new int[_count];
        Array.Copy(_items, 0, result, 0, _count);
        return result;
    }
}
