using System.Security.Cryptography;
using System.Text;

namespace PhoneLink.Core;

/// <summary>Pairing maths shared by PC and tablet.</summary>
public static class PhoneLinkCrypto
{
    public static byte[] NewNonce() => RandomNumberGenerator.GetBytes(16);

    /// <summary>A six-digit pairing code, leading zeros kept.</summary>
    internal static string NewCode() => RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");

    /// <summary>The tablet's proof that its user typed the code: HMAC-SHA256 keyed by the code over both nonces.</summary>
    public static string Proof(string code, byte[] tabletNonce, byte[] pcNonce) =>
        Base64Url.Encode(HMACSHA256.HashData(Encoding.UTF8.GetBytes(code), Concat(tabletNonce, pcNonce)));

    /// <summary>Fixed-time check so the time taken tells nothing about how much of the proof matched.</summary>
    internal static bool ProofMatches(string expected, string? got) =>
        got != null && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(got));

    private static byte[] Concat(byte[] a, byte[] b) => [.. a, .. b];
}

public static class Base64Url
{
    public static string Encode(ReadOnlySpan<byte> data) => System.Buffers.Text.Base64Url.EncodeToString(data);
    public static byte[] Decode(string s) => System.Buffers.Text.Base64Url.DecodeFromChars(s);
}
