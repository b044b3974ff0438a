/*
 * Gives the driver logic the current site config, a settable per-site status map and a suspension
 * flag. It also holds a queue of disconnected gateways, which PopDisconnectedSites drains.
 */
using System;
using System.Collections.Generic;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Client.Logic.Provider.Interfaces;

public interface ISiteStatusProvider
{
    event Action<SiteConfig>? OnSiteConfigUpdated;

    SiteConfig? SiteConfig { get; }
    Sites?      Sites      { get; set; }
    bool        Suspended  { get; }

    bool ArePrerequisitesFulfilled();
    List<DisconnectedGateway> PopDisconnectedSites();
    void SetAllSitesDisconnected();
}
