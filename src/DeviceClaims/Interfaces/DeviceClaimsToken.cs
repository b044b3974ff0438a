using System.Collections.Generic;

namespace Shared.Client.DeviceClaims.Interfaces;

/// <summary>
/// The device's claims, name to value.
/// </summary>
public class DeviceClaimsToken : Dictionary<string, object>;
