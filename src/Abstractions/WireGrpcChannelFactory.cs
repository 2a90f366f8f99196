namespace Lorrovex.Nexus.Abstractions;

using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Grpc.Net.Client;

/// <summary>
/// Address and options of a wire channel. With TLS material the channel speaks https, presents the
/// material's client certificate and accepts only a server certificate issued by its CA; without,
/// it speaks HTTP/2 without TLS. Every call carries <c>nexus-database</c> and, for a read replica,
/// <c>nexus-read-replica: true</c>.
/// </summary>
public static class WireGrpcChannelFactory
{
    public const string DatabaseHeader = "nexus-database";
    public const string ReadReplicaHeader = "nexus-read-replica";

    public static string ResolveAddress(NexusConnectionUri.Parsed parsed, WireTlsMaterial? material) =>
        $"{(material is null ? "http" : "https")}://{parsed.Host}:{parsed.Port}";

    public static GrpcChannelOptions CreateOptions(WireTlsMaterial? material, string database, bool readReplica)
    {
        var transport = new SocketsHttpHandler();
        if (material is not null)
        {
            var ca = X509Certificate2.CreateFromPem(File.ReadAllText(material.CaCertificatePath));
            transport.SslOptions.ClientCertificates =
                [X509Certificate2.CreateFromPemFile(material.ClientCertificatePath, material.ClientKeyPath)];
            transport.SslOptions.RemoteCertificateValidationCallback =
                (_, certificate, _, errors) => IsIssuedBy(certificate, ca, errors);
        }

        return new GrpcChannelOptions
        {
            HttpHandler = new RoutingHeaders(database, readReplica) { InnerHandler = transport },
            DisposeHttpClient = true,
            ThrowOperationCanceledOnCancellation = true,
        };
    }

    /// <summary>A certificate that names the host it was reached at and chains to <paramref name="ca"/>.</summary>
    static bool IsIssuedBy(X509Certificate? certificate, X509Certificate2 ca, SslPolicyErrors errors)
    {
        if (certificate is null || (errors & ~SslPolicyErrors.RemoteCertificateChainErrors) != SslPolicyErrors.None)
        {
            return false;
        }

        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(ca);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        return chain.Build(new X509Certificate2(certificate));
    }

    sealed class RoutingHeaders(string database, bool readReplica) : DelegatingHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var active = NexusActiveDatabase.CurrentGraph is { Length: > 0 } graph ? graph : NexusActiveDatabase.CurrentTime;
            request.Headers.TryAddWithoutValidation(DatabaseHeader, string.IsNullOrEmpty(active) ? database : active);
            if (readReplica)
            {
                request.Headers.TryAddWithoutValidation(ReadReplicaHeader, "true");
            }

            return base.SendAsync(request, cancellationToken);
        }
    }
}
