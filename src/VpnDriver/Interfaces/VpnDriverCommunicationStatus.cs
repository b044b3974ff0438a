/*
 * The link state that VpnDriverCommunication reports: connected or disconnected.
 */
namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

public enum VpnDriverCommunicationStatus
{
    Connected,
    Disconnected
}
