using LorrovexDb.Ram;

namespace LorrovexDb;

public enum LorrovexReadIsolationLevel
{
    SnapshotIsolation,
    SequentiallyConsistent,
}

/// <summary>A begun read snapshot: read through <see cref="Session"/> at <see cref="SnapshotTxnId"/>.</summary>
public sealed record LorrovexReadSnapshot(
    ILorrovexEngineReadSession Session,
    ulong SnapshotTxnId,
    LorrovexReadIsolationLevel IsolationLevel);

public readonly struct LorrovexWriteTransactionOptions;

/// <summary>A begun write transaction: write through <see cref="Session"/> under <see cref="TxnId"/>.</summary>
public sealed record LorrovexWriteTransaction(
    ILorrovexEngineWriteSession Session,
    ulong TxnId,
    LorrovexWriteTransactionOptions Options);
