namespace Lorrovex.Nexus.Abstractions;

using Robotico.Result;

/// <summary>Connection URIs of the form <c>nexus+plane://host:port[/database][?readReplica=true]</c>.</summary>
public static class NexusConnectionUri
{
    /// <summary>A URI's parts; <see cref="Database"/> is empty when the URI names none.</summary>
    public sealed record Parsed(string Scheme, string Host, int Port, string Database, bool ReadReplica);

    /// <summary>Fails with NXS_URI when the text is not an absolute URI with a host and a port.</summary>
    public static Result<Parsed> TryParse(string connectionUri)
    {
        if (!Uri.TryCreate(connectionUri, UriKind.Absolute, out var uri)
            || string.IsNullOrEmpty(uri.Host)
            || uri.Port <= 0
            || uri.IsDefaultPort)
        {
            return NexusResult.Fail<Parsed>(
                $"NXS_URI_INVALID: '{connectionUri}' is not scheme://host:port[/database]", "NXS_URI");
        }

        var readReplica = uri.Query.TrimStart('?').Split('&')
            .Contains("readReplica=true", StringComparer.OrdinalIgnoreCase);
        return Result.Success(new Parsed(
            uri.Scheme, uri.Host, uri.Port, Uri.UnescapeDataString(uri.AbsolutePath.Trim('/')), readReplica));
    }
}
