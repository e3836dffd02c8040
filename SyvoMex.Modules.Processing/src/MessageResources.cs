/*
 * Stand-in for the hidden message table of this module. The original texts were hidden from readers
 * by an obfuscator (its decryptor, SignedStreamDecryptor, stays out of the build); they are not
 * restored here, so every lookup answers an empty string (no text, and no caller fails for want of it).
 */
internal static class MessageResources
{
    internal static string avp(int id)
    {
        return string.Empty;
    }
}
