/*
 * Checks URI parsing and channel creation in the factory without any server. The TLS posture is
 * read from the NEXUS_WIRE_TLS environment variable. WithPosture sets that variable for one call
 * and then restores it. The CA case writes a freshly generated self-signed certificate to a temp
 * file and substitutes its path for the {ca} placeholder.
 */
namespace Lorrovex.Nexus.Wire.Clients.Tests;

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

/// <summary>Job 1: the channel and its TLS posture, without a server.</summary>
public sealed class WireClientFactoryTests
{
    /// <summary>
    /// When the variable is unset or set to deny, the call fails with NXS_TLS, and bootstrap
    /// succeeds. An allow list passes only when it includes the URI host 127.0.0.1. A ca: posture
    /// passes only when the file exists and can be read.
    /// </summary>
    [Theory]
    [InlineData(null, "NXS_TLS")]
    [InlineData("deny", "NXS_TLS")]
    [InlineData("bootstrap", null)]
    [InlineData("allow:db.example,127.0.0.1", null)]
    [InlineData("allow:db.example", "NXS_TLS")]
    [InlineData("ca:{ca}", null)]
    [InlineData("ca:/nonexistent/ca.crt", "NXS_TLS")]
    public void ConnectChannel_takes_the_posture_from_NEXUS_WIRE_TLS(string? posture, string? expectedCode)
    {
        // The certificate file is written for every case, even those whose posture never refers to
        // it.
        var caFile = Path.GetTempFileName();
        File.WriteAllText(caFile, SelfSignedPem());
        var parsed = ResultAssert.Ok(NexusWireClientFactory.ValidateUri("nexus+document://127.0.0.1:50051/db"));

        var channel = WithPosture(posture?.Replace("{ca}", caFile), () => NexusWireClientFactory.ConnectChannel(parsed));

        if (expectedCode is null)
        {
            // The successful channel is disposed so each case releases it.
            ResultAssert.Ok(channel).Dispose();
        }
        else
        {
            Assert.Equal(expectedCode, ResultAssert.FailCode(channel));
        }
    }

    [Fact]
    public void Unsupported_scheme_and_bad_uri_fail_with_NXS_URI()
    {
        // Bootstrap removes TLS as a cause of failure, so every NXS_URI comes from the URI itself.
        // The admin scheme parses, but the channel for it is refused. A missing port, non-URI text
        // and an empty host all fail.
        WithPosture("bootstrap", () =>
        {
            var admin = ResultAssert.Ok(NexusWireClientFactory.ValidateUri("nexus+admin://127.0.0.1:50051"));
            Assert.Equal("NXS_URI", ResultAssert.FailCode(NexusWireClientFactory.ConnectChannel(admin)));
            Assert.Equal("NXS_URI", ResultAssert.FailCode(NexusWireClientFactory.ValidateUri("nexus+document://127.0.0.1")));
            Assert.Equal("NXS_URI", ResultAssert.FailCode(NexusWireClientFactory.ValidateUri("not a uri")));
            Assert.Equal("NXS_URI", ResultAssert.FailCode(NexusWireClientFactory.ConnectDocumentDatabase("nexus+document:///db")));
            return 0;
        });
    }

    [Fact]
    public void Uri_carries_database_and_read_replica()
    {
        var parsed = ResultAssert.Ok(NexusWireClientFactory.ValidateUri("nexus+graph://db.example:7000/sales?readReplica=true"));

        Assert.Equal(("nexus+graph", "db.example", 7000, "sales", true),
            (parsed.Scheme, parsed.Host, parsed.Port, parsed.Database, parsed.ReadReplica));
    }

    /// <summary>
    /// The finally block restores the previous value even when the action throws. A previous value
    /// of null clears the variable again.
    /// </summary>
    internal static T WithPosture<T>(string? posture, Func<T> action)
    {
        var previous = Environment.GetEnvironmentVariable("NEXUS_WIRE_TLS");
        Environment.SetEnvironmentVariable("NEXUS_WIRE_TLS", posture);
        try
        {
            return action();
        }
        finally
        {
            Environment.SetEnvironmentVariable("NEXUS_WIRE_TLS", previous);
        }
    }

    static string SelfSignedPem()
    {
        using var key = ECDsa.Create();
        var request = new CertificateRequest("CN=Test CA", key, HashAlgorithmName.SHA256);
        // Validity runs from a day ago to a day ahead, so the certificate is current whenever the
        // test runs.
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        return certificate.ExportCertificatePem();
    }
}
