/*
 * Receives the driver's JSON-RPC notifications and forwards each one, unchanged except for the
 * error code's type, to the matching handler on the VpnDriverCommunication passed in. The strings
 * in the JsonRpcMethod attributes are the names on the wire. Renaming a C# method does not change
 * the protocol, but editing a string does: the driver's calls under the old name would then find
 * no target.
 */
using System.Collections.Generic;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Vpn;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.VpnDriver;

/// <summary>
/// Takes the driver's calls and hands each to VpnDriverCommunication.
/// </summary>
public class VpnDriverRpcService(VpnDriverCommunication communication)
{
    [JsonRpcMethod("on-status")]
    public void OnStatus(Dictionary<string, SiteStatus> sites, string ip4, string ip6)
        => communication.HandleOnStatusDelegate(sites, ip4, ip6);

    /// <summary>
    /// The driver sends the code as a plain int, and it is cast straight to VpnErrorCode with no
    /// range check. A number with no named member still arrives as that number.
    /// </summary>
    [JsonRpcMethod("on-error")]
    public void OnError(int code, string message) => communication.HandleError((VpnErrorCode)code, message);

    [JsonRpcMethod("on-log")]
    public void OnLog(string logMessage) => communication.HandleOnLogDelegate(logMessage);

    /// <summary>
    /// The message is typed object, so its runtime shape is whatever the JSON-RPC formatter builds
    /// from the incoming JSON. It is passed on without inspection.
    /// </summary>
    [JsonRpcMethod("on-send-to")]
    public void OnSendTo(string id, string siteId, object message) => communication.HandleOnSendToMessage(id, siteId, message);

    [JsonRpcMethod("on-send-to-error")]
    public void OnSendToError(string id, string siteId) => communication.HandleOnSendToError(id, siteId);

    [JsonRpcMethod("on-pause-resume")]
    public void OnPauseResume(bool pause) => communication.HandlePauseResume(pause);

    /// <summary>
    /// The parameter is unsigned, so a negative count from the driver cannot bind to this method.
    /// </summary>
    [JsonRpcMethod("on-network-idle-status")]
    public void OnNetworkIdleStatus(uint secondsIdle) => communication.HandleNetworkIdleStatus(secondsIdle);
}
