namespace Lorrovex.Nexus.Abstractions;

/// <summary>PEM files of a TLS identity: the CA that the peer is checked against, and this side's certificate and key.</summary>
public sealed record WireTlsMaterial(
    string CaCertificatePath,
    string ClientCertificatePath,
    string ClientKeyPath,
    bool IsClient);
