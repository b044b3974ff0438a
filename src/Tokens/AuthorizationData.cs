using System.Collections.Generic;
using System.Text.Json;

namespace Shared.Client.Tokens;

/// <summary>
/// The entitlement token of an authorization and the claims of its payload.
/// </summary>
public record AuthorizationData(string EntitlementToken, Dictionary<string, JsonElement> Claims);
