/*
 * Runs the gateway host process. It takes a per-session single-instance semaphore, loads settings,
 * opens the database and records the start of a run. It then wires the credential, context,
 * delivery and relay stores into a push service, a receiver service and a binding coordinator,
 * plus either a Codex desktop adapter or a Codex bridge depending on environment flags and
 * settings. Named-pipe JSON servers answer control, tool and adapter requests by switching on the
 * request type, and share one status builder that merges the binding, receiver and Codex
 * snapshots. Every long-running loop watches one cancellation source; when it ends, the run is
 * completed as "clean_exit" and the semaphore is released.
 */
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WechatGateway.ClawBot;
using WechatGateway.Codex;
using WechatGateway.Core;
using WechatGateway.Host;
using WechatGateway.Ipc;
using WechatGateway.Storage;

internal class Program
{
    /// <summary>
    /// Returns 2 without starting anything when another instance holds the semaphore, and 0 once
    /// every service task has finished. No exception is caught at this level, so setup or service
    /// failures leave Main after the finally blocks run.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
        // A named semaphore of count 1 in the Local\ namespace allows one host per Windows
        // session. WaitOne with a zero timeout tests it without blocking, and the slot is given
        // back explicitly in the inner finally, not by disposal.
        using var singleInstance = new Semaphore(1, 1, @"Local\WechatGateway.Host.v1");
        if (!singleInstance.WaitOne(TimeSpan.Zero))
        {
            await Console.Error.WriteLineAsync("WechatGateway.Host is already running for this Windows session.");
            return 2;
        }

        // Shared by the pipe servers, the service loops, the parent watcher, the Ctrl+C handler
        // and the settings.apply handler; cancelling it is how each of them is told to stop.
        var shutdown = new CancellationTokenSource();
        try
        {
            // Null unless a valid "--parent-pid" value follows the flag; see ReadParentProcessId
            // for the rules.
            var parentProcessId = ReadParentProcessId(args);

            Console.CancelKeyPress += (_, eventArgs) =>
            {
                // Setting Cancel keeps the runtime from killing the process on Ctrl+C, so the
                // loops wind down and the finally blocks still complete the run and release the
                // semaphore.
                eventArgs.Cancel = true;
                shutdown.Cancel();
            };

            var paths = GatewayDataPaths.ForCurrentUser();
            paths.EnsureDirectories();
            // Settings are read once here; nothing below reloads them, so changes only take effect
            // in a later process.
            var userSettings = await new GatewaySettingsStore(paths.SettingsPath).ReadAsync(shutdown.Token);
            var database = new GatewayDatabase(paths.DatabasePath);
            await database.InitializeAsync(shutdown.Token);
            var diagnosticLog = new GatewayDiagnosticLog(paths.LogDirectory);
            var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0";
            var gatewayRunStore = new GatewayRunStore(database);
            var entitlementStore = new ClientEntitlementStore(paths.RootDirectory);
            // Records this run and reports through RecoveredUnexpectedExit which host status to
            // show; the matching CompleteAsync call is in the finally block near the end of Main.
            var gatewayRun = await gatewayRunStore.StartAsync(version, shutdown.Token);
            var hostStatusAt = DateTimeOffset.UtcNow;
            // The host status is fixed for the life of the process, with both of its timestamps
            // set to the same startup moment.
            var hostInfo = gatewayRun.RecoveredUnexpectedExit
                ? new ConnectionStatusInfo(
                    "host_recovered_after_unexpected_exit",
                    "上次网关未正常结束，可能是断电、死机或被强制关闭；本次已自动恢复。",
                    hostStatusAt,
                    hostStatusAt)
                : new ConnectionStatusInfo("host_online", "本地网关运行正常。", hostStatusAt, hostStatusAt);
            diagnosticLog.WriteConnectionState("GatewayHost", ConnectionState.Online.ToString(), hostInfo.ReasonCode);
            // One protector instance is passed to every store below that takes one.
            var protector = new WindowsDataProtector();
            var credentialStore = new BotCredentialStore(database, protector);
            var contextStore = new ConversationContextStore(database, protector);
            var receiverStateStore = new ReceiverStateStore(database);
            var inboundBatchStore = new InboundBatchStore(database, protector);
            var outboundDeliveryStore = new OutboundDeliveryStore(database, protector);
            var inboxRelayStore = new InboxRelayStore(database, protector);
            var codexBindingStore = new CodexBindingStore(database);
            var targetRouter = new CodexDesktopChatRouter(
                new CodexDesktopAppToolsClient(),
                new CodexTargetRouteStore(database, protector),
                new CodexThreadAliasStore(database));
            var initialCodexBinding = await codexBindingStore.GetAsync(shutdown.Token);
            var initialCredential = await credentialStore.ReadActiveAsync(shutdown.Token);
            // The ilink proxy comes only from GatewayProxyConfiguration, while the Codex proxy
            // falls back to the user's setting, normalized, when no proxy is resolved there.
            var proxyUrl = GatewayProxyConfiguration.ResolveIlinkProxy();
            var codexProxyUrl = GatewayProxyConfiguration.ResolveCodexProxy()
                ?? GatewayProxyConfiguration.NormalizeProxyUrl(userSettings.CodexProxyUrl);
            using var ilinkHttpHandler = GatewayProxyConfiguration.CreateIlinkHandler(proxyUrl);
            // Timeout is disabled on the client, so it applies no overall limit of its own; any
            // limit on a request must come from the cancellation token its caller passes.
            using var ilinkHttpClient = new HttpClient(ilinkHttpHandler)
            {
                Timeout = Timeout.InfiniteTimeSpan
            };
            var ilinkClient = new IlinkApiClient(ilinkHttpClient);
            var pushService = new ClawBotPushService(ilinkClient, credentialStore, contextStore, outboundDeliveryStore);
            CodexBridgeService? codexBridgeService = null;
            CodexDesktopAdapterService? desktopAdapterService = null;
            // Reported as the Codex status whenever neither the adapter nor the bridge gets
            // created; the branches below replace it with a more specific reason.
            var codexFallbackStatus = new CodexConnectionStatus(ConnectionState.Stopped, null, "双向 Codex 桥接尚未启用。", "codex_disabled", DateTimeOffset.UtcNow);
            // The desktop adapter flag wins outright. The bridge needs bidirectional mode, from
            // the environment variable or a "bidirectional.preview" file in the root directory,
            // and Codex chosen as the workbench. At most one of adapter and bridge is ever
            // created.
            var useDesktopAdapter = IsEnabled(
                Environment.GetEnvironmentVariable("WECHAT_GATEWAY_CODEX_DESKTOP_ADAPTER"));
            var bidirectionalEnabled = IsEnabled(
                    Environment.GetEnvironmentVariable("WECHAT_GATEWAY_BIDIRECTIONAL"))
                || File.Exists(Path.Combine(paths.RootDirectory, "bidirectional.preview"));
            var codexSelected = GatewayWorkbenchConfiguration.IsCodexSelected(
                userSettings,
                initialCodexBinding);
            // Workbench Codex contributes only after bidirectional service is active.
            if (useDesktopAdapter)
            {
                desktopAdapterService = new CodexDesktopAdapterService(
                    new CodexDesktopAdapterStore(database, protector),
                    outboundDeliveryStore,
                    pushService,
                    (operation, exception) => diagnosticLog.WriteError("CodexDesktopAdapter", operation, exception));
            }
            else if (bidirectionalEnabled && codexSelected)
            {
                // When no executable is found the bridge is not created and the status explains
                // why.
                var codexExecutable = CodexExecutableLocator.Find();
                if (string.IsNullOrWhiteSpace(codexExecutable))
                {
                    codexFallbackStatus = new CodexConnectionStatus(
                        ConnectionState.NeedsAttention,
                        null,
                        "未找到本机 Codex，请先安装或设置 WECHAT_GATEWAY_CODEX_PATH。",
                        "codex_not_found",
                        DateTimeOffset.UtcNow);
                }
                else
                {
                    // Thread id precedence: the trimmed environment variable, then the stored
                    // binding; a blank or whitespace-only variable counts as unset.
                    var initialThreadId = Environment.GetEnvironmentVariable("WECHAT_GATEWAY_CODEX_THREAD_ID")?.Trim();
                    if (string.IsNullOrWhiteSpace(initialThreadId))
                    {
                        initialThreadId = initialCodexBinding?.ThreadId;
                    }

                    // Resolved as in ResolveCodexWorkingDirectory; a directory that does not exist
                    // leaves the bridge uncreated and reports NeedsAttention with the thread id
                    // that would have been used.
                    var workingDirectory = ResolveCodexWorkingDirectory(initialCodexBinding);
                    if (!Directory.Exists(workingDirectory))
                    {
                        codexFallbackStatus = new CodexConnectionStatus(
                            ConnectionState.NeedsAttention,
                            initialThreadId,
                            "Codex 工作目录不存在，请设置 WECHAT_GATEWAY_CODEX_CWD。",
                            "codex_working_directory_missing",
                            DateTimeOffset.UtcNow);
                    }
                    else
                    {
                        // The model comes from the environment variable before the user setting,
                        // and the boolean argument after the proxy is true exactly when a thread
                        // id was found above.
                        var codexConnection = new CodexAppServerConnection(
                            new CodexAppServerOptions(
                                codexExecutable,
                                workingDirectory,
                                initialThreadId,
                                Environment.GetEnvironmentVariable("WECHAT_GATEWAY_CODEX_MODEL") ?? userSettings.Model,
                                version,
                                codexProxyUrl,
                                !string.IsNullOrWhiteSpace(initialThreadId),
                                "zalvaZoLink聊天记录",
                                userSettings.ReasoningEffort,
                                "auto_review"),
                            (operation, exception) => diagnosticLog.WriteError("CodexAppServer", operation, exception),
                            operation => diagnosticLog.WriteEvent("CodexAppServer", operation));
                        // No thread claim store is given, and claimInitialEntitledRegistration is
                        // true only when no Codex binding was stored at startup.
                        codexBridgeService = new CodexBridgeService(
                            codexConnection,
                            codexBindingStore,
                            inboxRelayStore,
                            outboundDeliveryStore,
                            pushService,
                            workingDirectory,
                            threadClaimStore: null,
                            claimInitialEntitledRegistration: initialCodexBinding is null,
                            desktopTargetRouter: targetRouter,
                            operationErrorReporter: (operation, exception) =>
                                diagnosticLog.WriteError("CodexBridge", operation, exception),
                            statusChanged: status => diagnosticLog.WriteConnectionState(
                                "CodexBridge",
                                status.State.ToString(),
                                status.ReasonCode,
                                status.RetryAttempt));
                    }
                }
            }
            else if (bidirectionalEnabled)
            {
                // Bidirectional mode is on but Codex is not the selected workbench, so Codex
                // reports Stopped with a reason the client can act on.
                codexFallbackStatus = new CodexConnectionStatus(
                    ConnectionState.Stopped,
                    null,
                    "请先完成微信连接，再在客户端选择 Codex 工作台。",
                    "codex_workbench_not_selected",
                    DateTimeOffset.UtcNow);
            }
            // The same ilinkClient fills both client parameters. The two flags tell the receiver
            // whether a credential was stored at startup and whether an ilink proxy is configured.
            // The access delegate calls entitlementStore.Read on every invocation, so the receiver
            // sees the current entitlement each time it asks; a missing entitlement counts as no
            // access.
            var receiverService = new ClawBotReceiverService(
                ilinkClient,
                ilinkClient,
                credentialStore,
                inboundBatchStore,
                receiverStateStore,
                (operation, exception) => diagnosticLog.WriteError("ClawBotReceiver", operation, exception),
                initialCredential.HasStoredCredential,
                !string.IsNullOrWhiteSpace(proxyUrl),
                status => diagnosticLog.WriteConnectionState("ClawBotReceiver", status.State.ToString(), status.ReasonCode, status.RetryAttempt),
                hasBidirectionalAccess: () => entitlementStore.Read()?.HasBidirectionalAccess == true);
            // Declared with await using in the outer try, so it is disposed only after the inner
            // finally has completed the run and released the semaphore.
            await using var bindingCoordinator = new ClawBotBindingCoordinator(
                ilinkClient,
                credentialStore,
                shutdown.Token,
                initialCredential.Credential is not null,
                initialCredential.IsUnreadable);

            // Builds the status snapshot served on both the control and tool pipes. The host state
            // is always Online, since answering at all means the host is up.
            async Task<GatewayStatus> ReadStatusAsync(CancellationToken cancellationToken)
            {
                var binding = bindingCoordinator.Snapshot;
                var receiver = receiverService.Snapshot;
                // Bound means the receiver holds a credential or the binding flow has reached
                // Connected or AlreadyConnected.
                var isBound = receiver.HasCredential || binding.Stage is
                    ClawBotBindingStage.Connected or ClawBotBindingStage.AlreadyConnected;
                // A binding flow in progress or in trouble overrides the receiver state; for
                // example WaitingForScan reports Starting even while the receiver is Online. Any
                // other stage falls through to the receiver's own state.
                var clawBotState = binding.Stage switch
                {
                    ClawBotBindingStage.Starting or
                    ClawBotBindingStage.WaitingForScan or
                    ClawBotBindingStage.Scanned or
                    ClawBotBindingStage.NeedsVerificationCode or
                    ClawBotBindingStage.RefreshingQr => ConnectionState.Starting,
                    ClawBotBindingStage.Expired or
                    ClawBotBindingStage.VerificationBlocked or
                    ClawBotBindingStage.Failed => ConnectionState.NeedsAttention,
                    _ => receiver.State
                };
                // Adapter status first, then bridge status, then the fallback; since only one of
                // the two services can exist, this picks whichever was created.
                var codex = desktopAdapterService?.Snapshot
                    ?? codexBridgeService?.Snapshot
                    ?? codexFallbackStatus;
                // Outbound is available only when bound and Online, with an active credential that
                // has a bound user id and a non-blank context token stored for that credential and
                // user. The stores are queried on every status request.
                var outboundAvailable = false;
                if (isBound && clawBotState == ConnectionState.Online)
                {
                    var active = (await credentialStore.ReadActiveAsync(cancellationToken)).Credential;
                    if (active is not null && !string.IsNullOrWhiteSpace(active.BoundUserId))
                    {
                        var contextToken = await contextStore.GetContextTokenAsync(
                            active.Id, active.BoundUserId, cancellationToken);
                        outboundAvailable = !string.IsNullOrWhiteSpace(contextToken);
                    }
                }

                // The host state is always reported Online; the ClawBot detail comes from the
                // receiver snapshot even when the binding stage decided the state, and missing
                // change times default to now.
                return new GatewayStatus(
                    ConnectionState.Online,
                    clawBotState,
                    codex.State,
                    isBound,
                    outboundAvailable,
                    DateTimeOffset.UtcNow,
                    version,
                    new ConnectionStatusInfo(
                        receiver.ReasonCode,
                        receiver.Detail,
                        receiver.StateChangedAt ?? DateTimeOffset.UtcNow,
                        receiver.LastOnlineAt,
                        receiver.RetryAttempt,
                        receiver.NextRetryAt),
                    new ConnectionStatusInfo(
                        codex.ReasonCode,
                        codex.Detail ?? "Codex 连接状态尚未确定。",
                        codex.StateChangedAt ?? DateTimeOffset.UtcNow,
                        codex.LastOnlineAt,
                        codex.RetryAttempt,
                        codex.NextRetryAt),
                    codex.ThreadId,
                    hostInfo,
                    codex.ActiveModel,
                    codex.ActiveReasoningEffort,
                    codex.AvailableModels);
            }

            // Handles status, binding and settings requests; any other type is answered with
            // INVALID_REQUEST naming the type.
            var controlServer = new NamedPipeJsonServer(IpcConstants.ControlPipeName, async (request, cancellationToken) =>
            {
                switch (request.Type)
                {
                    case "status.get":
                        return IpcResponse.Ok(request.MessageId, "status.result", await ReadStatusAsync(cancellationToken));
                    case "binding.start":
                        return IpcResponse.Ok(request.MessageId, "binding.result", await bindingCoordinator.StartAsync(cancellationToken));
                    case "binding.status":
                    {
                        // A payload that deserializes to null passes a null session id on to
                        // GetStatus rather than being rejected.
                        var payload = JsonSerializer.Deserialize<BindingStatusRequest>(request.Payload, IpcJson.Options);
                        return IpcResponse.Ok(
                            request.MessageId,
                            "binding.result",
                            bindingCoordinator.GetStatus(payload?.SessionId));
                    }
                    case "binding.verify":
                    {
                        var payload = JsonSerializer.Deserialize<BindingVerificationRequest>(request.Payload, IpcJson.Options);
                        // Unlike binding.status, verification fails fast when the payload is
                        // missing.
                        if (payload is null)
                        {
                            return IpcResponse.Fail(request.MessageId, "INVALID_REQUEST", "Binding verification payload is missing.");
                        }

                        return IpcResponse.Ok(
                            request.MessageId,
                            "binding.result",
                            bindingCoordinator.SubmitVerificationCode(payload.SessionId, payload.VerificationCode));
                    }
                    // The OK reply is returned first, and cancellation fires 250 ms later on a
                    // background task so the response can be written before the servers stop. The
                    // host then leaves through the normal shutdown path and returns 0.
                    case "settings.apply":
                        _ = Task.Run(async () =>
                        {
                            await Task.Delay(250);
                            await shutdown.CancelAsync();
                        });
                        return IpcResponse.Ok(request.MessageId, "status.result", new { updated = true });
                    default:
                        return IpcResponse.Fail(request.MessageId, "INVALID_REQUEST", $"Unsupported control message: {request.Type}");
                }
            });

            // Handles chat marking, status and the two push types; every request type is compared
            // in turn and anything unmatched falls to the final push.send check.
            var toolServer = new NamedPipeJsonServer(IpcConstants.ToolPipeName, async (request, cancellationToken) =>
            {
                if (request.Type == "codex.chat.mark")
                {
                    var mark = JsonSerializer.Deserialize<CodexChatMarkRequest>(request.Payload, IpcJson.Options);
                    // The target must be non-blank and the code exactly three ASCII digits: "007"
                    // passes, while "7", "1234" and "12a" are rejected.
                    if (mark is null || string.IsNullOrWhiteSpace(mark.Target) ||
                        mark.Code.Length != 3 || !mark.Code.All(char.IsAsciiDigit))
                    {
                        return IpcResponse.Fail(
                            request.MessageId, "INVALID_REQUEST", "聊天名称不能为空，编号必须是三位数字。");
                    }

                    // Uses the same adapter, bridge, fallback precedence as the status builder, so
                    // the alias is tied to whichever thread the status currently reports, or to
                    // none.
                    var currentThreadId = desktopAdapterService?.Snapshot.ThreadId
                        ?? codexBridgeService?.Snapshot.ThreadId
                        ?? codexFallbackStatus.ThreadId;
                    // The target is trimmed before storing, and the name the router actually
                    // stored is what goes back to the caller.
                    var storedName = await targetRouter.AssignAliasAsync(
                        mark.Target.Trim(), mark.Code, currentThreadId, cancellationToken);
                    return IpcResponse.Ok(
                        request.MessageId,
                        "codex.chat.operation.result",
                        new CodexChatOperationResult(true, storedName));
                }

                if (request.Type == "push.status")
                {
                    return IpcResponse.Ok(request.MessageId, "status.result", await ReadStatusAsync(cancellationToken));
                }

                // When a reply source message is current, the text goes out as a Codex reply to
                // it; otherwise it is a plain push keyed by the request's own message id.
                if (request.Type == "zalvazo.push")
                {
                    var zalvazoPush = JsonSerializer.Deserialize<ZalvazoPushRequest>(request.Payload, IpcJson.Options);
                    if (zalvazoPush is null || string.IsNullOrWhiteSpace(zalvazoPush.Text))
                    {
                        return IpcResponse.Fail(request.MessageId, "INVALID_REQUEST", "zalvaZo push text is required.");
                    }

                    var sourceMessageId = await inboxRelayStore
                        .GetCurrentReplySourceMessageIdAsync(cancellationToken);
                    ClawBotSendResult result;
                    string deliveryId;
                    if (string.IsNullOrWhiteSpace(sourceMessageId))
                    {
                        deliveryId = request.MessageId;
                        result = await pushService.SendAsync(deliveryId, zalvazoPush.Text, cancellationToken);
                    }
                    else
                    {
                        // Derived from the source message id, so every push answering the same
                        // source message uses the same delivery id.
                        deliveryId = StableDeliveryId(sourceMessageId);
                        result = await pushService.SendCodexReplyAsync(
                            deliveryId,
                            sourceMessageId,
                            zalvazoPush.Text,
                            cancellationToken);
                        if (result.Accepted)
                        {
                            // Only an accepted send marks the source message relayed; a rejected
                            // send leaves the relay record as it was.
                            await inboxRelayStore.MarkRelayedBySourceMessageIdAsync(
                                sourceMessageId,
                                cancellationToken);
                        }
                    }

                    return result.Accepted
                        ? IpcResponse.Ok(
                            request.MessageId,
                            "push.accepted",
                            new PushTextResult(deliveryId, DateTimeOffset.UtcNow))
                        : MapSendFailure(request.MessageId, result);
                }

                // After the earlier checks, push.send is the only type left that is handled.
                if (request.Type != "push.send")
                {
                    return IpcResponse.Fail(request.MessageId, "INVALID_REQUEST", $"Unsupported tool message: {request.Type}");
                }

                var payload = JsonSerializer.Deserialize<PushTextRequest>(request.Payload, IpcJson.Options);
                if (payload is null || string.IsNullOrWhiteSpace(payload.Text))
                {
                    return IpcResponse.Fail(request.MessageId, "INVALID_REQUEST", "Push text is required.");
                }

                // The request's message id doubles as the delivery id, and the same id is returned
                // in the accepted result.
                var sendResult = await pushService.SendAsync(request.MessageId, payload.Text, cancellationToken);
                return sendResult.Accepted
                    ? IpcResponse.Ok(request.MessageId, "push.accepted", new PushTextResult(request.MessageId, DateTimeOffset.UtcNow))
                    : MapSendFailure(request.MessageId, sendResult);
            });

            // Built only when the adapter service exists, so the adapter pipe is not served
            // otherwise.
            NamedPipeJsonServer? desktopAdapterServer = desktopAdapterService is null
                ? null
                : new NamedPipeJsonServer(IpcConstants.CodexAdapterPipeName, async (request, cancellationToken) =>
            {
                if (desktopAdapterService is null)
                {
                    return IpcResponse.Fail(request.MessageId, "HOST_NOT_READY", "Codex 桌面适配器尚未启用。");
                }

                switch (request.Type)
                {
                    case "adapter.pull":
                    {
                        var payload = JsonSerializer.Deserialize<AdapterSessionRequest>(request.Payload, IpcJson.Options);
                        if (payload is null || string.IsNullOrWhiteSpace(payload.SessionId))
                        {
                            return IpcResponse.Fail(request.MessageId, "ADAPTER_SESSION_REQUIRED", "Codex 会话标识不能为空。");
                        }

                        // A null message means nothing is waiting; the caller still gets an OK
                        // response whose fields are all null.
                        var message = await desktopAdapterService.PullAsync(payload.SessionId, cancellationToken);
                        var result = message is null
                            ? new AdapterMessageResult(null, null, null, null)
                            : new AdapterMessageResult(message.DeliveryId, message.SourceMessageId, message.Text, message.ReceivedAt);
                        return IpcResponse.Ok(request.MessageId, "adapter.message", result);
                    }
                    case "adapter.submitted":
                    {
                        var payload = JsonSerializer.Deserialize<AdapterSubmissionRequest>(request.Payload, IpcJson.Options);
                        if (payload is null || string.IsNullOrWhiteSpace(payload.SessionId) || string.IsNullOrWhiteSpace(payload.DeliveryId))
                        {
                            return IpcResponse.Fail(request.MessageId, "INVALID_REQUEST", "提交确认缺少会话或投递标识。");
                        }

                        // A false result from the service becomes ADAPTER_DELIVERY_NOT_FOUND.
                        return await desktopAdapterService.MarkSubmittedAsync(payload.SessionId, payload.DeliveryId, cancellationToken)
                            ? IpcResponse.Ok(request.MessageId, "adapter.result", new AdapterOperationResult(true, "submitted", payload.DeliveryId, null))
                            : IpcResponse.Fail(request.MessageId, "ADAPTER_DELIVERY_NOT_FOUND", "投递记录不存在或状态已变化。");
                    }
                    case "adapter.released":
                    {
                        var payload = JsonSerializer.Deserialize<AdapterReleaseRequest>(request.Payload, IpcJson.Options);
                        if (payload is null || string.IsNullOrWhiteSpace(payload.SessionId) ||
                            string.IsNullOrWhiteSpace(payload.DeliveryId) || string.IsNullOrWhiteSpace(payload.Reason))
                        {
                            return IpcResponse.Fail(request.MessageId, "INVALID_REQUEST", "释放请求缺少必要字段。");
                        }

                        // A false result means the delivery could not be released, reported with
                        // the message that only messages not yet submitted to Codex can be
                        // released.
                        return await desktopAdapterService.ReleaseAsync(
                            payload.SessionId, payload.DeliveryId, payload.Reason, cancellationToken)
                            ? IpcResponse.Ok(request.MessageId, "adapter.result", new AdapterOperationResult(true, "released", payload.DeliveryId, null))
                            : IpcResponse.Fail(request.MessageId, "ADAPTER_DELIVERY_NOT_FOUND", "只能释放尚未提交给 Codex 的消息。");
                    }
                    case "adapter.reply":
                    {
                        var payload = JsonSerializer.Deserialize<AdapterReplyRequest>(request.Payload, IpcJson.Options);
                        if (payload is null || string.IsNullOrWhiteSpace(payload.SessionId) || string.IsNullOrWhiteSpace(payload.Text))
                        {
                            return IpcResponse.Fail(request.MessageId, "INVALID_REQUEST", "Codex 最终回复缺少会话或正文。");
                        }

                        var result = await desktopAdapterService.CompleteReplyAsync(payload.SessionId, payload.Text, cancellationToken);
                        // A refused reply maps state "not_expected" to ADAPTER_REPLY_NOT_EXPECTED
                        // and every other state to CLAWBOT_SEND_FAILED, with a default detail when
                        // none is given.
                        return result.Accepted
                            ? IpcResponse.Ok(request.MessageId, "adapter.result", new AdapterOperationResult(true, result.State, result.DeliveryId, result.Detail))
                            : IpcResponse.Fail(request.MessageId, result.State == "not_expected" ? "ADAPTER_REPLY_NOT_EXPECTED" : "CLAWBOT_SEND_FAILED", result.Detail ?? "Codex 回复处理失败。");
                    }
                    default:
                        return IpcResponse.Fail(request.MessageId, "INVALID_REQUEST", $"Unsupported Codex adapter message: {request.Type}");
                }
            });

            Console.WriteLine($"WechatGateway.Host {version} started.");
            try
            {
                // Task.WhenAll waits for every task, so one that faults or ends early does not
                // stop the others; its exception only surfaces after the rest finish, normally
                // after shutdown is cancelled.
                var services = new List<Task> { controlServer.RunAsync(shutdown.Token), toolServer.RunAsync(shutdown.Token), receiverService.RunAsync(shutdown.Token) };
                if (parentProcessId is { } boundParentProcessId)
                {
                    // The parent watcher is added only when a parent id was supplied, and it
                    // cancels shutdown when that process exits.
                    services.Add(WatchParentProcessAsync(boundParentProcessId, shutdown));
                }

                if (codexBridgeService is not null)
                {
                    services.Add(codexBridgeService.RunAsync(shutdown.Token));
                }

                // Both checks hold together because the server is built exactly when the service
                // is.
                if (desktopAdapterService is not null && desktopAdapterServer is not null)
                {
                    services.Add(desktopAdapterService.RunAsync(shutdown.Token));
                    services.Add(desktopAdapterServer.RunAsync(shutdown.Token));
                }

                await Task.WhenAll(services);
            }
            finally
            {
                try
                {
                    // A fresh three-second token is needed because the shutdown token is normally
                    // already cancelled by the time this runs.
                    using var completeTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                    await gatewayRunStore.CompleteAsync(
                        gatewayRun.RunId,
                        "clean_exit",
                        completeTimeout.Token);
                }
                catch (Exception exception)
                {
                    // A failure is logged but not rethrown, so the semaphore below is still
                    // released.
                    diagnosticLog.WriteError("GatewayHost", "run.complete", exception);
                }

                singleInstance.Release();
            }

            return 0;
        }
        finally
        {
            // Disposed last, after every task that could cancel it has finished or been abandoned.
            shutdown.Dispose();
        }
    }

    /// <summary>
    /// Case-insensitive match on "1", "true" or "yes" with no trimming; null, "on", "0" and " 1"
    /// are all false.
    /// </summary>
    internal static bool IsEnabled(string? value) =>
        string.Equals(value, "1", StringComparison.OrdinalIgnoreCase)
        || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
        || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Takes the value after the first "--parent-pid" flag. NumberStyles.None rejects signs, spaces
    /// and separators, so "1234" gives 1234 while "+1234", "-5" and " 12" give null. Zero, a
    /// missing value and this process's own id give null too.
    /// </summary>
    internal static int? ReadParentProcessId(string[] arguments)
    {
        var flagIndex = Array.FindIndex(
            arguments,
            argument => string.Equals(argument, "--parent-pid", StringComparison.OrdinalIgnoreCase));
        return flagIndex >= 0
            && flagIndex + 1 < arguments.Length
            && int.TryParse(
                arguments[flagIndex + 1],
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out var processId)
            && processId > 0
            && processId != Environment.ProcessId
                ? processId
                : null;
    }

    /// <summary>
    /// Completes when the parent exits or shutdown is cancelled. An ArgumentException from
    /// GetProcessById means no such process is running, so the host shuts down at once.
    /// InvalidOperationException and Win32Exception end the watcher quietly and leave the host
    /// running.
    /// </summary>
    internal static async Task WatchParentProcessAsync(
        int parentProcessId,
        CancellationTokenSource shutdown)
    {
        try
        {
            using var parentProcess = Process.GetProcessById(parentProcessId);
            await parentProcess.WaitForExitAsync(shutdown.Token);
            if (!shutdown.IsCancellationRequested)
            {
                await shutdown.CancelAsync();
            }
        }
        catch (ArgumentException)
        {
            if (!shutdown.IsCancellationRequested)
            {
                await shutdown.CancelAsync();
            }
        }
        catch (OperationCanceledException) when (shutdown.IsCancellationRequested)
        {
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
        }
    }

    /// <summary>
    /// Maps push-service error codes to IPC codes: "INVALID_TEXT" and "INVALID_REQUEST_ID" both
    /// become "INVALID_REQUEST", "NOT_BOUND" becomes "CLAWBOT_NOT_BOUND", and any unknown or null
    /// code becomes "CLAWBOT_SEND_FAILED". A missing message gets a default text.
    /// </summary>
    internal static IpcResponse MapSendFailure(string requestId, ClawBotSendResult result)
    {
        var errorCode = result.ErrorCode switch
        {
            "NOT_BOUND" => "CLAWBOT_NOT_BOUND",
            "CONTEXT_REQUIRED" => "CLAWBOT_CONTEXT_REQUIRED",
            "SESSION_EXPIRED" => "CLAWBOT_SESSION_EXPIRED",
            "DELIVERY_UNKNOWN" => "CLAWBOT_DELIVERY_UNKNOWN",
            "REQUEST_ID_CONFLICT" => "REQUEST_ID_CONFLICT",
            "INVALID_REQUEST_ID" => "INVALID_REQUEST",
            "INVALID_TEXT" => "INVALID_REQUEST",
            "MESSAGE_TOO_LARGE" => "MESSAGE_TOO_LARGE",
            _ => "CLAWBOT_SEND_FAILED"
        };

        return IpcResponse.Fail(requestId, errorCode, result.ErrorMessage ?? "ClawBot rejected the message.");
    }

    /// <summary>
    /// SHA-256 of the UTF-8 bytes, written as uppercase hex, keeping the first 32 characters (128
    /// bits) after the "codex." prefix, so the id is always 38 characters long. The byte copy of
    /// the source id is zeroed even if hashing throws.
    /// </summary>
    internal static string StableDeliveryId(string sourceMessageId)
    {
        var sourceBytes = Encoding.UTF8.GetBytes(sourceMessageId);
        try
        {
            var digest = Convert.ToHexString(SHA256.HashData(sourceBytes));
            return $"codex.{digest[..32]}";
        }
        finally
        {
            CryptographicOperations.ZeroMemory(sourceBytes);
        }
    }

    /// <summary>
    /// Precedence: the WECHAT_GATEWAY_CODEX_CWD variable, then the stored binding's directory, then
    /// the user profile folder. The first two go through Path.GetFullPath, so relative values
    /// resolve against the current directory; the profile path is returned as the system gives it.
    /// </summary>
    internal static string ResolveCodexWorkingDirectory(StoredCodexBinding? storedBinding)
    {
        var configured = Environment.GetEnvironmentVariable("WECHAT_GATEWAY_CODEX_CWD");
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return Path.GetFullPath(configured);
        }

        if (!string.IsNullOrWhiteSpace(storedBinding?.WorkingDirectory))
        {
            return Path.GetFullPath(storedBinding.WorkingDirectory);
        }

        return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    }
}
