/// <summary>
/// A single Huffman code entry.
/// </summary>
internal struct HuffmanCode
{
    public int Length;
    public int Value;
}
