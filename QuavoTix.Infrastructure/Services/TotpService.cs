/*
 * Makes random base32 secrets, computes 6-digit time-based codes, checks a submitted code against
 * the current 30-second step and its neighbours, and builds the otpauth URI that authenticator
 * apps read. Secrets move around as base32 strings. Each public method decodes the secret to raw
 * key bytes and passes them to the private ComputeCode(byte[], long), which runs HMAC-SHA1 and the
 * dynamic truncation. Nothing is kept between calls except the constants.
 */
using System.Security.Cryptography;

namespace QuavoTix.Infrastructure.Services;

/// <summary>Implements RFC 6238 TOTP (HMAC-SHA1, 30-second steps, 6 digits).</summary>
public static class TotpService
{
    private static readonly char[] Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".ToCharArray();
    private const int StepSeconds = 30;
    private const int Digits = 6;
    /// <summary>
    /// With Window = 1, Verify tries steps −1, 0 and +1. A code is therefore accepted up to about
    /// one step early or late, a span of 90 seconds.
    /// </summary>
    private const int Window = 1; // allow ±1 step of clock skew

    /// <summary>
    /// The default of 20 bytes is 160 bits, which encodes to exactly 32 base32 characters with no
    /// leftover bits.
    /// </summary>
    public static string GenerateSecret(int byteLength = 20)
        => Base32Encode(RandomNumberGenerator.GetBytes(byteLength));

    public static string ComputeCode(string base32Secret, DateTime? utcNow = null)
    {
        byte[] key = Base32Decode(base32Secret);
        // The step is the whole number of 30-second periods since the Unix epoch. For example, 59
        // seconds after the epoch gives 59 / 30 = 1.96, which truncates to step 1.
        long step = (long)((utcNow ?? DateTime.UtcNow).Subtract(DateTime.UnixEpoch).TotalSeconds / StepSeconds);
        return ComputeCode(key, step);
    }

    public static bool Verify(string base32Secret, string code)
    {
        if (string.IsNullOrWhiteSpace(code)) return false;
        code = code.Trim();
        byte[] key = Base32Decode(base32Secret);
        long step = (long)(DateTime.UtcNow.Subtract(DateTime.UnixEpoch).TotalSeconds / StepSeconds);
        for (int offset = -Window; offset <= Window; offset++)
        {
            string expected = ComputeCode(key, step + offset);
            // FixedTimeEquals returns false when the lengths differ, so a code of the wrong length
            // never matches.
            if (CryptographicOperations.FixedTimeEquals(
                System.Text.Encoding.ASCII.GetBytes(expected),
                System.Text.Encoding.ASCII.GetBytes(code)))
                return true;
        }
        return false;
    }

    public static string BuildOtpAuthUrl(string base32Secret, string accountName, string issuer)
    {
        string label = Uri.EscapeDataString(issuer) + ":" + Uri.EscapeDataString(accountName);
        return $"otpauth://totp/{label}?secret={base32Secret}&issuer={Uri.EscapeDataString(issuer)}&algorithm=SHA1&digits={Digits}&period={StepSeconds}";
    }

    private static string ComputeCode(byte[] key, long timestep)
    {
        // BitConverter uses host byte order, and HostToNetworkOrder reverses it on little-endian
        // hosts. Together they give the 8-byte big-endian counter that HMAC hashes on any host.
        byte[] msg = BitConverter.GetBytes(System.Net.IPAddress.HostToNetworkOrder(timestep));
        using var hmac = new HMACSHA1(key);
        byte[] hash = hmac.ComputeHash(msg);
        // The low 4 bits of the last hash byte give an offset of 0 to 15. Reading offset+3
        // therefore reaches at most index 18, inside the 20-byte SHA-1 hash.
        int offset = hash[^1] & 0x0F;
        // Masking the first byte with 0x7F clears the sign bit, so the 31-bit value is never
        // negative before the modulo.
        int truncated = ((hash[offset] & 0x7F) << 24)
                        | (hash[offset + 1] << 16)
                        | (hash[offset + 2] << 8)
                        | hash[offset + 3];
        // The value is reduced modulo 10^6, and PadLeft restores leading zeros. For example, 42
        // becomes "000042".
        int code = truncated % (int)Math.Pow(10, Digits);
        return code.ToString().PadLeft(Digits, '0');
    }

    private static string Base32Encode(byte[] data)
    {
        var sb = new System.Text.StringBuilder();
        int buffer = 0, bitsLeft = 0;
        foreach (byte b in data)
        {
            buffer = (buffer << 8) | b;
            bitsLeft += 8;
            while (bitsLeft >= 5)
            {
                sb.Append(Base32Alphabet[(buffer >> (bitsLeft - 5)) & 0x1F]);
                bitsLeft -= 5;
            }
        }
        // Leftover bits are padded with zeros on the right to fill a final character. No '='
        // padding is added.
        if (bitsLeft > 0)
            sb.Append(Base32Alphabet[(buffer << (5 - bitsLeft)) & 0x1F]);
        return sb.ToString();
    }

    private static byte[] Base32Decode(string input)
    {
        // Accepts lowercase, spaces and trailing '=' by normalising first. Any leftover of fewer
        // than 8 bits at the end is dropped.
        string clean = input.Trim().TrimEnd('=').Replace(" ", "").ToUpperInvariant();
        var bytes = new List<byte>();
        int buffer = 0, bitsLeft = 0;
        foreach (char c in clean)
        {
            int idx = Array.IndexOf(Base32Alphabet, c);
            if (idx < 0) throw new FormatException("Invalid base32 character");
            buffer = (buffer << 5) | idx;
            bitsLeft += 5;
            if (bitsLeft >= 8)
            {
                bytes.Add((byte)((buffer >> (bitsLeft - 8)) & 0xFF));
                bitsLeft -= 8;
            }
        }
        return bytes.ToArray();
    }
}
