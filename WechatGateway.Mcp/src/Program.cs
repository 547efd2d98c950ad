/*
 * Runs in one of two modes chosen by the arguments. With `--send <text>` it makes one push request
 * to the gateway over the tool pipe, prints the outcome and exits. Otherwise it runs the stdio
 * tool server until input ends.
 */
using WechatGateway.Ipc;

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        var sendIndex = Array.FindIndex(
            args,
            argument => string.Equals(argument, "--send", StringComparison.OrdinalIgnoreCase));
        if (sendIndex >= 0)
        {
            // The value must be the argument right after `--send`, so a trailing `--send` or a
            // blank value exits with code 2 and sends nothing.
            var text = sendIndex + 1 < args.Length ? args[sendIndex + 1] : null;
            if (string.IsNullOrWhiteSpace(text))
            {
                Console.Error.WriteLine("A non-empty --send value is required.");
                return 2;
            }

            var response = await new NamedPipeJsonClient(IpcConstants.ToolPipeName).SendAsync(
                "zalvazo.push",
                new ZalvazoPushRequest(text),
                timeout: TimeSpan.FromSeconds(60));
            Console.WriteLine($"ok: {response.Success}");
            // Exit code 1 means the gateway reported an error; 0 means no error object came back.
            if (response.Error is not null)
            {
                Console.WriteLine($"{response.Error.Code}: {response.Error.Message}");
                return 1;
            }

            Console.WriteLine($"receipt: {response.Payload}");
            return 0;
        }

        return await ZalvazoMcpServer.RunAsync();
    }
}
