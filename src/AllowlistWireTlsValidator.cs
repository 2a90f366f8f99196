/*
 * Accepts a non-blank host with a positive port only if the host is in the allowlist; an empty set
 * rejects every host.
 */
namespace Lorrovex.Nexus.Wire.Clients;

using System;
using System.Collections.Generic;
using System.Linq;
using Lorrovex.Nexus.Abstractions;

/// <summary>Accepts only server hosts on an explicit allowlist (case-insensitive).</summary>
public sealed class AllowlistWireTlsValidator : INexusWireTlsValidator
{
    IReadOnlySet<string> _allowedHosts;

    public AllowlistWireTlsValidator(IReadOnlySet<string> allowedHosts)
    {
        _allowedHosts = allowedHosts;
    }

    public bool ValidateServerCertificate(string host, int port)
    {
        if (string.IsNullOrWhiteSpace(host) || port <= 0)
        {
            return false;
        }

        // Contains with a comparer scans the entries, so the set's own comparer plays no part.
        return _allowedHosts.Contains(host, StringComparer.OrdinalIgnoreCase);
    }
}
