/*
 * Codex is selected when the settings name it (case-insensitively) or when a stored Codex binding
 * exists, which alone suffices.
 */
using WechatGateway.Storage;

namespace WechatGateway.Host;

public static class GatewayWorkbenchConfiguration
{
    public static bool IsCodexSelected(
        GatewayUserSettings settings,
        StoredCodexBinding? storedBinding)
    {
        return string.Equals(
            settings.Workbench,
            "codex",
            StringComparison.OrdinalIgnoreCase) ||
            storedBinding is not null;
    }
}
