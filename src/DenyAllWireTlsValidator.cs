namespace Lorrovex.Nexus.Wire.Clients;

using Lorrovex.Nexus.Abstractions;

/// <summary>Default for tests and hosts that refuse implicit remote gRPC posture.</summary>
public sealed class DenyAllWireTlsValidator : INexusWireTlsValidator
{
    /// <summary>
    /// Rejects every host and port, including well-formed ones.
    /// </summary>
    public bool ValidateServerCertificate(string host, int port) => false;
}
