/*
 * The driver as the logic sees it: connection state, events for site status, errors, connection
 * changes and network idleness. Commands connect, close, set logging, deploy a site config and
 * report disconnected gateways. A caller reads OutOfSync to decide when SynchronizeSiteConfig has
 * to run again.
 */
using System.Collections.Generic;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

public interface IVpnDriver
{
    string DriverName { get; }
    bool   Connected  { get; }

    /// <summary>
    /// True while the driver does not hold the last site config given.
    /// </summary>
    bool OutOfSync { get; }

    event SiteStatusChangedDelegate?                         OnSiteStatusChanged;
    event ErrorDelegate?                                     OnError;
    event ConnectionChangedDelegate?                         OnConnectionChanged;
    event VpnDriverCommunication.NetworkIdleStatusDelegate? OnNetworkIdleStatus;

    void Connect();
    void Close();
    void SetLogLevel(LogLevel logLevel);
    void LogExtraInfo();
    void SynchronizeSiteConfig(SiteConfig siteConfig);
    void GatewayDisconnected(IEnumerable<DisconnectedGateway> disconnectedGateways);
}
