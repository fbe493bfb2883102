/*
 * Checks refusals at the edges of licensing: key file import, receipt verification and the HTTP
 * transport's mapping of error answers. Each case fails with a fixed message or error code.
 */
using System.Text;
using Ixdano.Licensing;
using Ixdano.Stubs.LicenseServer;

namespace Ixdano.Tests.Licensing;

public class LicensingFaultTests
{
    /// <summary>
    /// An empty file and one of 4097 bytes both get the generic message. A three-byte sequence that
    /// is not valid UTF-8 and a file holding two keys each get their own message.
    /// </summary>
    public static TheoryData<byte[], string> KeyFiles => new()
    {
        { [], "Choose a valid Windows license key file." },
        { new byte[4097], "Choose a valid Windows license key file." },
        { [0x49, 0xC3, 0x28], "The license key file must contain UTF-8 text." },
        { "IXD-ONE IXD-TWO"u8.ToArray(), "The license key file must contain one Windows license key or offer code." },
    };

    [Theory]
    [MemberData(nameof(KeyFiles))]
    public void KeyImportRefusesFilesThatAreNotOneKey(byte[] file, string message) =>
        Assert.Equal(message, Assert.Throws<LicenseException>(() => LicenseKeyImport.Parse(file)).Message);

    /// <summary>
    /// A leading UTF-8 byte order mark and the trailing CRLF are both removed from the key.
    /// </summary>
    [Fact]
    public void KeyImportTrimsAByteOrderMark() =>
        Assert.Equal("IXD-KEY-1", LicenseKeyImport.Parse([0xEF, 0xBB, 0xBF, .. "IXD-KEY-1\r\n"u8]));

    [Theory]
    [InlineData("ixdano-windows-live-1", false, false)]
    [InlineData("test-only", true, false)]
    [InlineData("test-only", false, true)]
    public void VerifyRefusesReceiptsItCannotTrust(string keyID, bool validPayload, bool malformedPayload)
    {
        var claims = """{"version":1,"environment":"live","product":"com.ixdano.windows","installationID":"inst","licenseID":"lic","activationID":null,"tier":"paid","issuedAt":1800000000,"trialStartedAt":null,"expiresAt":null,"offlineUntil":1900000000}""";
        // The rows cover a key id absent from the test configuration, full claims under the
        // test-only key, and a malformed payload string. All three end in the same InvalidReceipt
        // message.
        var payload = malformedPayload ? "eyJ2ZXJzaW9uIjox+" : LicenseBase64Url.Encode(Encoding.UTF8.GetBytes(validPayload ? claims : "{}"));
        var receipt = new LicenseReceipt(keyID, payload, LicenseBase64Url.Encode(new byte[64]));
        var verifier = new LicenseReceiptVerifier(LicensingTestConfiguration.For(new Uri("http://127.0.0.1:9/")));

        Assert.Equal(LicenseException.InvalidReceipt().Message, Assert.Throws<LicenseException>(() => verifier.Verify(receipt, "inst")).Message);
    }

    [Theory]
    [InlineData("license/refresh", "license_refresh_refused", true)]
    [InlineData("license/unknown", "unknown_operation", false)]
    public async Task TransportTurnsErrorAnswersIntoServiceExceptions(string operation, string code, bool denial)
    {
        using var server = new LicenseServerStandIn();
        using var transport = new LicenseHttpTransport(LicensingTestConfiguration.For(server.Origin));

        var error = await Assert.ThrowsAsync<LicenseServiceException>(() => transport.PostAsync(operation, """{"installationID":"inst"}"""u8.ToArray(), CancellationToken.None));
        // A refused refresh is an authoritative denial. An unknown operation carries its error
        // code without being one.
        Assert.Equal((code, denial), (error.Code, error.IsAuthoritativeDenial));
    }
}
