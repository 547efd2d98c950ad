/*
 * Declares a three-way reservation outcome and single-value wrappers that keep request ids, chunk
 * indexes and chunk counts from being mixed up.
 */
namespace WechatGateway.Storage;

public enum OutboundReservationKind
{
    Reserved,
    AlreadyCompleted,
    Conflict
}

public readonly record struct OutboundRequestIdentity(string RequestId);

public readonly record struct OutboundChunkIndex(int Value);

public readonly record struct OutboundChunkCount(int Value);
