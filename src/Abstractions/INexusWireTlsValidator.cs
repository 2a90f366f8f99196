namespace Lorrovex.Nexus.Abstractions;

/// <summary>TLS posture of a client: whether a server endpoint may be dialled at all.</summary>
public interface INexusWireTlsValidator
{
    bool ValidateServerCertificate(string host, int port);
}
