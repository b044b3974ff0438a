/*
 * Pairs a device script's name with its checksum string.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

public class DeviceScriptChecksumContract
{
    public string Name { get; set; }
    public string Checksum { get; set; }
}
