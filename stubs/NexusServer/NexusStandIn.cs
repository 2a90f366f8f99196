// Stand-in for the Nexus server: in memory, one store per nexus-database header value.
namespace Lorrovex.Nexus.StandIn;

using System.Collections.Concurrent;
using Grpc.Core;
using Lorrovex.Nexus.Wire.V1;
using Microsoft.AspNetCore.Server.Kestrel.Core;

public static partial class NexusStandIn
{
    /// <summary>The stand-in's web application, ready to run or start.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.ConfigureKestrel(kestrel =>
            kestrel.ConfigureEndpointDefaults(endpoint => endpoint.Protocols = HttpProtocols.Http2));
        builder.Services.AddGrpc();
        builder.Services.AddSingleton(typeof(PerDatabase<>));

        var app = builder.Build();
        MapDocument(app);
        MapRelational(app);
        MapGraph(app);
        MapTime(app);
        MapVector(app);
        return app;
    }

    static partial void MapDocument(WebApplication app);
    static partial void MapRelational(WebApplication app);
    static partial void MapGraph(WebApplication app);
    static partial void MapTime(WebApplication app);
    static partial void MapVector(WebApplication app);
}

/// <summary>One store of type <typeparamref name="TStore"/> per database name, for the life of the host.</summary>
public sealed class PerDatabase<TStore> where TStore : new()
{
    readonly ConcurrentDictionary<string, TStore> _stores = new(StringComparer.Ordinal);

    /// <summary>The store of the database that the call's <c>nexus-database</c> header names.</summary>
    public TStore For(ServerCallContext context) =>
        For(context.RequestHeaders.GetValue("nexus-database") ?? string.Empty);

    public TStore For(string databaseName) => _stores.GetOrAdd(databaseName, _ => new TStore());
}

/// <summary>The wire status of an answer.</summary>
public static class WireStatus
{
    public static NexusStatus Ok() => new() { Code = "OK" };

    public static NexusStatus Error(string code, string message) => new() { Code = code, Message = message };
}
