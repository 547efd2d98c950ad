// Stand-in for the iLink (WeChat ClawBot) bot server, used for local runs and tests: the bot API
// (QR binding, notifystart/stop, getupdates, sendmessage) with real bookkeeping, plus /control/*
// calls that play the WeChat user. One lock guards all state; long polls wake on every change.
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WechatGateway.IlinkStub;

internal sealed class IlinkServer(string baseUrl, TimeSpan longPoll)
{
    private sealed class Qr
    {
        public required string Code;
        public required List<string> LocalTokens;
        public string Status = "wait", LastReported = "wait";
        public string? RequiredCode, User;
        public bool CodeOk;
        public int WrongCodes;
        public Bot? Bot;
    }

    private sealed class Bot
    {
        public required string Id, Token, UserId;
        public bool Polling, Expired;
        public long Seq;
        public readonly List<(long Seq, JsonObject Msg)> Inbox = [];
        public readonly Dictionary<string, string> ContextUsers = []; // context token -> user id
        public readonly HashSet<string> ClientIds = [];
    }

    private sealed record Sent(string To, string Text, string Context);

    private static readonly HashSet<string> Terminal = ["confirmed", "binded_redirect", "expired", "verify_code_blocked"];

    private readonly object _gate = new();
    private readonly List<Qr> _qrs = [];
    private readonly List<Bot> _bots = [];
    private readonly List<Sent> _sent = [];
    private TaskCompletionSource _changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private long _nextMessageId = (1L << 60) + RandomNumberGenerator.GetInt32(int.MaxValue); // > 2^53 on purpose

    public async Task<(int Status, JsonNode Body)> HandleAsync(
        string method, string path, NameValueCollection query, NameValueCollection headers, string text)
    {
        var body = new JsonObject();
        if (method == "POST" && text.Trim().Length > 0)
        {
            try
            {
                body = JsonNode.Parse(text) as JsonObject ?? throw new JsonException();
            }
            catch (JsonException)
            {
                return path.StartsWith("/control/") ? Fail(400, "body must be a JSON object") : (200, Err(-1, "body must be a JSON object"));
            }
        }

        Bot? bot = null;
        return (method, path) switch
        {
            ("POST", "/ilink/bot/get_bot_qrcode") => (200, Check(headers, body, false, out _) ?? GetQrcode(query, body)),
            ("GET", "/ilink/bot/get_qrcode_status") => (200, await QrStatusAsync(query)),
            ("POST", "/ilink/bot/msg/notifystart") => (200, Check(headers, body, true, out bot) ?? SetPolling(bot!, true)),
            ("POST", "/ilink/bot/msg/notifystop") => (200, Check(headers, body, true, out bot) ?? SetPolling(bot!, false)),
            ("POST", "/ilink/bot/getupdates") => (200, Check(headers, body, true, out bot) ?? await GetUpdatesAsync(bot!, body)),
            ("POST", "/ilink/bot/sendmessage") => (200, Check(headers, body, true, out bot) ?? SendMessage(bot!, body)),
            ("POST", "/control/scan") => ControlQr(body, (qr, _) => SetStatus(qr, qr.Status == "wait" ? "scaned" : qr.Status)),
            ("POST", "/control/confirm") => ControlQr(body, Confirm),
            ("POST", "/control/require_code") => ControlQr(body, RequireCode),
            ("POST", "/control/expire_qr") => ControlQr(body, (qr, _) => SetStatus(qr, "expired")),
            ("POST", "/control/expire_session") => ExpireSession(),
            ("POST", "/control/inbound") => Inbound(body),
            ("GET", "/control/sent") => (200, new JsonObject { ["messages"] = ListSent() }),
            ("GET", "/control/state") => (200, State()),
            _ => Fail(404, $"no route {method} {path}"),
        };
    }

    private JsonObject? Check(NameValueCollection headers, JsonObject body, bool needBot, out Bot? bot)
    {
        bot = null;
        if (headers["AuthorizationType"] != "ilink_bot_token")
        {
            return Err(-1, "AuthorizationType header must be ilink_bot_token");
        }

        if (!IsUin(headers["X-WECHAT-UIN"]))
        {
            return Err(-1, "X-WECHAT-UIN header must be base64 of a decimal uint32");
        }

        if (body["base_info"] is not JsonObject info || Str(info["channel_version"]) is null)
        {
            return Err(-1, "base_info.channel_version missing");
        }

        if (!needBot)
        {
            return null;
        }

        var auth = headers["Authorization"];
        var token = auth is not null && auth.StartsWith("Bearer ", StringComparison.Ordinal) ? auth[7..].Trim() : null;
        lock (_gate)
        {
            bot = _bots.Find(b => b.Token == token);
            if (bot is null)
            {
                return Err(-1, "unknown bot token");
            }

            return bot.Expired ? Err(-14, "session expired") : null;
        }
    }

    private JsonObject GetQrcode(NameValueCollection query, JsonObject body)
    {
        if (query["bot_type"] != "3")
        {
            return Err(-1, "bot_type must be 3");
        }

        var tokens = body["local_token_list"] is JsonArray list ? list.Select(Str).OfType<string>().ToList() : [];
        var qr = new Qr { Code = NewId("qr-", 16), LocalTokens = tokens };
        lock (_gate)
        {
            _qrs.Add(qr);
            Changed();
        }

        return new JsonObject { ["ret"] = 0, ["qrcode"] = qr.Code, ["qrcode_img_content"] = $"{baseUrl}qr/{qr.Code}" };
    }

    private async Task<JsonObject> QrStatusAsync(NameValueCollection query)
    {
        var code = query["qrcode"];
        var verify = query["verify_code"];
        Qr? qr;
        bool answerNow = false;
        lock (_gate)
        {
            qr = _qrs.Find(q => q.Code == code);
            if (qr is null)
            {
                return Err(-1, "unknown qrcode");
            }

            if (!string.IsNullOrEmpty(verify) && qr.Status == "need_verifycode" && !qr.CodeOk)
            {
                answerNow = true; // the code was judged: tell the caller at once
                if (verify == qr.RequiredCode)
                {
                    qr.CodeOk = true;
                    if (qr.User is { } user)
                    {
                        Issue(qr, user);
                    }
                    else
                    {
                        qr.Status = "scaned";
                    }
                }
                else if (++qr.WrongCodes >= 3)
                {
                    qr.Status = "verify_code_blocked";
                }

                Changed();
            }
        }

        return await WaitAsync(
            () => answerNow || qr.Status != qr.LastReported || Terminal.Contains(qr.Status) ? Report(qr) : null,
            () => Report(qr));
    }

    private JsonObject Report(Qr qr)
    {
        qr.LastReported = qr.Status;
        var o = new JsonObject { ["ret"] = 0, ["status"] = qr.Status };
        if (qr.Status == "confirmed" && qr.Bot is { } b)
        {
            o["bot_token"] = b.Token;
            o["ilink_bot_id"] = b.Id;
            o["baseurl"] = baseUrl;
            o["ilink_user_id"] = b.UserId;
        }
        else if (qr.Status == "binded_redirect")
        {
            o["ilink_user_id"] = qr.User;
        }

        return o;
    }

    private JsonObject SetPolling(Bot bot, bool polling)
    {
        lock (_gate)
        {
            bot.Polling = polling;
            Changed();
        }

        return new JsonObject { ["ret"] = 0 };
    }

    private async Task<JsonObject> GetUpdatesAsync(Bot bot, JsonObject body)
    {
        long after = ReadCursor(Str(body["get_updates_buf"]), bot.Id);
        return await WaitAsync(
            () => bot.Expired ? Err(-14, "session expired") : bot.Inbox.Exists(m => m.Seq > after) ? Batch(bot, after) : null,
            () => Batch(bot, after));
    }

    private JsonObject Batch(Bot bot, long after)
    {
        var msgs = new JsonArray();
        long last = after;
        foreach (var (seq, msg) in bot.Inbox.Where(m => m.Seq > after))
        {
            msgs.Add(msg.DeepClone());
            last = seq;
        }

        var cursor = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{bot.Id}|{last}"));
        return new JsonObject { ["ret"] = 0, ["msgs"] = msgs, ["get_updates_buf"] = cursor, ["longpolling_timeout_ms"] = (long)longPoll.TotalMilliseconds };
    }

    private static long ReadCursor(string? cursor, string botId)
    {
        try
        {
            var parts = Encoding.UTF8.GetString(Convert.FromBase64String(cursor ?? "")).Split('|');
            return parts.Length == 2 && parts[0] == botId && long.TryParse(parts[1], out var seq) ? seq : 0;
        }
        catch (FormatException)
        {
            return 0; // "" or foreign: start from the beginning
        }
    }

    private JsonObject SendMessage(Bot bot, JsonObject body)
    {
        if (body["msg"] is not JsonObject msg)
        {
            return Err(-1, "msg missing");
        }

        var to = Str(msg["to_user_id"]);
        var clientId = Str(msg["client_id"]);
        var context = Str(msg["context_token"]);
        var text = msg["item_list"] is JsonArray items
            ? items.OfType<JsonObject>().Where(i => Num(i["type"]) == 1).Select(i => Str(i["text_item"]?["text"])).FirstOrDefault(t => t is not null)
            : null;
        if (string.IsNullOrEmpty(to) || string.IsNullOrEmpty(clientId))
        {
            return Err(-1, "to_user_id and client_id are required");
        }

        if (Num(msg["message_type"]) != 2 || Num(msg["message_state"]) != 2)
        {
            return Err(-1, "message_type and message_state must be 2");
        }

        if (text is null)
        {
            return Err(-1, "no text item");
        }

        lock (_gate)
        {
            if (bot.ClientIds.Contains(clientId))
            {
                return new JsonObject { ["ret"] = 0 }; // a retry: already recorded
            }

            if (context is null || !bot.ContextUsers.TryGetValue(context, out var owner) || owner != to)
            {
                return Err(-2, "context_token unknown for this user");
            }

            bot.ClientIds.Add(clientId);
            _sent.Add(new Sent(to, text, context));
            Changed();
        }

        return new JsonObject { ["ret"] = 0 };
    }

    private (int, JsonNode) ControlQr(JsonObject body, Func<Qr, JsonObject, string?> act)
    {
        lock (_gate)
        {
            var qr = _qrs.LastOrDefault();
            if (qr is null)
            {
                return Fail(404, "no such QR session");
            }

            if (Terminal.Contains(qr.Status))
            {
                return Fail(400, $"QR session is already {qr.Status}");
            }

            var error = act(qr, body);
            if (error is not null)
            {
                return Fail(400, error);
            }

            Changed();
            return (200, new JsonObject());
        }
    }

    private static string? SetStatus(Qr qr, string status)
    {
        qr.Status = status;
        return null;
    }

    private string? Confirm(Qr qr, JsonObject body)
    {
        var user = Str(body["user_id"]);
        if (string.IsNullOrEmpty(user))
        {
            return "user_id is required";
        }

        qr.User = user;
        if (_bots.Exists(b => b.UserId == user && !b.Expired && qr.LocalTokens.Contains(b.Token)))
        {
            qr.Status = "binded_redirect";
        }
        else if (qr.RequiredCode is not null && !qr.CodeOk)
        {
            qr.Status = "need_verifycode";
        }
        else
        {
            Issue(qr, user);
        }

        return null;
    }

    private static string? RequireCode(Qr qr, JsonObject body)
    {
        var code = Str(body["code"]);
        if (string.IsNullOrEmpty(code))
        {
            return "code is required";
        }

        (qr.RequiredCode, qr.CodeOk, qr.WrongCodes, qr.Status) = (code, false, 0, "need_verifycode");
        return null;
    }

    private void Issue(Qr qr, string user)
    {
        qr.Bot = new Bot { Id = NewId("bot-", 6) + "@im.bot", Token = NewId("", 24), UserId = user };
        _bots.Add(qr.Bot);
        qr.Status = "confirmed";
    }

    private (int, JsonNode) ExpireSession()
    {
        lock (_gate)
        {
            var bot = _bots.LastOrDefault();
            if (bot is null)
            {
                return Fail(404, "no bot yet");
            }

            bot.Expired = true;
            Changed();
            return (200, new JsonObject());
        }
    }

    private (int, JsonNode) Inbound(JsonObject body)
    {
        var user = Str(body["user_id"]);
        var text = Str(body["text"]);
        if (string.IsNullOrEmpty(user) || text is null)
        {
            return Fail(400, "user_id and text are required");
        }

        lock (_gate)
        {
            var bot = _bots.FindLast(b => b.UserId == user && !b.Expired);
            if (bot is null)
            {
                return Fail(404, $"no live bot bound to {user}");
            }

            var context = NewId("ctx-", 16); // rotated per message; earlier ones stay valid for replies
            bot.ContextUsers[context] = user;
            var messageId = _nextMessageId++;
            var msg = new JsonObject
            {
                ["message_id"] = messageId,
                ["from_user_id"] = user,
                ["to_user_id"] = bot.Id,
                ["create_time_ms"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                ["message_type"] = 1,
                ["item_list"] = new JsonArray(new JsonObject { ["type"] = 1, ["text_item"] = new JsonObject { ["text"] = text } }),
                ["context_token"] = context,
            };
            bot.Inbox.Add((++bot.Seq, msg));
            Changed();
            return (200, new JsonObject { ["message_id"] = messageId.ToString(CultureInfo.InvariantCulture) });
        }
    }

    private JsonArray ListSent()
    {
        lock (_gate)
        {
            return new JsonArray(_sent.Select(s => (JsonNode)new JsonObject
            {
                ["to_user_id"] = s.To, ["text"] = s.Text, ["context_token"] = s.Context,
            }).ToArray());
        }
    }

    private JsonObject State()
    {
        lock (_gate)
        {
            return new JsonObject
            {
                ["bots"] = new JsonArray(_bots.Select(b => (JsonNode)new JsonObject { ["user_id"] = b.UserId, ["polling"] = b.Polling }).ToArray()),
            };
        }
    }

    // Under the lock: wake every waiting long poll.
    private void Changed()
    {
        _changed.TrySetResult();
        _changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    // Long poll: `ready` (under the lock) answers or returns null to keep waiting; `timedOut` answers at the end.
    private async Task<JsonObject> WaitAsync(Func<JsonObject?> ready, Func<JsonObject> timedOut)
    {
        var clock = Stopwatch.StartNew();
        while (true)
        {
            Task signal;
            TimeSpan left;
            lock (_gate)
            {
                if (ready() is { } answer)
                {
                    return answer;
                }

                left = longPoll - clock.Elapsed;
                if (left <= TimeSpan.Zero)
                {
                    return timedOut();
                }

                signal = _changed.Task;
            }

            await Task.WhenAny(signal, Task.Delay(left));
        }
    }

    private static bool IsUin(string? header)
    {
        try
        {
            return header is not null && uint.TryParse(Encoding.ASCII.GetString(Convert.FromBase64String(header)), NumberStyles.None, CultureInfo.InvariantCulture, out _);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static string NewId(string prefix, int bytes) => prefix + Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    private static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue(out string? s) ? s : null;

    private static long? Num(JsonNode? n) => n is JsonValue v && v.TryGetValue(out long l) ? l : null;

    private static JsonObject Err(int code, string message) => new() { ["ret"] = code, ["errcode"] = code, ["errmsg"] = message };

    private static (int, JsonNode) Fail(int status, string error) => (status, new JsonObject { ["error"] = error });
}
