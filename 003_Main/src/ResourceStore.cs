/*
 * Stand-in for the hidden string table of this module. The original texts were hidden from readers
 * by an obfuscator (its unpacker, Inflater and HuffmanCode, stays out of the build); they are not
 * restored here, so every lookup answers null (no text).
 */
internal static class ResourceStore
{
    internal static string LookupString(int id)
    {
        return null;
    }
}
