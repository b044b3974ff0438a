/*
 * An identity provider's id, name and type, as the provider lookups return them.
 */
using System;

namespace Shared.Client.Logic.IdentityProviders;

public class ProviderNameObject
{
    public Guid   Id   { get; set; }
    public string Name { get; set; }
    public string Type { get; set; }
}
