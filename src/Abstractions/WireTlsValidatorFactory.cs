namespace Lorrovex.Nexus.Abstractions;

using Lorrovex.Nexus.Wire.Clients;

/// <summary>
/// The TLS posture of a channel. Without material it comes from <c>NEXUS_WIRE_TLS</c>: unset or
/// <c>deny</c> refuses every endpoint, <c>bootstrap</c> accepts any well-formed one,
/// <c>allow:host1,host2</c> accepts the listed hosts and <c>ca:path</c> checks a PEM CA file.
/// </summary>
public static class WireTlsValidatorFactory
{
    public const string EnvironmentVariable = "NEXUS_WIRE_TLS";

    public static INexusWireTlsValidator CreateFromEnvironment()
    {
        var posture = Environment.GetEnvironmentVariable(EnvironmentVariable) ?? string.Empty;
        if (posture == "bootstrap")
        {
            return new BootstrapWireTlsValidator();
        }

        if (posture.StartsWith("allow:", StringComparison.Ordinal))
        {
            return new AllowlistWireTlsValidator(posture["allow:".Length..]
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToHashSet(StringComparer.OrdinalIgnoreCase));
        }

        if (posture.StartsWith("ca:", StringComparison.Ordinal))
        {
            return CreateFromCaFile(posture["ca:".Length..]);
        }

        return new DenyAllWireTlsValidator();
    }

    public static INexusWireTlsValidator CreateFromCaFile(string caPemFilePath) =>
        new CertificateAuthorityWireTlsValidator(caPemFilePath);
}
