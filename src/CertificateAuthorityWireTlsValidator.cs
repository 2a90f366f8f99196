/*
 * Accepts a host only after three checks in turn: the host/port shape, then a CA file that exists
 * and holds a PEM certificate that parses with a non-empty subject, then the optional allowlist.
 * Read and parse failures become false rather than exceptions. The loaded certificate is used only
 * for these checks and is then disposed.
 */
namespace Lorrovex.Nexus.Wire.Clients;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Lorrovex.Nexus.Abstractions;

/// <summary>Preflight: loads PEM CA file readable; treats optional allowlist exactly like <see cref="AllowlistWireTlsValidator"/>.</summary>
public sealed class CertificateAuthorityWireTlsValidator : INexusWireTlsValidator
{
    readonly string _caPemFilePath;
    readonly IReadOnlySet<string>? _allowedHosts;

    public CertificateAuthorityWireTlsValidator(string caPemFilePath, IReadOnlySet<string>? allowedHosts = null)
    {
        _caPemFilePath = caPemFilePath;
        _allowedHosts = allowedHosts;
    }

    public bool ValidateServerCertificate(string host, int port)
    {
        if (string.IsNullOrWhiteSpace(host) || port <= 0)
        {
            return false;
        }

        if (!File.Exists(_caPemFilePath))
        {
            return false;
        }

        try
        {
            // The file is reread on every call, so replacing it takes effect without a new
            // validator.
            var pem = File.ReadAllText(_caPemFilePath);

            // A cheap text check rejects files with no PEM certificate header before any parsing.
            if (!pem.Contains("BEGIN CERTIFICATE", StringComparison.Ordinal))
            {
                return false;
            }

            // Malformed PEM throws CryptographicException, which is turned into false below.
            using var x509 = X509Certificate2.CreateFromPem(pem.AsSpan());

            if (string.IsNullOrWhiteSpace(x509.Subject))
            {
                return false;
            }
        }
        catch (CryptographicException)
        {
            return false;
        }
        catch (IOException)
        {
            return false;
        }

        // Unlike AllowlistWireTlsValidator, a null or empty allowlist here accepts every
        // well-formed host.
        if (_allowedHosts is null || _allowedHosts.Count == 0)
        {
            return true;
        }

        return _allowedHosts.Contains(host, StringComparer.OrdinalIgnoreCase);
    }
}
