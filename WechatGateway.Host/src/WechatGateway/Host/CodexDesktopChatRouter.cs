/*
 * Turns incoming relay text into two-step deliveries to other desktop chat threads. TryHandleAsync
 * tries its command patterns in a fixed order: confirm, cancel, alias tagging, "that chat from
 * before", then four routing forms. It returns null when none apply, so the caller can handle the
 * message some other way. Routing finds a target from a three-digit alias, from the last sent
 * target, or by fuzzy-scoring the thread list, then records a pending delivery with a six-digit
 * confirmation code. Only a later confirm command sends the prompt, wrapped by
 * CreateForwardedPrompt, and alias tagging renames the chosen thread's title to carry its code.
 */
using System.Text;
using System.Text.RegularExpressions;
using WechatGateway.Core;
using WechatGateway.Storage;

namespace WechatGateway.Host;

public sealed class CodexDesktopChatRouter
{
    /// <summary>
    /// How long a pending delivery can be confirmed; the reply texts hard-code the same five
    /// minutes, so change both together.
    /// </summary>
    private static readonly TimeSpan ConfirmationLifetime = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Natural-language form: "give &lt;target&gt; (that) window/chat/task send (instruction):
    /// &lt;prompt&gt;". The lazy target group stops at the first window/chat/task word, and the
    /// colon may be ASCII or full-width.
    /// </summary>
    private static readonly Regex NaturalRoutePattern = new(
        "^给(?<target>.+?)(?:那个)?(?:窗口|聊天|任务)(?:发送|发)(?:指令)?\\s*[:：]\\s*(?<prompt>.+)$",
        RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);
    /// <summary>
    /// Slash form "/发送 target | prompt", where the target cannot contain a pipe and either an ASCII
    /// or a full-width pipe splits it from the prompt.
    /// </summary>
    private static readonly Regex ExplicitRoutePattern = new(
        "^/发送\\s+(?<target>[^|｜]+?)\\s*[|｜]\\s*(?<prompt>.+)$",
        RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);
    /// <summary>
    /// Conversational form "target, ask/let/check/summarize …". The prompt group keeps its leading
    /// verb, so that verb is forwarded as part of the instruction.
    /// </summary>
    private static readonly Regex ConversationalRoutePattern = new(
        "^(?<target>.+?)(?:那个|这个)?[，,]\\s*(?:去)?(?<prompt>(?:问|询问|让|叫|继续|检查|总结|看看|帮).+)$",
        RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches phrases that point back to "that chat/window/task from before", with no target name.
    /// Only the prompt is captured, and the target comes from the last sent delivery.
    /// </summary>
    private static readonly Regex RecentTargetRoutePattern = new(
        "^(?:去)?(?:和|跟)(?:刚才)?那个(?:聊天框|窗口|任务)(?:的\\s*codex)?(?:对接)?[，,：:]?\\s*(?<prompt>.+)$",
        RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Alias tagging "/标记 target | 123" binds exactly three digits to a thread, which is the same
    /// length TryHandleAsync accepts as a numeric target.
    /// </summary>
    private static readonly Regex ExplicitAliasPattern = new(
        "^/标记\\s+(?<target>[^|｜]+?)\\s*[|｜]\\s*(?<code>\\d{3})$",
        RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// The loosest route: any 2–80 characters without a colon or newline, then a colon. It is tried
    /// last, and a miss on the thread list returns null, so ordinary chat text that contains a
    /// colon is not treated as a failed command.
    /// </summary>
    private static readonly Regex ColonRoutePattern = new(
        "^(?<target>[^:：\\r\\n]{2,80})\\s*[:：]\\s*(?<prompt>.+)$",
        RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);
    /// <summary>
    /// Confirm and cancel both take exactly six digits, the length of the codes the store issues.
    /// </summary>
    private static readonly Regex ConfirmPattern = new(
        "^/确认\\s+(?<code>\\d{6})$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex CancelPattern = new(
        "^/取消\\s+(?<code>\\d{6})$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private readonly ICodexDesktopChatClient _desktopClient;
    /// <summary>
    /// Pending deliveries are looked up by sender hash plus six-digit code. The alias store maps
    /// three-digit codes to a thread id and host id.
    /// </summary>
    private readonly CodexTargetRouteStore _store;
    private readonly CodexThreadAliasStore _aliases;

    public CodexDesktopChatRouter(
        ICodexDesktopChatClient client,
        CodexTargetRouteStore store,
        CodexThreadAliasStore aliases)
    {
        _desktopClient = client;
        _store = store;
        _aliases = aliases;
    }

    /// <summary>
    /// Returns a reply text, or null when the message is not a routing command. The checks run in
    /// order: confirm and cancel come before any routing pattern, so "/确认 123456" is never parsed
    /// as a target with a prompt.
    /// </summary>
    public async Task<string?> TryHandleAsync(
        InboxRelayMessage message,
        string? callerThreadId,
        CancellationToken cancellationToken = default)
    {
        var text = message.Text.Trim();
        var confirm = ConfirmPattern.Match(text);
        if (confirm.Success)
        {
            return await ConfirmAsync(
                message.SenderIdHash,
                confirm.Groups["code"].Value,
                callerThreadId,
                cancellationToken);
        }

        var cancel = CancelPattern.Match(text);
        if (cancel.Success)
        {
            var cancelled = await _store.CancelAsync(
                message.SenderIdHash,
                cancel.Groups["code"].Value,
                cancellationToken);
            return cancelled
                ? "已取消这次投递。"
                : "没有找到可取消的投递，可能已过期或已处理。";
        }

        var aliasMatch = ExplicitAliasPattern.Match(text);
        if (aliasMatch.Success)
        {
            return await AssignAliasAsync(
                CleanTargetText(aliasMatch.Groups["target"].Value),
                aliasMatch.Groups["code"].Value,
                callerThreadId,
                cancellationToken);
        }

        var recentTargetMatch = RecentTargetRoutePattern.Match(text);
        if (recentTargetMatch.Success)
        {
            return await PrepareRecentTargetAsync(
                message,
                recentTargetMatch.Groups["prompt"].Value.Trim(),
                callerThreadId,
                cancellationToken);
        }

        var match = NaturalRoutePattern.Match(text);
        // Once one pattern succeeds the later ones are skipped. The first successful match decides
        // target and prompt even when a looser pattern would split the text differently.
        if (!match.Success) match = ExplicitRoutePattern.Match(text);
        if (!match.Success) match = ConversationalRoutePattern.Match(text);
        var isColonRoute = false;
        if (!match.Success)
        {
            match = ColonRoutePattern.Match(text);
            isColonRoute = match.Success;
        }
        if (!match.Success) return null;

        // This check runs after pattern matching, because the thread list and titles can only be
        // reached through the connected caller thread.
        if (string.IsNullOrWhiteSpace(callerThreadId))
        {
            return "zalvaZoLink 尚未连接 Codex 聊天，暂时不能查找目标聊天。";
        }

        var targetText = match.Groups["target"].Value.Trim();
        var prompt = match.Groups["prompt"].Value.Trim();

        if (targetText.Length < 2 || string.IsNullOrWhiteSpace(prompt))
        {
            return "格式不完整。请发送：给聊天名称那个窗口发送指令：具体内容";
        }

        // Numeric shortcode → look up from db, skip scanning entirely
        if (targetText.Length == 3 && targetText.All(char.IsAsciiDigit))
        {
            // A colon route such as "042:run tests" gives target "042". The stored title is shown
            // in the reply instead of being looked up again, and the unknown thread fields are
            // left null or zero.
            var cached = await _aliases.GetByCodeAsync(targetText, cancellationToken);
            if (cached is null)
                return $"编号 [{targetText}] 尚未标记任何聊天。请先发送：把聊天名称标记为 {targetText}";
            return await CreatePendingResponseAsync(message,
                new CodexDesktopThread(cached.ThreadId, cached.HostId, cached.LastTitle,
                    null, null, null, 0, null, null),
                prompt, cancellationToken);
        }

        // The listing goes through the caller's thread. FindCandidates then drops the caller
        // itself, relay threads and internal-command titles before scoring.
        var threads = await _desktopClient.ListThreadsAsync(callerThreadId, cancellationToken);
        var candidates = FindCandidates(threads, callerThreadId, targetText);
        if (candidates.Count == 0)
        {
            return isColonRoute
                ? null
                : $"没有找到与“{targetText}”匹配的 Codex 聊天。请使用侧边栏中可见的聊天名称重试。";
        }
        // When the top two scores are within 100, up to three threads scoring at least top minus
        // 100 are offered. With scores 1000, 920 and 850, the first two are offered and 850 falls
        // outside the window.
        if (HasAmbiguousTopMatch(candidates))
        {
            var choices = candidates
                .Where(item => item.Score >= candidates[0].Score - 100)
                .Take(3)
                .Select(item => item.Thread)
                .ToArray();
            return await CreateCandidateResponsesAsync(message, choices, prompt, cancellationToken);
        }

        return await CreatePendingResponseAsync(
            message,
            candidates[0].Thread,
            prompt,
            cancellationToken);
    }

    /// <summary>
    /// Binds a three-digit code to the single best-matching thread. It first strips the visible
    /// code from any other thread that held this code, then writes the new title. The alias is
    /// saved only after the title change succeeds, so a failed rename leaves the stored mapping
    /// untouched.
    /// </summary>
    public async Task<string> AssignAliasAsync(
        string targetText,
        string shortCode,
        string? callerThreadId,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(callerThreadId))
        {
            return "zalvaZoLink 尚未连接 Codex 聊天，暂时不能标记聊天。";
        }

        var threads = await _desktopClient.ListThreadsAsync(callerThreadId, cancellationToken);
        var candidates = FindCandidates(threads, callerThreadId, targetText);
        if (candidates.Count == 0)
        {
            return $"没有找到与“{targetText}”匹配的 Codex 聊天，编号 [{shortCode}] 尚未保存。";
        }
        if (HasAmbiguousTopMatch(candidates))
        {
            var choices = string.Join("、", candidates
                .Take(3)
                .Select(item => $"《{item.Thread.Title}》"));
            return $"找到多个接近的聊天：{choices}。请补充更完整的名称后再标记 [{shortCode}]。";
        }

        var target = candidates[0].Thread;
        var existing = await _aliases.GetByCodeAsync(shortCode, cancellationToken);
        // Reassigning a code that points at another thread or host takes the old owner's " 编号：NNN"
        // suffix off first, so two titles never show the same code.
        if (existing is not null
            && (!string.Equals(existing.ThreadId, target.Id, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(existing.HostId, target.HostId, StringComparison.OrdinalIgnoreCase)))
        {
            if (!LooksLikeInternalTitle(existing.LastTitle))
            {
                var previousTitle = RemoveVisibleCode(existing.LastTitle);
                // The old title is rewritten only if stripping actually changed it, which avoids a
                // needless rename call.
                if (!string.Equals(previousTitle, existing.LastTitle, StringComparison.Ordinal))
                {
                    await _desktopClient.SetTitleAsync(
                        callerThreadId,
                        new CodexDesktopThread(existing.ThreadId, existing.HostId,
                            existing.LastTitle, null, null, null, 0L, null, null),
                        previousTitle,
                        cancellationToken);
                }
            }
        }

        // RemoveVisibleCode runs first so retagging "Build 编号：042" as 077 gives "Build 编号：077"
        // rather than stacking two suffixes.
        var visibleTitle = RemoveVisibleCode(target.Title) + " 编号：" + shortCode;
        var update = await _desktopClient.SetTitleAsync(
            callerThreadId, target, visibleTitle, cancellationToken);
        if (!update.Success)
        {
            return $"已找到《{target.Title}》，但暂时无法修改聊天标题；编号 [{shortCode}] 未保存，请稍后重试。";
        }

        await _aliases.AssignAsync(
            shortCode,
            target.Id,
            target.HostId,
            visibleTitle,
            cancellationToken,
            replaceCodeOwner: true);
        return $"已将聊天标题改为《{visibleTitle}》。以后可发送：{shortCode}:具体指令";
    }

    /// <summary>
    /// Creates one pending delivery per candidate, each with its own confirmation code, so the user
    /// picks a target by confirming that code.
    /// </summary>
    private async Task<string> CreateCandidateResponsesAsync(
        InboxRelayMessage message,
        IReadOnlyList<CodexDesktopThread> candidates,
        string prompt,
        CancellationToken cancellationToken)
    {
        var lines = new List<string>(capacity: 4)
        {
            "找到多个接近的聊天，请确认要投递到哪一个："
        };
        for (var index = 0; index < candidates.Count; index++)
        {
            var target = candidates[index];
            // Only the first call sets the replace flag, so the later candidates in the same reply
            // are created without it.
            var pending = await _store.CreateAsync(
                message.SenderIdHash,
                message.SourceMessageId,
                target.Id,
                target.HostId,
                target.Title,
                prompt,
                ConfirmationLifetime,
                cancellationToken,
                index == 0);
            lines.Add($"{index + 1}. 《{target.Title}》— /确认 {pending.ConfirmationCode}");
        }
        lines.Add("以上确认码 5 分钟内有效；取消可回复对应的 /取消 六位码。");
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Candidates are sorted by score, with the more recently updated thread first on ties. A zero
    /// score means no match and is dropped.
    /// </summary>
    private static List<(CodexDesktopThread Thread, int Score)> FindCandidates(
        IReadOnlyList<CodexDesktopThread> threads,
        string callerThreadId,
        string targetText)
    {
        return threads
            .Where(thread => !string.Equals(thread.Id, callerThreadId, StringComparison.OrdinalIgnoreCase))
            .Where(thread => !IsZalvazoRelayThread(thread.Title))
            .Where(thread => !LooksLikeInternalTitle(thread.Title))
            .Select(thread => (Thread: thread, Score: Score(thread, targetText)))
            .Where(item => item.Score > 0)
            .OrderByDescending(item => item.Score)
            .ThenByDescending(item => item.Thread.UpdatedAt)
            .ToList();
    }

    private static bool HasAmbiguousTopMatch(
        IReadOnlyList<(CodexDesktopThread Thread, int Score)> candidates)
    {
        // Needs at least two candidates. A lone match is never ambiguous, however low it scores.
        return candidates.Count > 1 && candidates[0].Score - candidates[1].Score <= 100;
    }

    private async Task<string> PrepareRecentTargetAsync(
        InboxRelayMessage message,
        string prompt,
        string? callerThreadId,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(callerThreadId))
        {
            return "zalvaZoLink 尚未连接 Codex 聊天，暂时不能查找目标聊天。";
        }
        if (string.IsNullOrWhiteSpace(prompt))
        {
            return "请在“那个聊天框”后面补充要转发的具体指令。";
        }

        // Reads the last delivery that ConfirmAsync marked sent for this sender, so failed or
        // unconfirmed deliveries are never reused as "that chat".
        var recent = await _store.GetMostRecentSentTargetAsync(
            message.SenderIdHash,
            cancellationToken);
        if (recent is null)
        {
            return "还没有最近确认过的目标聊天。请先说：给聊天名称那个窗口发送指令：具体内容";
        }
        return await CreatePendingResponseAsync(
            message,
            new CodexDesktopThread(
                recent.TargetThreadId,
                recent.TargetHostId,
                recent.TargetTitle,
                null, null, null, 0, null, null),
            prompt,
            cancellationToken);
    }

    /// <summary>
    /// Every route ends here. The reply shows the alias code when the target has one and previews
    /// at most 180 characters; a 200-character prompt shows its first 180 and an ellipsis, while
    /// the full prompt is stored.
    /// </summary>
    private async Task<string> CreatePendingResponseAsync(
        InboxRelayMessage message,
        CodexDesktopThread target,
        string prompt,
        CancellationToken cancellationToken)
    {
        var pending = await _store.CreateAsync(
            message.SenderIdHash,
            message.SourceMessageId,
            target.Id,
            target.HostId,
            target.Title,
            prompt,
            ConfirmationLifetime,
            cancellationToken,
            replaceExisting: true);
        var alias = await _aliases.GetByThreadAsync(
            target.Id, target.HostId, cancellationToken);
        var label = alias is not null
            ? $"《{target.Title}》[{alias.ShortCode}]"
            : $"《{target.Title}》";
        var preview = prompt.Length <= 180 ? prompt : prompt[..180] + "……";
        return $"准备投递到{label}\n\n指令：{preview}\n\n5 分钟内回复：/确认 {pending.ConfirmationCode}\n取消请回复：/取消 {pending.ConfirmationCode}";
    }

    /// <summary>
    /// Excludes the relay's own log and entry threads by fixed title fragments, so messages are not
    /// routed back into the relay.
    /// </summary>
    private static bool IsZalvazoRelayThread(string title)
    {
        return title.Contains("zalvaZoLink聊天记录", StringComparison.OrdinalIgnoreCase)
            || title.Contains("zalvaZoLink ClawBot入口", StringComparison.OrdinalIgnoreCase)
            || title.Contains("iBot微信聊天记录", StringComparison.OrdinalIgnoreCase)
            || title.Contains("iBot微信入口", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Titles containing command-tag markup are treated as internal. Such threads are never routed
    /// to, and their titles are never rewritten.
    /// </summary>
    private static bool LooksLikeInternalTitle(string title)
    {
        return title.Contains("<command-", StringComparison.OrdinalIgnoreCase)
            || title.Contains("</command-", StringComparison.OrdinalIgnoreCase);
    }

    private async Task<string> ConfirmAsync(
        string senderIdHash,
        string code,
        string? callerThreadId,
        CancellationToken cancellationToken)
    {
        // The code is checked before the connection, so a wrong code gets the same reply whether
        // or not a caller thread exists.
        var pending = await _store.GetPendingAsync(senderIdHash, code, cancellationToken);
        if (pending is null)
        {
            return "确认码无效或已过期，请重新发送目标聊天和指令。";
        }
        // Returning here without marking the entry keeps it pending, so the same code works again
        // after reconnecting within its lifetime.
        if (string.IsNullOrWhiteSpace(callerThreadId))
        {
            return "zalvaZoLink 尚未连接 Codex，投递没有执行；确认仍可在有效期内重试。";
        }

        var target = new CodexDesktopThread(
            pending.TargetThreadId,
            pending.TargetHostId,
            pending.TargetTitle,
            null,
            null,
            null,
            0,
            null,
            null);
        var result = await _desktopClient.SendMessageAsync(
            callerThreadId,
            target,
            CreateForwardedPrompt(pending.Prompt),
            cancellationToken);
        // Only a successful send is marked sent. That is the record that
        // GetMostRecentSentTargetAsync later reads for the "that chat from before" command.
        if (result.Success)
        {
            await _store.MarkSentAsync(pending.Id, cancellationToken);
            return $"已投递到《{pending.TargetTitle}》。后续处理与审批由该 Codex 聊天负责。";
        }
        // A null error from the client is stored as a fixed fallback code, so a failed entry
        // always carries some reason.
        await _store.MarkFailedAsync(pending.Id, result.Error ?? "CODEX_DESKTOP_SEND_FAILED", cancellationToken);
        return $"未能投递到《{pending.TargetTitle}》：Codex 桌面暂时拒绝了请求。请重新发起投递。";
    }

    /// <summary>
    /// Rules are checked in order and the first hit wins; it is not the highest of them. Title
    /// "api-server-v2" with target "API Server" normalizes to "apiserver", which is not a substring
    /// of "api-server-v2", so it skips to the edit-distance rule; "report" vs "repart" has distance
    /// 1 within tolerance 1 and scores 600 − 40 = 560.
    /// </summary>
    private static int Score(CodexDesktopThread thread, string target)
    {
        var normalizedTarget = Normalize(target);
        var title = Normalize(thread.Title);
        var summary = Normalize(thread.Summary ?? string.Empty);
        var directory = Normalize(thread.WorkingDirectory ?? string.Empty);
        var project = Normalize(thread.ProjectName ?? string.Empty);
        if (normalizedTarget.Length == 0) return 0;
        if (title == normalizedTarget) return 1000;
        if (title.Contains(normalizedTarget, StringComparison.Ordinal)) return 800 + Math.Min(normalizedTarget.Length, 100);
        // The reverse-containment rule needs a title of at least 4 characters, so a very short
        // title is not matched by every longer target.
        if (normalizedTarget.Contains(title, StringComparison.Ordinal) && title.Length >= 4) return 650 + Math.Min(title.Length, 100);
        if (summary.Contains(normalizedTarget, StringComparison.Ordinal)) return 400;
        if (project == normalizedTarget) return 500;
        if (project.Contains(normalizedTarget, StringComparison.Ordinal) && normalizedTarget.Length >= 2) return 450;
        if (project.Length >= 3
            && Math.Abs(project.Length - normalizedTarget.Length) <= 1
            && LevenshteinDistance(project, normalizedTarget) <= 1)
        {
            return 430;
        }
        if (directory.Contains(normalizedTarget, StringComparison.Ordinal)) return 250;
        var distance = LevenshteinDistance(title, normalizedTarget);
        // Tolerance is a quarter of the longer length, clamped to 1–4. Lengths 6 give 1, and
        // lengths of 16 or more give 4.
        var tolerance = Math.Max(
            1,
            Math.Min(4, Math.Max(title.Length, normalizedTarget.Length) / 4));
        return distance <= tolerance ? 600 - distance * 40 : 0;
    }

    /// <summary>
    /// Standard edit distance with two rolling rows. After each row the arrays are swapped, so the
    /// final answer sits in previous, not current. For example, "cat" vs "cut" gives 1.
    /// </summary>
    private static int LevenshteinDistance(string left, string right)
    {
        if (left.Length == 0) return right.Length;
        if (right.Length == 0) return left.Length;
        var previous = Enumerable.Range(0, right.Length + 1).ToArray();
        var current = new int[right.Length + 1];
        for (var i = 1; i <= left.Length; i++)
        {
            current[0] = i;
            for (var j = 1; j <= right.Length; j++)
            {
                var substitution = previous[j - 1] + (left[i - 1] == right[j - 1] ? 0 : 1);
                current[j] = Math.Min(
                    Math.Min(current[j - 1] + 1, previous[j] + 1),
                    substitution);
            }
            (previous, current) = (current, previous);
        }
        return previous[right.Length];
    }

    /// <summary>
    /// The header and trailing instruction wrap every forwarded prompt, so the target session knows
    /// where the prompt came from and to report its final result through push_to_zalvazo.
    /// </summary>
    private static string CreateForwardedPrompt(string prompt)
    {
        return "[zalvaZoLink ClawBot 远程指令]\n"
            + prompt
            + "\n\n处理完成后，请使用 push_to_zalvazo 将面向用户的最终结果发送到微信；\n工具调用过程、命令输出和内部分析无需发送。";
    }

    /// <summary>
    /// Lowercases with the invariant culture and keeps only letters, digits, '-' and '_', so "My
    /// Chat!" becomes "mychat". CJK characters count as letters and are kept.
    /// </summary>
    private static string Normalize(string value)
    {
        var builder = new StringBuilder(value.Length);
        foreach (var raw in value.ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(raw) || raw is '-' or '_')
            {
                builder.Append(raw);
            }
        }
        return builder.ToString();
    }
    /// <summary>
    /// Strips a trailing window/chat/task word, with or without a demonstrative before it, so
    /// "X那个窗口" in an alias command resolves to "X".
    /// </summary>
    private static string CleanTargetText(string value) =>
        Regex.Replace(value.Trim(), "(?:那个|这个)?(?:聊天框|聊天|窗口|任务)$", string.Empty, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).Trim();

    /// <summary>
    /// Removes only a " 编号：NNN" suffix at the end of the title, with either colon form. Code-like
    /// text elsewhere in the title is kept.
    /// </summary>
    private static string RemoveVisibleCode(string title) =>
        Regex.Replace(title.Trim(), "\\s*编号\\s*[:：]\\s*\\d{3}\\s*$", string.Empty, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).Trim();
}
