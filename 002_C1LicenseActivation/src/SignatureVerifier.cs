using System;
using System.Security.Cryptography;

internal static class SignatureVerifier
{
    private static RSAParameters PublicKey
    {
        get
        {
            var ret = new RSAParameters();
            ret.Modulus = DecodeBase64Url(StringResolver.LookupString(54955));
            ret.Exponent = DecodeBase64Url(StringResolver.LookupString(53721));
            return ret;
        }
    }

    /// <summary>
    /// RSA verification.
    /// </summary>
    /// <param name="raw">Raw string.</param>
    /// <param name="encoded">Encoded signature.</param>
    /// <returns>bool value indicating whether the verification succeeds.</returns>
    public static bool VerifySignature(string raw, string encoded)
    {
        // Only the public key is imported, so this provider can verify signatures but not create
        // them.
        using (var crypt = new RSACryptoServiceProvider())
        {
            crypt.ImportParameters(PublicKey);
            // The signature covers the UTF-8 bytes of the raw text exactly as given.
            return crypt.VerifyData(System.Text.Encoding.UTF8.GetBytes(raw), StringResolver.LookupString(53729), DecodeBase64Url(encoded));
        }
    }

    /// <summary>
    /// Exports byte array to string param.
    /// </summary>
    /// <param name="bytes">Byte array.</param>
    /// <returns>The string.</returns>
    public static string EncodeBase64Url(byte[] bytes)
    {
        // Only the '=' padding is removed; the Base64 alphabet is unchanged, so DecodeBase64Url
        // must accept the same characters.
        return Convert.ToBase64String(bytes).TrimEnd('=');
    }

    /// <summary>
    /// Decodes the string to byte array.
    /// </summary>
    /// <param name="text">The text.</param>
    /// <returns>byte array.</returns>
    public static byte[] DecodeBase64Url(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            // Null or empty input yields an empty array instead of throwing.
            return new byte[0];
        }

        int m = text.Length % 4;
        if (m != 0)
        {
            // Restores padding to a multiple of 4; a length of 6 gets two '='. A length of 4n+1
            // cannot be valid, and FromBase64String throws on it.
            m = 4 - m;
            text = text + new string('=', m);
        }

        return Convert.FromBase64String(text);
    }
}
