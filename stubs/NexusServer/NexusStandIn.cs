// Stand-in for the Nexus server: in memory, one store per nexus-database header value.
namespace Lorrovex.Nexus.StandIn;

using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using Google.Protobuf;
using Grpc.Core;
using Lorrovex.Nexus.Wire.V1;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Https;

public static class NexusStandIn
{
    /// <summary>
    /// The stand-in's web application, ready to run or start. Given <c>--ServerCertificate</c>,
    /// <c>--ServerKey</c> and <c>--ClientCa</c> (PEM files), its https endpoints present that
    /// certificate and require a client certificate issued by that CA.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var serverCertificate = builder.Configuration["ServerCertificate"];
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.ConfigureEndpointDefaults(endpoint => endpoint.Protocols = HttpProtocols.Http2);
            if (serverCertificate is not null)
            {
                var clientCa = X509Certificate2.CreateFromPem(File.ReadAllText(builder.Configuration["ClientCa"]!));
                kestrel.ConfigureHttpsDefaults(https =>
                {
                    https.ServerCertificate = X509Certificate2.CreateFromPemFile(serverCertificate, builder.Configuration["ServerKey"]);
                    https.ClientCertificateMode = ClientCertificateMode.RequireCertificate;
                    https.ClientCertificateValidation = (certificate, _, _) => IsIssuedBy(certificate, clientCa);
                });
            }
        });
        builder.Services.AddGrpc();
        builder.Services.AddSingleton(typeof(PerDatabase<>));

        var app = builder.Build();
        app.MapGrpcService<DocumentEngineStandIn>();
        app.MapGrpcService<DocumentReplicationStandIn>();
        app.MapGrpcService<RelationalEngineStandIn>();
        app.MapGrpcService<RelationalReplicationStandIn>();
        app.MapGrpcService<GraphEngineStandIn>();
        app.MapGrpcService<TimeEngineStandIn>();
        app.MapGrpcService<VectorEngineStandIn>();
        return app;
    }

    static bool IsIssuedBy(X509Certificate2 certificate, X509Certificate2 ca)
    {
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(ca);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        return chain.Build(certificate);
    }
}

/// <summary>One store of type <typeparamref name="TStore"/> per database name, for the life of the host.</summary>
public sealed class PerDatabase<TStore> where TStore : new()
{
    readonly ConcurrentDictionary<string, TStore> _stores = new(StringComparer.Ordinal);

    /// <summary>The store of the database that the call's <c>nexus-database</c> header names.</summary>
    public TStore For(ServerCallContext context) => For(context.Database());

    public TStore For(string databaseName) => _stores.GetOrAdd(databaseName, _ => new TStore());
}

public static class CallHeaders
{
    /// <summary>The database that the call's <c>nexus-database</c> header names; empty when none.</summary>
    public static string Database(this ServerCallContext context) =>
        context.RequestHeaders.GetValue("nexus-database") ?? string.Empty;
}

/// <summary>Ends a call with an error status: NOT_FOUND, ALREADY_EXISTS, INVALID_ARGUMENT ...</summary>
public sealed class WireFault(string code, string message) : Exception(message)
{
    public string Code { get; } = code;

    public static WireFault NotFound(string what) => new("NOT_FOUND", $"{what} is not held");

    public static WireFault Invalid(string why) => new("INVALID_ARGUMENT", why);
}

/// <summary>The wire status of an answer.</summary>
public static class WireStatus
{
    public static NexusStatus Ok() => new() { Code = "OK" };

    public static NexusStatus Error(string code, string message) => new() { Code = code, Message = message };

    /// <summary>The answer of <paramref name="body"/> with status OK, or an empty one with a <see cref="WireFault"/>'s status.</summary>
    public static Task<T> Answer<T>(Func<T> body) where T : IMessage, new()
    {
        T answer;
        NexusStatus status;
        try
        {
            answer = body();
            status = Ok();
        }
        catch (WireFault fault)
        {
            answer = new T();
            status = Error(fault.Code, fault.Message);
        }

        answer.Descriptor.FindFieldByName("status").Accessor.SetValue(answer, status);
        return Task.FromResult(answer);
    }
}
