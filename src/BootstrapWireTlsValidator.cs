namespace Lorrovex.Nexus.Wire.Clients;

using Lorrovex.Nexus.Abstractions;

/// <summary>Explicit development/bootstrap posture: host/port shape only — use for local cluster wiring.</summary>
public sealed class BootstrapWireTlsValidator : INexusWireTlsValidator
{
    /// <summary>
    /// Any non-blank host with a positive port passes, with no certificate or allowlist check.
    /// </summary>
    public bool ValidateServerCertificate(string host, int port) =>
        !string.IsNullOrWhiteSpace(host) && port > 0;
}
