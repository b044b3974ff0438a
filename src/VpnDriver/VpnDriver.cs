/*
 * Wraps one VpnDriverCommunication behind both driver interfaces. The constructor wires each
 * communication event to this class's events, and each command forwards to the communication. A
 * site config is deployed only when it differs, by reference, from the one last deployed. A lost
 * connection clears that record, so the next SynchronizeSiteConfig sends the same config again.
 */
using System.Collections.Generic;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Debug;
using Shared.Service.Interfaces;

namespace Shared.Client.Logic.Components.VpnDriver;

/// <summary>
/// The driver as VpnDriverLogic and the control channels use it, over one VpnDriverCommunication.
/// </summary>
public class VpnDriver : IVpnDriver, IVpnDriverControlChannelCommunication
{
    private readonly VpnDriverCommunication _communication;
    /// <summary>
    /// Both fields are compared by reference, so a config object edited in place and passed again
    /// is not redeployed.
    /// </summary>
    private          SiteConfig?            _deployedSiteConfig;
    private          SiteConfig?            _lastSiteConfig;

    public string DriverName { get; }
    public bool   Connected  { get; private set; }
    /// <summary>
    /// Example: after SynchronizeSiteConfig(a) on a live connection, both fields hold a and
    /// OutOfSync is false. A disconnect nulls the deployed field, making OutOfSync true until a is
    /// synchronized again.
    /// </summary>
    public bool   OutOfSync  => _deployedSiteConfig != _lastSiteConfig;

    public event SiteStatusChangedDelegate?                         OnSiteStatusChanged;
    public event ErrorDelegate?                                     OnError;
    public event ConnectionChangedDelegate?                         OnConnectionChanged;
    public event VpnDriverCommunication.NetworkIdleStatusDelegate? OnNetworkIdleStatus;
    public event ControlChannelMessageReceivedDelegate?             OnControlChannelMessageReceived;
    public event ControlChannelErrorReceivedDelegate?               OnControlChannelErrorReceived;

    public VpnDriver(string driverName, ITextCommunicationFactory factory)
    {
        DriverName     = driverName;
        _communication = new VpnDriverCommunication(factory);
        // Connected is updated before OnConnectionChanged fires, so handlers read the new value.
        _communication.OnStatusChanged += status =>
        {
            Connected = status == VpnDriverCommunicationStatus.Connected;
            if (!Connected)
            {
                // A new connection starts without a deployed config.
                _deployedSiteConfig = null;
            }

            OnConnectionChanged?.Invoke(Connected);
        };
        _communication.OnSiteStatusChanged         += (sites, ip4, ip6) => OnSiteStatusChanged?.Invoke(sites, ip4, ip6);
        _communication.OnError                     += (code, message) => OnError?.Invoke(code, message);
        _communication.OnNetworkIdleStatusReceived += secondsIdle => OnNetworkIdleStatus?.Invoke(secondsIdle);
        _communication.OnSendToMessageReceived     += (siteId, message) => OnControlChannelMessageReceived?.Invoke(siteId, message);
        _communication.OnSendToErrorReceived       += siteId => OnControlChannelErrorReceived?.Invoke(siteId);
    }

    public void Connect() => _communication.Connect();

    public void Close()
    {
        // Undeploy is sent only while connected, because a lost connection has already cleared the
        // deployment; the communication is closed either way.
        if (Connected)
        {
            _communication.UnDeploy();
        }

        _communication.Close();
    }

    public void SetLogLevel(LogLevel logLevel) => _communication.SetLogLevel(logLevel);

    public void LogExtraInfo() => _communication.LogExtraInfo();

    public void SynchronizeSiteConfig(SiteConfig siteConfig)
    {
        // The request is recorded first, so if Deploy throws, the deployed field keeps its old
        // value, OutOfSync stays true and the next call retries.
        _lastSiteConfig = siteConfig;
        if (_deployedSiteConfig != siteConfig)
        {
            _communication.Deploy(siteConfig);
            _deployedSiteConfig = siteConfig;
        }
    }

    public void GatewayDisconnected(IEnumerable<DisconnectedGateway> disconnectedGateways)
    {
        // Each gateway is reported in enumeration order with its own call; an empty sequence sends
        // nothing.
        foreach (var disconnectedGateway in disconnectedGateways)
        {
            _communication.Disconnect(disconnectedGateway);
        }
    }

    public void SendControlChannelMessage(VpnDriverControlChannelMessageContract message)
        => _communication.SendToMessage(message);
}
