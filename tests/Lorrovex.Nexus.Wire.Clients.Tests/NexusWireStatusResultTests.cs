/*
 * Pins how NexusWireStatusResult maps a NexusStatus, or a missing one, to a Result and to
 * ThrowIfFailed. Both paths must agree on the code and the message.
 */
namespace Lorrovex.Nexus.Wire.Clients.Tests;

using Lorrovex.Nexus.Wire.V1;

/// <summary>How a wire status becomes a result or an exception: the rule every document call rests on.</summary>
public sealed class NexusWireStatusResultTests
{
    /// <summary>
    /// Only the exact "OK" succeeds; lower-case "ok" fails and keeps its code. A blank message
    /// becomes "wire call failed" and a blank code becomes NXS_WIRE. Each failing case expects the
    /// message in the form "code: message".
    /// </summary>
    [Theory]
    [InlineData("OK", "", null, null)]
    [InlineData("ok", "fine", "ok", "ok: fine")]
    [InlineData("NOT_FOUND", "no document", "NOT_FOUND", "NOT_FOUND: no document")]
    [InlineData("NOT_FOUND", " ", "NOT_FOUND", "NOT_FOUND: wire call failed")]
    [InlineData(" ", "boom", "NXS_WIRE", "NXS_WIRE: boom")]
    public void Only_OK_succeeds(string code, string message, string? expectedCode, string? expectedMessage)
    {
        var status = new NexusStatus { Code = code, Message = message };

        // 7 is the value the success result must carry.
        var result = NexusWireStatusResult.FromStatus(status, 7);

        if (expectedCode is null)
        {
            Assert.Equal(7, ResultAssert.Ok(result));
            NexusWireStatusResult.ThrowIfFailed(status);
            return;
        }

        Assert.True(result.IsError(out var error));
        Assert.Equal((expectedCode, expectedMessage), (error.Code, error.Message));
        // The exception message equals the error message, so callers that throw see the same text.
        Assert.Equal(expectedMessage, Assert.Throws<InvalidOperationException>(() => NexusWireStatusResult.ThrowIfFailed(status)).Message);
    }

    [Fact]
    public void A_missing_status_fails()
    {
        // A null status counts as a failure: NXS_WIRE as a result, and an exception from
        // ThrowIfFailed.
        Assert.Equal("NXS_WIRE", ResultAssert.FailCode(NexusWireStatusResult.FromStatus(null)));
        Assert.Throws<InvalidOperationException>(() => NexusWireStatusResult.ThrowIfFailed(null));
    }
}
