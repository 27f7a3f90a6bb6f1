/*
 * Round-trips one, two and three bytes through SignatureVerifier's Base64url coding and checks
 * that no padding appears; 0xfb 0xff gives the six-bit values 62 and 63, which Base64url writes as
 * - and _.
 */
using System;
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
}
