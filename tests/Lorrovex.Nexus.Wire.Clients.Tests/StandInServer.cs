// The tests share process-wide state (NEXUS_WIRE_TLS), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lorrovex.Nexus.Wire.Clients.Tests;

using Lorrovex.Nexus.StandIn;
using Microsoft.AspNetCore.Builder;
using Robotico.Result;

/// <summary>The stand-in server hosted in process on 127.0.0.1, on a port of the system's choosing.</summary>
public sealed class StandInServer : IDisposable
{
    readonly WebApplication _app;

    public StandInServer()
    {
        Environment.SetEnvironmentVariable("NEXUS_WIRE_TLS", "bootstrap");
        _app = NexusStandIn.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        _app.StartAsync().GetAwaiter().GetResult();
        HostPort = new Uri(_app.Urls.First()).Authority;
    }

    /// <summary>host:port of the running stand-in.</summary>
    public string HostPort { get; }

    /// <summary>The URI of a plane of the stand-in, e.g. <c>nexus+document://127.0.0.1:port/db</c>.</summary>
    public string Uri(string plane, string database = "") => $"nexus+{plane}://{HostPort}/{database}";

    public void Dispose() => _app.StopAsync().GetAwaiter().GetResult();
}

[CollectionDefinition(Name)]
public sealed class StandInCollection : ICollectionFixture<StandInServer>
{
    public const string Name = "stand-in";
}

/// <summary>Unwrapping of results in tests.</summary>
static class ResultAssert
{
    public static T Ok<T>(Result<T> result)
    {
        Assert.True(result.IsSuccess(out var value, out var error), error?.Message);
        return value;
    }

    public static void Ok(Result result) =>
        Assert.False(result.IsError(out var error), error?.Message);

    public static string FailCode<T>(Result<T> result)
    {
        Assert.True(result.IsError(out var error));
        return error.Code;
    }

    public static string FailCode(Result result)
    {
        Assert.True(result.IsError(out var error));
        return error.Code;
    }
}
