/*
 * The side of the driver that control channels use: they send a message addressed to a site, and
 * replies, per-site send errors and connection changes come back through events.
 */
using Shared.Client.Logic.Components.VpnDriver.Contracts;

namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

public interface IVpnDriverControlChannelCommunication
{
    event ControlChannelMessageReceivedDelegate? OnControlChannelMessageReceived;
    event ControlChannelErrorReceivedDelegate?   OnControlChannelErrorReceived;
    event ConnectionChangedDelegate?             OnConnectionChanged;

    void SendControlChannelMessage(VpnDriverControlChannelMessageContract message);
}
