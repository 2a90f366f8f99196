/*
 * Turns nexus+* connection strings into gRPC channels and engine clients. Connect methods that
 * take a string parse it with ValidateUri and pass the parsed form to the remote engine type's own
 * Connect. Any parse error is reduced to a bare NXS_URI_INVALID. Create methods take an already
 * parsed URI, open a channel through ConnectChannel and wrap it in the generated service client,
 * passing channel errors on. ConnectChannel is the shared gate: it checks the scheme, runs a TLS
 * preflight against the host and port, and only then builds the channel.
 */
using Grpc.Net.Client;
using Lorrovex.Nexus.Abstractions;
using Lorrovex.Nexus.Wire.V1;
using Robotico.Result;
using NexusTimeEngineServiceClient = Lorrovex.Nexus.Wire.V1.NexusTimeEngineService.NexusTimeEngineServiceClient;
using NexusDocumentEngineServiceClient = Lorrovex.Nexus.Wire.V1.NexusDocumentEngineService.NexusDocumentEngineServiceClient;
using NexusGraphEngineServiceClient = Lorrovex.Nexus.Wire.V1.NexusGraphEngineService.NexusGraphEngineServiceClient;
using NexusRelationalEngineServiceClient = Lorrovex.Nexus.Wire.V1.NexusRelationalEngineService.NexusRelationalEngineServiceClient;
using NexusVectorEngineServiceClient = Lorrovex.Nexus.Wire.V1.NexusVectorEngineService.NexusVectorEngineServiceClient;

namespace Lorrovex.Nexus.Wire.Clients;

/// <summary>
/// Creates gRPC clients for Nexus wire ports using validated <c>nexus+*://</c> URIs (client plane).
/// </summary>
public static class NexusWireClientFactory
{
    /// <summary>Validates <paramref name="connectionUri"/> for client wire use.</summary>
    public static Result<NexusConnectionUri.Parsed> ValidateUri(string connectionUri)
        => NexusConnectionUri.TryParse(connectionUri);

    /// <summary>Creates a gRPC channel for the target host in <paramref name="parsed"/>.</summary>
    public static Result<GrpcChannel> ConnectChannel(NexusConnectionUri.Parsed parsed)
        => ConnectChannel(parsed, material: null);

    /// <summary>Creates a gRPC channel, applying TLS material when provided.</summary>
    public static Result<GrpcChannel> ConnectChannel(
        NexusConnectionUri.Parsed parsed,
        WireTlsMaterial? material)
    {
        // Only these five schemes reach channel creation; any other parsed scheme is refused
        // before TLS material or the network is touched.
        if (parsed.Scheme is not ("nexus+relational" or "nexus+document" or "nexus+vector" or "nexus+time" or "nexus+graph"))
        {
            return NexusResult.Fail<GrpcChannel>(
                "NXS_URI_UNSUPPORTED: only relational/document/vector/time/graph wire URIs are supported",
                "NXS_URI");
        }

        // Without explicit material the validator is built from environment settings, and with
        // material it is built from the CA certificate file that material names, so one preflight
        // path serves both cases.
        var validator = material is null
            ? WireTlsValidatorFactory.CreateFromEnvironment()
            : WireTlsValidatorFactory.CreateFromCaFile(material.CaCertificatePath);

        // The address is resolved from the URI and the material together, so material can change
        // the target address as well as the channel options.
        var address = WireGrpcChannelFactory.ResolveAddress(parsed, material);
        // The preflight runs against the URI's host and port before any channel exists, so a
        // rejection returns an NXS_TLS error and leaves nothing to dispose.
        if (!validator.ValidateServerCertificate(parsed.Host, parsed.Port))
        {
            return NexusResult.Fail<GrpcChannel>(
                "NXS_TLS_REJECTED: server endpoint failed TLS preflight",
                "NXS_TLS");
        }

        // Channel options carry the TLS material along with the database name and read-replica
        // flag from the URI, so those settings apply to every call made on this channel.
        var channel = GrpcChannel.ForAddress(
            address,
            WireGrpcChannelFactory.CreateOptions(material, parsed.Database, parsed.ReadReplica));
        return Result.Success(channel);
    }

    /// <summary>Connects a relational wire client from a <c>nexus://</c> URI.</summary>
    public static Result<NexusRemoteRelationalEngine> ConnectRelationalEngine(
        string connectionUri,
        WireTlsMaterial? material = null)
    {
        var parse = ValidateUri(connectionUri);
        // The parse error is discarded and replaced by a fixed NXS_URI_INVALID message, so callers
        // cannot tell which part of the URI was rejected.
        return parse.IsSuccess(out var parsed, out _)
            ? NexusRemoteRelationalEngine.Connect(parsed!, material)
            : NexusResult.Fail<NexusRemoteRelationalEngine>("NXS_URI_INVALID", "NXS_URI");
    }

    /// <summary>Connects a document database client from a <c>nexus+document://</c> URI.</summary>
    public static Result<NexusRemoteLorrovexDatabase> ConnectDocumentDatabase(
        string connectionUri,
        WireTlsMaterial? material = null)
    {
        var parse = ValidateUri(connectionUri);
        if (!parse.IsSuccess(out var parsed, out _))
        {
            return NexusResult.Fail<NexusRemoteLorrovexDatabase>("NXS_URI_INVALID", "NXS_URI");
        }

        // The parsed URI and material pass straight to the database type's Connect, which decides
        // how the connection is made.
        return NexusRemoteLorrovexDatabase.Connect(parsed!, material);
    }

    /// <summary>Connects a document-engine wire client (<see cref="IDocumentEngineWirePort"/>).</summary>
    public static Result<NexusDocumentEngineWireClient> ConnectDocumentWirePort(
        string connectionUri,
        WireTlsMaterial? material = null)
        => NexusDocumentEngineWireClient.Connect(connectionUri, material);

    /// <summary>Connects a relational-engine wire client (<see cref="IRelationalEngineWirePort"/>).</summary>
    public static Result<NexusRelationalEngineWireClient> ConnectRelationalWirePort(
        string connectionUri,
        WireTlsMaterial? material = null)
        => NexusRelationalEngineWireClient.Connect(connectionUri, material);

    /// <summary>Creates a generated relational wire client from a validated <c>nexus+relational://</c> URI.</summary>
    public static Result<NexusRelationalEngineServiceClient> CreateRelationalClient(
        NexusConnectionUri.Parsed parsed,
        WireTlsMaterial? material = null)
    {
        // ConnectChannel accepts any of the five supported schemes, so the client type built here
        // is fixed by which Create method is called rather than by the scheme in the URI.
        var channel = ConnectChannel(parsed, material);
        if (!channel.IsSuccess(out var grpcChannel, out var error))
        {
            // The error from ConnectChannel is forwarded rather than replaced, unlike the
            // string-based Connect methods, which reduce a bad URI to NXS_URI_INVALID.
            return NexusResult.Fail<NexusRelationalEngineServiceClient>(error);
        }

        // Each call builds a new channel, so two clients created from the same parsed URI do not
        // share a connection.
        return Result.Success(new NexusRelationalEngineServiceClient(grpcChannel!));
    }

    /// <summary>Creates a generated document wire client from a validated <c>nexus+document://</c> URI.</summary>
    public static Result<NexusDocumentEngineServiceClient> CreateDocumentClient(
        NexusConnectionUri.Parsed parsed,
        WireTlsMaterial? material = null)
    {
        var channel = ConnectChannel(parsed, material);
        if (!channel.IsSuccess(out var grpcChannel, out var error))
        {
            return NexusResult.Fail<NexusDocumentEngineServiceClient>(error);
        }

        return Result.Success(new NexusDocumentEngineServiceClient(grpcChannel!));
    }

    /// <summary>Connects a vector-engine client from a <c>nexus+vector://</c> URI.</summary>
    public static Result<NexusRemoteVectorEngine> ConnectVectorEngine(
        string connectionUri,
        WireTlsMaterial? material = null)
    {
        var parse = ValidateUri(connectionUri);
        // As in the other Connect methods, this step does not check that the scheme is
        // nexus+vector; a URI that parses under any scheme goes on to the engine's Connect.
        if (!parse.IsSuccess(out var parsed, out _))
        {
            return NexusResult.Fail<NexusRemoteVectorEngine>("NXS_URI_INVALID", "NXS_URI");
        }

        return NexusRemoteVectorEngine.Connect(parsed!, material);
    }

    /// <summary>Creates a generated vector wire client from a validated <c>nexus+vector://</c> URI.</summary>
    public static Result<NexusVectorEngineServiceClient> CreateVectorClient(
        NexusConnectionUri.Parsed parsed,
        WireTlsMaterial? material = null)
    {
        var channel = ConnectChannel(parsed, material);
        if (!channel.IsSuccess(out var grpcChannel, out var error))
        {
            return NexusResult.Fail<NexusVectorEngineServiceClient>(error);
        }

        return Result.Success(new NexusVectorEngineServiceClient(grpcChannel!));
    }

    /// <summary>Connects a time/series-engine client from a <c>nexus+time://</c> URI.</summary>
    public static Result<NexusRemoteTimeEngine> ConnectTimeEngine(
        string connectionUri,
        WireTlsMaterial? material = null)
    {
        // Only parsing is checked here, not that the scheme is nexus+time; the parsed URI goes to
        // the time engine's Connect whatever its scheme.
        var parse = ValidateUri(connectionUri);
        if (!parse.IsSuccess(out var parsed, out _))
        {
            return NexusResult.Fail<NexusRemoteTimeEngine>("NXS_URI_INVALID", "NXS_URI");
        }

        return NexusRemoteTimeEngine.Connect(parsed!, material);
    }

    /// <summary>Creates a generated time/series wire client from a validated <c>nexus+time://</c> URI.</summary>
    public static Result<NexusTimeEngineServiceClient> CreateTimeClient(
        NexusConnectionUri.Parsed parsed,
        WireTlsMaterial? material = null)
    {
        var channel = ConnectChannel(parsed, material);
        if (!channel.IsSuccess(out var grpcChannel, out var error))
        {
            return NexusResult.Fail<NexusTimeEngineServiceClient>(error);
        }

        return Result.Success(new NexusTimeEngineServiceClient(grpcChannel!));
    }

    /// <summary>Connects a graph-engine client from a <c>nexus+graph://</c> URI.</summary>
    public static Result<NexusRemoteGraphEngine> ConnectGraphEngine(
        string connectionUri,
        WireTlsMaterial? material = null)
    {
        var parse = ValidateUri(connectionUri);
        if (!parse.IsSuccess(out var parsed, out _))
            return NexusResult.Fail<NexusRemoteGraphEngine>("NXS_URI_INVALID", "NXS_URI");

        return NexusRemoteGraphEngine.Connect(parsed!, material);
    }

    /// <summary>Creates a generated graph wire client from a validated <c>nexus+graph://</c> URI.</summary>
    public static Result<NexusGraphEngineServiceClient> CreateGraphClient(
        NexusConnectionUri.Parsed parsed,
        WireTlsMaterial? material = null)
    {
        // Graph clients go through the same channel gate, so a graph URI must also pass the TLS
        // preflight before a client is returned.
        var channel = ConnectChannel(parsed, material);
        if (!channel.IsSuccess(out var grpcChannel, out var error))
        {
            return NexusResult.Fail<NexusGraphEngineServiceClient>(error);
        }

        return Result.Success(new NexusGraphEngineServiceClient(grpcChannel!));
    }
}
