/*
 * Lists the health states a connection can be in.
 */
namespace WechatGateway.Core;

public enum ConnectionState
{
    Stopped,
    Starting,
    Online,
    Recovering,
    Offline,
    NeedsAttention
}
