using System.Buffers.Binary;
using System.Numerics;
using System.Security.Cryptography;

namespace RdpClient.Core.Ssh;

/// <summary>
/// OpenBSD's bcrypt_pbkdf, the KDF of passphrase-protected openssh-key-v1 files. No served
/// package exposes it (SSH.NET's copy is internal), so it is written here from OpenBSD's
/// description: SHA-512 of the passphrase and salt feed a Blowfish "eks" setup per round.
/// </summary>
internal static class BcryptPbkdf
{
    /// <summary>
    /// Blowfish's initial P-array and S-boxes are, by definition, the first 8336 hex digits of
    /// pi's fraction; computing them (Machin's formula, once, a few ms) spares a 1042-word table.
    /// </summary>
    private static readonly Lazy<uint[]> PiWords = new(() =>
    {
        const int bits = 1042 * 32, guard = 64;
        var one = BigInteger.One << (bits + guard);
        var pi = 16 * ArctanOfInverse(5, one) - 4 * ArctanOfInverse(239, one);
        var fraction = ((pi >> guard) - (3 * (BigInteger.One << bits))).ToByteArray(isUnsigned: true, isBigEndian: true);
        var words = new uint[1042];
        for (int i = 0; i < words.Length; i++) words[i] = BinaryPrimitives.ReadUInt32BigEndian(fraction.AsSpan(i * 4));
        return words;
    });

    private static BigInteger ArctanOfInverse(int x, BigInteger one)
    {
        BigInteger term = one / x, sum = term;
        for (int n = 3, sign = -1; !term.IsZero; n += 2, sign = -sign)
        {
            term /= x * x;
            sum += sign * (term / n);
        }
        return sum;
    }

    public static byte[] Derive(byte[] passphrase, byte[] salt, int length, int rounds)
    {
        var key = new byte[length];
        var sha2pass = SHA512.HashData(passphrase);
        int stride = (length + 31) / 32, amount = (length + stride - 1) / stride;
        for (int count = 1, left = length; left > 0; count++)
        {
            var output = Hash(sha2pass, SHA512.HashData([.. salt, (byte)(count >> 24), (byte)(count >> 16), (byte)(count >> 8), (byte)count]));
            var tmp = output;
            for (int r = 1; r < rounds; r++)
            {
                tmp = Hash(sha2pass, SHA512.HashData(tmp));
                for (int j = 0; j < output.Length; j++) output[j] ^= tmp[j];
            }
            // The output bytes are spread across the key with the stride, not laid end to end.
            int i = 0;
            for (; i < Math.Min(amount, left); i++)
            {
                int dest = i * stride + count - 1;
                if (dest >= length) break;
                key[dest] = output[i];
            }
            left -= i;
        }
        return key;
    }

    /// <summary>bcrypt_hash: 64 rounds of eks expansion, then "OxychromaticBlowfishSwatDynamite" enciphered 64 times.</summary>
    private static byte[] Hash(byte[] sha2pass, byte[] sha2salt)
    {
        var s = (uint[])PiWords.Value.Clone();
        Expand(s, sha2pass, sha2salt);
        for (int i = 0; i < 64; i++)
        {
            Expand(s, sha2salt, null);
            Expand(s, sha2pass, null);
        }
        var data = new uint[8];
        var text = "OxychromaticBlowfishSwatDynamite"u8;
        for (int i = 0; i < 8; i++) data[i] = BinaryPrimitives.ReadUInt32BigEndian(text[(i * 4)..]);
        for (int i = 0; i < 64; i++)
            for (int b = 0; b < 8; b += 2) Encipher(s, ref data[b], ref data[b + 1]);
        var output = new byte[32];
        for (int i = 0; i < 8; i++) BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(i * 4), data[i]);
        return output;
    }

    /// <summary>Blowfish key expansion; with salt it is the eks variant, without it the plain one.</summary>
    private static void Expand(uint[] s, byte[] key, byte[]? salt)
    {
        int k = 0, j = 0;
        for (int i = 0; i < 18; i++) s[i] ^= NextWord(key, ref k);
        uint left = 0, right = 0;
        for (int i = 0; i < s.Length; i += 2)
        {
            if (salt != null)
            {
                left ^= NextWord(salt, ref j);
                right ^= NextWord(salt, ref j);
            }
            Encipher(s, ref left, ref right);
            s[i] = left;
            s[i + 1] = right;
        }
    }

    private static uint NextWord(byte[] data, ref int j)
    {
        uint word = 0;
        for (int i = 0; i < 4; i++, j = (j + 1) % data.Length) word = (word << 8) | data[j];
        return word;
    }

    // s[0..17] is the P-array, s[18..] the four S-boxes of 256 words.
    private static void Encipher(uint[] s, ref uint left, ref uint right)
    {
        uint l = left ^ s[0], r = right;
        for (int i = 1; i <= 16; i += 2)
        {
            r ^= F(s, l) ^ s[i];
            l ^= F(s, r) ^ s[i + 1];
        }
        left = r ^ s[17];
        right = l;
    }

    private static uint F(uint[] s, uint x) =>
        ((s[18 + (x >> 24)] + s[274 + ((x >> 16) & 0xff)]) ^ s[530 + ((x >> 8) & 0xff)]) + s[786 + (x & 0xff)];
}
