/*
 * Runs an HTTPS NexusStandIn app on a loopback port that the system picks. The app is given a
 * server certificate and, as --ClientCa, the CA in ca.crt. The test shows that a machine
 * credential directory connects the document plane only when its certificates and CA match that
 * setup. CreateCa makes self-signed ECDSA CAs valid for a short time. Issue signs a loopback
 * certificate with one of them and writes the certificate and key as PEM files in the temp
 * directory. Between steps the files are overwritten in place, and Open is called again each time
 * so the new files are read.
 */
namespace Lorrovex.Nexus.Wire.Clients.Tests;

using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Grpc.Core;
using Lorrovex.Nexus.StandIn;

/// <summary>Job 2: an enrolled machine's credential connects a plane over mutual TLS.</summary>
public sealed class MachineCredentialTlsTests : IDisposable
{
    readonly string _directory = Directory.CreateTempSubdirectory("nexus-mtls-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    [Fact]
    public async Task Material_connects_over_mutual_tls_and_another_CA_is_refused()
    {
        using var ca = CreateCa("Nexus Test CA");
        using var otherCa = CreateCa("Other CA");
        var server = Issue(ca, "server", serverAuth: true);
        var client = Issue(ca, "client", serverAuth: false);
        File.WriteAllText(Path.Combine(_directory, "ca.crt"), ca.ExportCertificatePem());
        var app = NexusStandIn.Build([
            "--urls", "https://127.0.0.1:0", "--Logging:LogLevel:Default=Warning",
            "--ServerCertificate", server.Certificate, "--ServerKey", server.Key,
            "--ClientCa", Path.Combine(_directory, "ca.crt")]);
        await app.StartAsync();
        try
        {
            // Port 0 lets the system pick, so the URI is built from the address the app reports in
            // Urls after it starts.
            var documentUri = $"nexus+document://{new Uri(app.Urls.First()).Authority}/machine";
            File.WriteAllText(Path.Combine(_directory, "connection.json"),
                JsonSerializer.Serialize(new { documentUri, thumbprint = "ab12" }));

            File.Copy(client.Certificate, Path.Combine(_directory, "client.crt"), overwrite: true);
            File.Copy(client.Key, Path.Combine(_directory, "client.key"), overwrite: true);
            // Client certificate and CA both match the server here, so the insert and the listing
            // must succeed.
            var credential = ResultAssert.Ok(NexusMachineCredential.Open(_directory));
            var database = ResultAssert.Ok(
                NexusWireClientFactory.ConnectDocumentDatabase(credential.Connection.DocumentUri, credential.Material));
            var collection = database.GetCollection("devices");
            collection.Insert("d1", JsonDocument.Parse("""{"name":"probe"}""").RootElement);
            Assert.Equal(["d1"], collection.EnumerateDocumentIds());
            database.Dispose();

            // The server was started with the first CA as --ClientCa, so a client certificate
            // signed by the other CA is expected to be refused.
            var stranger = Issue(otherCa, "stranger", serverAuth: false);
            File.Copy(stranger.Certificate, Path.Combine(_directory, "client.crt"), overwrite: true);
            File.Copy(stranger.Key, Path.Combine(_directory, "client.key"), overwrite: true);
            AssertRefused(ResultAssert.Ok(NexusMachineCredential.Open(_directory)));

            File.Copy(client.Certificate, Path.Combine(_directory, "client.crt"), overwrite: true);
            File.Copy(client.Key, Path.Combine(_directory, "client.key"), overwrite: true);
            // The right client certificate is back, but the credential's CA file now holds the
            // other CA. That CA did not issue the server certificate.
            File.WriteAllText(Path.Combine(_directory, "ca.crt"), otherCa.ExportCertificatePem());
            AssertRefused(ResultAssert.Ok(NexusMachineCredential.Open(_directory)));
        }
        finally
        {
            // StopAsync sits in finally so the server stops even when an assertion fails.
            await app.StopAsync();
        }
    }

    /// <summary>
    /// ConnectDocumentDatabase succeeds without contacting the server. The refusal only shows up as
    /// an RpcException on the first call that reaches it.
    /// </summary>
    static void AssertRefused(NexusMachineCredential credential)
    {
        var database = ResultAssert.Ok(
            NexusWireClientFactory.ConnectDocumentDatabase(credential.Connection.DocumentUri, credential.Material));
        Assert.Throws<RpcException>(() => database.GetCollection("devices").EnumerateDocumentIds());
        database.Dispose();
    }

    static X509Certificate2 CreateCa(string name)
    {
        var request = new CertificateRequest($"CN={name}", ECDsa.Create(), HashAlgorithmName.SHA256);
        // Marks the certificate as a CA with a critical basic constraint and allows it to sign
        // certificates, so the certificates Issue signs can chain to it.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
        // Valid from one day ago, so it is already valid when it signs.
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
    }

    /// <summary>A certificate for 127.0.0.1 issued by <paramref name="ca"/>, written as PEM files.</summary>
    (string Certificate, string Key) Issue(X509Certificate2 ca, string name, bool serverAuth)
    {
        using var key = ECDsa.Create();
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            [new Oid(serverAuth ? "1.3.6.1.5.5.7.3.1" : "1.3.6.1.5.5.7.3.2")], false));
        using var certificate = request.Create(ca, DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddHours(12),
            RandomNumberGenerator.GetBytes(8));
        // Files are named after name, so each issued identity gets its own pair. The test copies
        // them into client.crt and client.key as needed.
        var paths = (Path.Combine(_directory, $"{name}.pem"), Path.Combine(_directory, $"{name}.key.pem"));
        File.WriteAllText(paths.Item1, certificate.ExportCertificatePem());
        File.WriteAllText(paths.Item2, key.ExportPkcs8PrivateKeyPem());
        return paths;
    }
}
