/*
 * The list of sites that VpnDriver deploys; it starts empty.
 */
using System.Collections.Generic;

namespace Shared.Client.Logic.Components.Sites.Types;

public class SiteConfig
{
    public List<Site> Sites { get; set; } = [];
}
