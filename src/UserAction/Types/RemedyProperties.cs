/*
 * A claim suffix paired with a provider Guid, carried by both the password and one-time password
 * steps.
 */
using System;

namespace Shared.Client.Logic.Components.UserAction.Types;

public class RemedyProperties
{
    public string ClaimSuffix { get; set; }
    public Guid ProviderId { get; set; }
}
