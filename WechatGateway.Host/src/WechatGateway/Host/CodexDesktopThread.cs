/*
 * Declares immutable records: one describing a thread with optional project fields, and two
 * flag-plus-optional-error results.
 */
using System.Text.Json;
using WechatGateway.ClawBot;
using WechatGateway.Codex;
using WechatGateway.Core;
using WechatGateway.Ipc;
using WechatGateway.Storage;

namespace WechatGateway.Host;

/// <summary>
/// ProjectId and ProjectName default to null, so callers may omit them.
/// </summary>
public sealed record CodexDesktopThread(
    string Id,
    string HostId,
    string Title,
    string Summary,
    string WorkingDirectory,
    string Status,
    long UpdatedAt,
    string? ProjectId = null,
    string? ProjectName = null);

/// <summary>
/// Error defaults to null when omitted.
/// </summary>
public sealed record CodexDesktopSendResult(bool Success, string? Error = null);

public sealed record CodexDesktopTitleResult(bool Success, string? Error = null);
