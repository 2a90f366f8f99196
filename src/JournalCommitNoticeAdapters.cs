/*
 * Converts a stream of document commit notices into journal replication commit notices. Subscribe
 * wraps the caller's observer in the private Observer. That observer forwards completion and
 * errors unchanged and rebuilds each notice from three values.
 */
using LorrovexDocs;

namespace Lorrovex.Nexus.Wire.Clients;

internal sealed class
   LorrovexDocsToJournalReplicationCommitNoticeObservable(IObservable<LorrovexDocsCommitNotice> source)
   : IObservable<LorrovexJournalReplicationCommitNotice>
{
   private readonly IObservable<LorrovexDocsCommitNotice> _source = source;

   public IDisposable Subscribe(IObserver<LorrovexJournalReplicationCommitNotice> observer) =>
      _source.Subscribe(new Observer(observer));

   private sealed class Observer : IObserver<LorrovexDocsCommitNotice>
   {
      private readonly IObserver<LorrovexJournalReplicationCommitNotice> _inner;

      public Observer(IObserver<LorrovexJournalReplicationCommitNotice> inner) => _inner = inner;

      public void OnCompleted() => _inner.OnCompleted();

      public void OnError(Exception error) => _inner.OnError(error);

      /// <summary>
      /// The sequence, operation count and journal line length are passed by position, so their
      /// order must match the target constructor.
      /// </summary>
      public void OnNext(LorrovexDocsCommitNotice value) =>
         _inner.OnNext(new LorrovexJournalReplicationCommitNotice(
            value.NewSequence,
            value.OperationCount,
            value.JournalLineLengthBytes));
   }
}
