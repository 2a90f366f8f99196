/*
 * Adapts a gRPC server-streaming call into an IObservable of mapped notices. Each subscription
 * starts its own call through the supplied delegate. A background task pumps responses through the
 * map into the observer and ends with OnCompleted or OnError. Disposing the subscription cancels
 * that call's token.
 */
using Grpc.Core;

namespace Lorrovex.Nexus.Wire.Clients;

internal static class NexusWireGrpcObservable
{
    internal static IObservable<TNotice> FromServerStream<TNotice, TWire>(
        Func<CallOptions, AsyncServerStreamingCall<TWire>> startStream,
        Func<TWire, TNotice> map)
        where TNotice : struct
        => new GrpcStreamObservable<TNotice, TWire>(startStream, map);

    private sealed class GrpcStreamObservable<TNotice, TWire> : IObservable<TNotice>
        where TNotice : struct
    {
        private readonly Func<CallOptions, AsyncServerStreamingCall<TWire>> _startStream;
        private readonly Func<TWire, TNotice> _map;

        public GrpcStreamObservable(
            Func<CallOptions, AsyncServerStreamingCall<TWire>> startStream,
            Func<TWire, TNotice> map)
        {
            _startStream = startStream;
            _map = map;
        }

        public IDisposable Subscribe(IObserver<TNotice> observer)
        {
            // Each subscription gets its own token source, so disposing one subscription cancels
            // only its own stream.
            var cts = new CancellationTokenSource();
            // The pump is not awaited, so Subscribe returns at once and observer callbacks arrive
            // later from the pump, not on the subscribing thread.
            _ = PumpAsync(observer, cts.Token);
            return new Subscription(cts);
        }

        private async Task PumpAsync(IObserver<TNotice> observer, CancellationToken cancellationToken)
        {
            try
            {
                // The token goes into the call options as well as into the read loop, and the
                // using disposes the call however the loop ends.
                using var call = _startStream(new CallOptions(cancellationToken: cancellationToken));
                await foreach (var item in call.ResponseStream.ReadAllAsync(cancellationToken).ConfigureAwait(false))
                {
                    // An exception from the map or from OnNext leaves the loop and is reported
                    // through OnError, unless the subscription had already been disposed.
                    observer.OnNext(_map(item));
                }

                observer.OnCompleted();
            }
            catch (Exception) when (cancellationToken.IsCancellationRequested)
            {
                // A read pending at the cancel can fail as an aborted request rather than as a
                // cancellation; either way the subscription was disposed, so the stream completes.
                observer.OnCompleted();
            }
            catch (Exception ex)
            {
                observer.OnError(ex);
            }
        }

        private sealed class Subscription : IDisposable
        {
            private readonly CancellationTokenSource _cts;

            public Subscription(CancellationTokenSource cts)
            {
                _cts = cts;
            }

            /// <summary>
            /// This only cancels; the source is never disposed here, so calling Dispose again is
            /// harmless because a second Cancel does nothing.
            /// </summary>
            public void Dispose() => _cts.Cancel();
        }
    }
}
