/*
 * Names a gateway by its site id and gateway id. SiteStatusProvider queues these and
 * VpnDriver.GatewayDisconnected receives them.
 */
namespace Shared.Client.Logic.Components.Gateway.Types;

public class DisconnectedGateway
{
    public string SiteId    { get; set; }
    public string GatewayId { get; set; }
}
