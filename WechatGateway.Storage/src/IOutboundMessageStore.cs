/*
 * Declares the storage contract for outbound messages: a reservation made from a source reference
 * and normalized text, status records for a whole request and for each chunk, and queries that
 * list or clear messages relative to a baseline.
 */
namespace WechatGateway.Storage;

public interface IOutboundMessageStore
{
    /// <summary>
    /// The reservation carries only a kind, so callers branch on that kind rather than on returned
    /// data.
    /// </summary>
    Task<OutboundReservation> ReserveAsync(string sourceReference, string normalizedMessage, CancellationToken cancellationToken);
    Task RecordAcceptedAsync(OutboundRequestIdentity identity, CancellationToken cancellationToken);
    Task RecordChunkStartedAsync(OutboundRequestIdentity identity, OutboundChunkIndex index, OutboundChunkCount count, CancellationToken cancellationToken);
    Task RecordChunkAcceptedAsync(OutboundRequestIdentity identity, OutboundChunkIndex index, CancellationToken cancellationToken);
    Task RecordChunkFailedAsync(OutboundRequestIdentity identity, OutboundChunkIndex index, CancellationToken cancellationToken);
    /// <summary>
    /// The nullable chunk index lets a storage failure be recorded with or without a chunk; the
    /// next overload omits the index entirely.
    /// </summary>
    Task RecordStorageFailedAsync(OutboundRequestIdentity identity, OutboundChunkIndex? failedChunkIndex, CancellationToken cancellationToken);
    Task RecordStorageFailedAsync(OutboundRequestIdentity identity, CancellationToken cancellationToken);
    Task RecordSubmissionUnresolvedAsync(OutboundRequestIdentity identity, CancellationToken cancellationToken);
    Task MarkCompletedAsync(OutboundRequestIdentity identity, CancellationToken cancellationToken);
    Task<IReadOnlyList<PendingOutboundMessage>> GetPendingSinceBaselineAsync(CancellationToken cancellationToken);
    Task<ClearedOutboundMessages> ClearThroughBaselineAsync(CancellationToken cancellationToken);
}

public sealed record OutboundReservation(OutboundReservationKind Kind);
/// <summary>
/// Index and count are plain ints here, unlike the typed index and count the record methods take.
/// </summary>
public sealed record OutboundChunk(int Index, int Count, string Text, string State);
public sealed record PendingOutboundMessage(string RequestId, string SourceReference, string Text, int AttemptCount);
public sealed record ClearedOutboundMessages(int Count);
