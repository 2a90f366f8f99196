/*
 * Maps three protobuf notice messages onto their LorrovexDocs notice records field by field, with
 * no validation.
 */
namespace Lorrovex.Nexus.Wire.Clients;

using System;
using LorrovexDocs;
using Lorrovex.Nexus.Wire.V1;

/// <summary>Protobuf codec for notices emitted by LorrovexDocs commit / persistence wrapper notifications.</summary>
internal static class DocumentObservableWireCodec
{
    /// <summary>
    /// DurationMs is read as milliseconds and converted to a TimeSpan; the other fields pass
    /// through in order.
    /// </summary>
    internal static LorrovexDocsCommitNotice FromWire(DocumentCommitNoticeWire wire) => new(
        wire.NewSequence,
        wire.OperationCount,
        TimeSpan.FromMilliseconds(wire.DurationMs),
        wire.JournalLineLengthBytes,
        wire.SnapshotLengthBytes);

    internal static LorrovexStorageCompactionNotice FromWire(DocumentStorageCompactionNoticeWire wire) =>
        new(wire.LastCommittedSequence, wire.SnapshotLengthBytes);

    /// <summary>
    /// Detail becomes null unless the wire message marks it present, so an unset detail differs
    /// from an empty one.
    /// </summary>
    internal static LorrovexPersistenceNotice FromWire(DocumentPersistenceNoticeWire wire) =>
        new(wire.Code, wire.HasDetail ? wire.Detail : null);
}
