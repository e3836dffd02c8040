/*
 * Stand-in for the hidden string table of this module. The original texts were hidden from readers
 * by an obfuscator (its unpacker, Inflater and HuffmanCode, stays out of the build); they are not
 * restored here, so every lookup answers an empty string (no text, and no caller fails for want of it).
 */
internal static class ResourceStore
{
    internal static string LookupString(int id)
    {
        return string.Empty;
    }
}
