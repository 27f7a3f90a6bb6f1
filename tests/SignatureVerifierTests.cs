using System;
using System.Security.Cryptography;
using Xunit;

public class SignatureVerifierTests
{
    [Fact]
    public void Base64UrlRoundTripsWithoutPadding()
    {
        foreach (var bytes in new[] { new byte[] { 0xfb }, new byte[] { 0xfb, 0xff }, new byte[] { 0xfb, 0xff, 0x01 } })
        {
            string text = SignatureVerifier.EncodeBase64Url(bytes);
            Assert.DoesNotContain("=", text);
            Assert.Equal(bytes, SignatureVerifier.DecodeBase64Url(text));
        }
        Assert.Empty(SignatureVerifier.DecodeBase64Url(null));
        // 4n+1 characters cannot be Base64.
        Assert.Throws<FormatException>(() => SignatureVerifier.DecodeBase64Url("AAAAA"));
    }

    [Fact]
    public void ASignatureNotMadeWithTheProgramsKeyIsRefused()
    {
        bool accepted;
        try
        {
            accepted = SignatureVerifier.VerifySignature("data", SignatureVerifier.EncodeBase64Url(new byte[128]));
        }
        catch (Exception e) when (e is CryptographicException || e is ArgumentException)
        {
            // The public key and the hash name are hidden strings.
            accepted = false;
        }
        Assert.False(accepted);
    }
}
