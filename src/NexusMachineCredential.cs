using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Lorrovex.Nexus.Wire.Clients;

using Lorrovex.Nexus.Abstractions;
using Robotico.Result;
using Robotico.Result.Errors;

/// <summary>
/// One machine's identity at rest: exactly what its enrolment
/// grants, and nothing beyond.
///
/// The three PEM files are the credential — the only secret
/// here. <c>connection.json</c> is the address of the fleet: a
/// relay URI per plane, the operator's cluster thumbprint, the
/// admin endpoint. It holds no key, so it can be read without
/// ceremony and shared without caution.
///
/// The names are the on-disk contract. A machine is enrolled
/// once and then reads these; changing a name strands every
/// machine already enrolled, so they do not change.
/// </summary>
public sealed record NexusMachineCredential(
    WireTlsMaterial Material,
    NexusMachineConnection Connection)
{
    /// <summary>The CA certificate a server is verified against.</summary>
    public const string CaFileName = "ca.crt";

    /// <summary>This machine's certificate — its SPIFFE identity.</summary>
    public const string CertificateFileName = "client.crt";

    /// <summary>The private key that <see cref="CertificateFileName"/> is issued to.</summary>
    public const string KeyFileName = "client.key";

    /// <summary>The non-secret connect information — plane relays, thumbprint, admin endpoint.</summary>
    public const string ConnectionFileName = "connection.json";

    /// <summary>
    /// Case-insensitive so "adminUrl" and "AdminUrl" both bind to the record's constructor
    /// parameters.
    /// </summary>
    private static readonly JsonSerializerOptions ConnectionJson = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Reads the materials from a directory — the client's key
    /// material and its connection — named exactly as the
    /// operator host named them. A missing file fails the
    /// result; it does not degrade into a client that cannot
    /// connect, because a machine that loads must be one that
    /// can be heard.
    /// </summary>
    public static Result<NexusMachineCredential> Open(string directory)
    {
        // Material is read first, so a machine missing both its PEM files and its connection file
        // reports the certificate error, never the connection one.
        Result<WireTlsMaterial> material = ReadMaterial(directory);
        if (!material.IsSuccess(out WireTlsMaterial tls, out IError? err))
        {
            return NexusResult.Fail<NexusMachineCredential>(err);
        }

        // The earlier err is reused as the out target here. Because of the return above it only
        // ever carries this call's error.
        Result<NexusMachineConnection> connection = ReadConnection(directory);
        if (!connection.IsSuccess(out NexusMachineConnection destination, out err))
        {
            return NexusResult.Fail<NexusMachineCredential>(err);
        }

        return Result.Success<NexusMachineCredential>(new NexusMachineCredential(tls, destination));
    }

    /// <summary>
    /// Reads the TLS material only. A machine that never
    /// connects — that only enrols — needs the three PEM files
    /// and nothing else.
    /// </summary>
    public static Result<WireTlsMaterial> ReadMaterial(string directory)
    {
        // Existence is checked once here, and the returned paths are never opened. A file removed
        // after this point fails later, at handshake time.
        if (!CertificatesInstalled(directory))
        {
            return NexusResult.Fail<WireTlsMaterial>(
                "nexus client certificate is not installed (ca.crt, client.crt, client.key).",
                "NXS_CONFIG");
        }

        return Result.Success<WireTlsMaterial>(new WireTlsMaterial(
            CaCertificatePath: Path.Combine(directory, CaFileName),
            ClientCertificatePath: Path.Combine(directory, CertificateFileName),
            ClientKeyPath: Path.Combine(directory, KeyFileName),
            IsClient: true));
    }

    /// <summary>
    /// Reads the non-secret connect information. Kept apart
    /// from <see cref="ReadMaterial"/> because the two are
    /// separate files with separate failures.
    /// </summary>
    public static Result<NexusMachineConnection> ReadConnection(string directory)
    {
        // A blank directory is reported the same as a missing file, so Path.Combine never sees an
        // empty root and resolve against the working directory.
        if (string.IsNullOrWhiteSpace(directory))
        {
            return NexusResult.Fail<NexusMachineConnection>(
                "nexus connection is not installed",
                "NXS_CONFIG");
        }

        string connectionPath = Path.Combine(directory, ConnectionFileName);
        if (!File.Exists(connectionPath))
        {
            return NexusResult.Fail<NexusMachineConnection>(
                "nexus connection is not installed",
                "NXS_CONFIG");
        }

        string text;
        // Only I/O and permission failures become results. Any other exception from the read still
        // propagates to the caller.
        try
        {
            text = File.ReadAllText(connectionPath);
        }
        catch (IOException ex)
        {
            return NexusResult.Fail<NexusMachineConnection>(
                $"nexus connection.json: {ex.Message}",
                "NXS_CONFIG");
        }
        catch (UnauthorizedAccessException ex)
        {
            return NexusResult.Fail<NexusMachineConnection>(
                $"nexus connection.json: {ex.Message}",
                "NXS_CONFIG");
        }

        // No private key material in the connection file. A secret in here
        // is a mistake in the producer, and failing loudly here points at
        // that mistake rather than at a TLS handshake that mysteriously fails.
        if (HoldsSecret(text))
        {
            return NexusResult.Fail<NexusMachineConnection>(
                "nexus connection.json holds a secret",
                "NXS_CONFIG");
        }

        ConnectionDocument? document;
        try
        {
            document = JsonSerializer.Deserialize<ConnectionDocument>(text, ConnectionJson);
        }
        catch (JsonException ex)
        {
            return NexusResult.Fail<NexusMachineConnection>(
                $"nexus connection.json: {ex.Message}",
                "NXS_CONFIG");
        }

        // A file holding the literal null deserializes to null without throwing, so it is caught
        // here rather than by the JsonException handler.
        if (document is null)
        {
            return NexusResult.Fail<NexusMachineConnection>(
                "nexus connection.json is empty",
                "NXS_CONFIG");
        }

        // The copy is ordinal, so plane names differ by case even though property names match
        // case-insensitively. A null or absent "planes" key yields an empty map, never null.
        Dictionary<string, string> planes = document.Planes is null
            ? new Dictionary<string, string>(StringComparer.Ordinal)
            : new Dictionary<string, string>(document.Planes, StringComparer.Ordinal);

        // Every absent key becomes an empty string, so a file of just "{}" loads successfully.
        // Callers must treat an empty URI as not configured rather than expect null.
        return Result.Success<NexusMachineConnection>(new NexusMachineConnection(
            DocumentUri: document.DocumentUri ?? string.Empty,
            RelationalUri: document.RelationalUri ?? string.Empty,
            GraphUri: document.GraphUri ?? string.Empty,
            TimeUri: document.TimeUri ?? string.Empty,
            VectorUri: document.VectorUri ?? string.Empty,
            AdminUrl: document.AdminUrl ?? string.Empty,
            OperatorThumbprint: document.Thumbprint ?? string.Empty,
            OperatorSpiffe: document.Spiffe ?? string.Empty,
            Planes: planes));
    }

    /// <summary>
    /// True when all three PEM files are present on disk in a
    /// directory and the key file is not empty.
    /// </summary>
    public static bool CertificatesInstalled(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory))
        {
            return false;
        }

        if (!File.Exists(Path.Combine(directory, CertificateFileName))
            || !File.Exists(Path.Combine(directory, CaFileName)))
        {
            return false;
        }

        // An empty key is a truncated write, not an enrolled machine.
        string keyPath = Path.Combine(directory, KeyFileName);
        // Only the key's length is checked; the two certificates pass on existence alone, even
        // when empty.
        return File.Exists(keyPath) && new FileInfo(keyPath).Length > 0;
    }

    private static bool HoldsSecret(string text)
    {
        // Also refuses a PEM certificate, not only a key. Bearer is case-sensitive with its
        // trailing space, so a JSON key named "bearer" does not trip it. Any match, even inside an
        // ordinary value, rejects the whole file.
        return text.Contains("PRIVATE KEY", StringComparison.OrdinalIgnoreCase)
            || text.Contains("BEGIN CERTIFICATE", StringComparison.OrdinalIgnoreCase)
            || text.Contains("Bearer ", StringComparison.Ordinal);
    }

    /// <summary>
    /// The on-disk shape of <c>connection.json</c>. Loose on
    /// purpose: every key is optional.
    /// </summary>
    private sealed record ConnectionDocument(
        string? AdminUrl,
        string? DocumentUri,
        string? RelationalUri,
        string? GraphUri,
        string? TimeUri,
        string? VectorUri,
        string? Thumbprint,
        string? Spiffe,
        Dictionary<string, string>? Planes);
}
