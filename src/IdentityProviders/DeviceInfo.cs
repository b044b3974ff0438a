/*
 * Identifies the device by id and hostname within sign-in requests.
 */
namespace Shared.Client.Logic.IdentityProviders;

public class DeviceInfo
{
    public string Id       { get; set; }
    public string Hostname { get; set; }
}
