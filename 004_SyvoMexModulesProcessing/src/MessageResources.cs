/*
 * Stand-in for the hidden message table of this module. The original texts were hidden from readers
 * by an obfuscator (its decryptor, SignedStreamDecryptor, stays out of the build); they are not
 * restored here, so every lookup answers null (no text).
 */
internal static class MessageResources
{
    internal static string avp(int id)
    {
        return null;
    }
}
