/*
 * Reads a framed stream whose header is XOR-masked, optionally DES-decrypts the body, passes it
 * either through ControlFlowHelper.axq or a plain copy, and buffers the result in memory.
 * DecryptAndVerify drives everything. When the header says no key is embedded, it takes the DES
 * key from the executing assembly's public key and builds an RSA key from that same blob through
 * GetRsaParameters and MatchesAt. It then uses VerifySignature to check a SHA-1 signature over the
 * buffered output. The input must be positioned at the start of the frame.
 */
#pragma warning disable

using System;

using System.Reflection;

using System.Security.Cryptography;

using System.IO;


[System.Reflection.ObfuscationAttribute(Feature="dead code", Exclude=true, StripAfterObfuscation=false)]
internal class SignedStreamDecryptor {
    
    /// <summary>
    /// Four-byte marker GetRsaParameters expects at offset 20 of a 160-byte public blob.
    /// </summary>
    private static byte[] rsa1Magic = new byte[] { 82, 83, 65, 49 };
    
    /// <summary>
    /// Four-byte marker GetRsaParameters expects at offset 8 of a blob of any other length.
    /// </summary>
    private static byte[] rsa2Magic = new byte[] { 82, 83, 65, 50 };
    
    /* Reads the header, decrypts and unpacks the payload if needed, and verifies its signature. */
    public static System.IO.Stream DecryptAndVerify(System.IO.Stream input) {
        System.IO.BinaryReader reader = new System.IO.BinaryReader(input);
        System.Security.Cryptography.DESCryptoServiceProvider des = new System.Security.Cryptography.DESCryptoServiceProvider();
        // Frame layout is a UInt16 header length, the masked header bytes, four mask bytes, then
        // the body to the end of the stream.
        int headerLength = reader.ReadUInt16();
        byte[] header = new byte[headerLength];
        reader.Read(header, 0, headerLength);
        byte[] xorKey = new byte[4];
        reader.Read(xorKey, 0, 4);
        // The mask repeats every four bytes, so header byte 5 is XORed with xorKey[1] and byte 8
        // with xorKey[0].
        for (int i = 0; (i < headerLength); i = (i + 1)) {
            header[i] = ((byte)(header[i] ^ xorKey[(i % 4)]));
        }
        System.IO.BinaryReader headerReader = new System.IO.BinaryReader(new System.IO.MemoryStream(header, false));
        // Header fields in order are a discarded string, the encrypted flag, the compressed flag,
        // an Int32 signature length and its bytes, the embedded-key flag and a key length byte. If
        // encrypted, the key bytes (only when embedded), an IV length byte and the IV bytes
        // follow.
        headerReader.ReadString();
        bool isEncrypted = headerReader.ReadBoolean();
        bool isCompressed = headerReader.ReadBoolean();
        int signatureLength = headerReader.ReadInt32();
        byte[] signature = new byte[signatureLength];
        headerReader.Read(signature, 0, signatureLength);
        bool hasEmbeddedKey = headerReader.ReadBoolean();
        int keyLength = headerReader.ReadByte();
        byte[] key = new byte[keyLength];
        System.Security.Cryptography.RSACryptoServiceProvider rsa = null;
        // Without an embedded key, the key is keyLength bytes of the public key starting at byte
        // 12, with the high bit of byte 5 set, and an RSA verifier is built. With an embedded key,
        // rsa stays null and no signature check runs. BlockCopy throws if keyLength exceeds 148.
        if ((hasEmbeddedKey == false)) {
            byte[] publicKey = System.Reflection.Assembly.GetExecutingAssembly().GetName().GetPublicKey();
            if (((publicKey == null) 
                        || (publicKey.Length != 160))) {
                throw new System.InvalidOperationException();
            }
            System.Buffer.BlockCopy(publicKey, 12, key, 0, keyLength);
            key[5] = ((byte)(key[5] | 128));
            rsa = new System.Security.Cryptography.RSACryptoServiceProvider();
            rsa.ImportParameters(GetRsaParameters(publicKey));
        }
        if ((isEncrypted != false)) {
            if ((hasEmbeddedKey != false)) {
                headerReader.Read(key, 0, keyLength);
            }
            int ivLength = headerReader.ReadByte();
            byte[] iv = new byte[ivLength];
            headerReader.Read(iv, 0, ivLength);
            // DES takes only 8-byte keys and IVs, so other lengths make these setters throw.
            des.IV = iv;
            des.Key = key;
        }
        System.IO.MemoryStream output = new System.IO.MemoryStream();
        if ((isEncrypted != false)) {
            // The body is read from reader.BaseStream, continuing after the four mask bytes.
            System.Security.Cryptography.CryptoStream cryptoStream = new System.Security.Cryptography.CryptoStream(reader.BaseStream, des.CreateDecryptor(), System.Security.Cryptography.CryptoStreamMode.Read);
            try {
                if ((isCompressed != false)) {
                    ControlFlowHelper.axq(cryptoStream, output);
                }
                else {
                    CopyStream(cryptoStream, output);
                }
            }
            finally {
                // Disposing the CryptoStream also closes the input stream beneath it.
                if ((cryptoStream != null)) {
                    ((System.IDisposable)(cryptoStream)).Dispose();
                }
            }
        }
        else {
            if ((isCompressed != false)) {
                ControlFlowHelper.axq(reader.BaseStream, output);
            }
            else {
                CopyStream(reader.BaseStream, output);
            }
        }
        // The hash covers the decrypted, unpacked bytes, not the stored body; rewinding is needed
        // because the writes left the position at the end.
        if ((rsa != null)) {
            output.Position = 0;
            if ((VerifySignature(rsa, output, signature) == false)) {
                throw new System.InvalidOperationException();
            }
        }
        // Rewound so the caller reads from the first byte.
        output.Position = 0;
        return output;
    }
    
    /* Returns a subarray from the specified array. */ 
    private static byte[] GetSubArray(byte[] source, int offset, int count) {
        byte[] result;
        // Returns null rather than throwing for a null source or a range past the end, e.g. offset
        // 148 with count 64 on a 160-byte array.
        if ((source == null)) {
            return null;
        }
        if ((source.Length < (offset + count))) {
            return null;
        }
        result = new byte[count];
        System.Array.Copy(source, offset, result, 0, count);
        return result;
    }
    
    /* Copies all of the given readable stream's data into the target writable stream. */ 
    private static void CopyStream(System.IO.Stream source, System.IO.Stream target) {
        byte[] buffer = new byte[4096];
        int read;
        // Loops until Read returns 0, so the source must end; partial reads are written as they
        // come.
        while (true) {
            read = source.Read(buffer, 0, buffer.Length);
            if ((read <= 0)) {
                return;
            }
            target.Write(buffer, 0, read);
        }
    }
    
    /* Returns a new RSAParameters structure from the given data. */ 
    private static System.Security.Cryptography.RSAParameters GetRsaParameters(byte[] blob) {
        bool isPublicKey;
        int offset;
        int length;
        System.Security.Cryptography.RSAParameters parameters;
        // A 160-byte blob yields only the exponent and modulus; any other length is read as a
        // private blob with the CRT values and D. A failed marker check returns default parameters
        // with every field null.
        isPublicKey = (blob.Length == 160);
        if ((isPublicKey != false)) {
            if ((MatchesAt(blob, rsa1Magic, 20) == false)) {
                return default(System.Security.Cryptography.RSAParameters);
            }
        }
        else {
            if ((MatchesAt(blob, rsa2Magic, 8) == false)) {
                return default(System.Security.Cryptography.RSAParameters);
            }
        }
        parameters = default(System.Security.Cryptography.RSAParameters);
        offset = ((isPublicKey != false) 
                    ? 20 : 8);
        // Public trace: 20+8 puts the exponent at 28..31 and the modulus at 32..159, exactly
        // filling 160 bytes. Private trace: exponent at 16, modulus at 20, P at 148, Q at 212, DP
        // at 276, DQ at 340, InverseQ at 404, D at 468..595.
        offset = (offset + 8);
        length = 4;
        parameters.Exponent = GetSubArray(blob, offset, length);
        // Reversal turns the blob's least-significant-first bytes into the big-endian order
        // RSAParameters uses; a null subarray from a short blob makes Reverse throw.
        System.Array.Reverse(parameters.Exponent);
        offset = (offset + length);
        length = 128;
        parameters.Modulus = GetSubArray(blob, offset, length);
        System.Array.Reverse(parameters.Modulus);
        if ((isPublicKey != false)) {
            return parameters;
        }
        offset = (offset + length);
        length = 64;
        parameters.P = GetSubArray(blob, offset, length);
        System.Array.Reverse(parameters.P);
        offset = (offset + length);
        length = 64;
        parameters.Q = GetSubArray(blob, offset, length);
        System.Array.Reverse(parameters.Q);
        offset = (offset + length);
        length = 64;
        parameters.DP = GetSubArray(blob, offset, length);
        System.Array.Reverse(parameters.DP);
        offset = (offset + length);
        length = 64;
        parameters.DQ = GetSubArray(blob, offset, length);
        System.Array.Reverse(parameters.DQ);
        offset = (offset + length);
        length = 64;
        parameters.InverseQ = GetSubArray(blob, offset, length);
        System.Array.Reverse(parameters.InverseQ);
        offset = (offset + length);
        length = 128;
        parameters.D = GetSubArray(blob, offset, length);
        System.Array.Reverse(parameters.D);
        return parameters;
    }
    
    /* Determines if the given byte array contains the specified array at the given offset. */ 
    private static bool MatchesAt(byte[] data, byte[] pattern, int offset) {
        int i;
        // The caller must ensure offset plus pattern.Length fits in data, or the indexing throws.
        for (i = 0; (i < pattern.Length); i = (i + 1)) {
            if ((data[(i + offset)] != pattern[i])) {
                return false;
            }
        }
        return true;
    }
    
    /* Returns true if the given data is signed by the specified authority. */ 
    private static bool VerifySignature(System.Security.Cryptography.RSACryptoServiceProvider rsa, System.IO.Stream data, byte[] signature) {
        System.Security.Cryptography.SHA1CryptoServiceProvider sha1 = new System.Security.Cryptography.SHA1CryptoServiceProvider();
        byte[] hash;
        // Hashes from the stream's current position to its end.
        hash = sha1.ComputeHash(data);
        return rsa.VerifyHash(hash, null, signature);
    }
}
#pragma warning restore
