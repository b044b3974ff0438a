/*
 * Setting SiteConfig always raises OnSiteConfigUpdated, even for the same value or null. Only the
 * disconnected-gateway queue is locked. Other threads may call AddDisconnectedGateway while
 * PopDisconnectedSites copies and clears the queue in one step, so no entry is lost or returned
 * twice. Sites and Suspended are plain properties without locking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic.Provider;

public class SiteStatusProvider : ISiteStatusProvider
{
    private readonly List<DisconnectedGateway> _disconnectedGateways = [];
    private          SiteConfig?               _siteConfig;

    public event Action<SiteConfig>? OnSiteConfigUpdated;

    public SiteConfig? SiteConfig
    {
        get => _siteConfig;
        set
        {
            _siteConfig = value;
            OnSiteConfigUpdated?.Invoke(value);
        }
    }

    public Sites? Sites     { get; set; }
    public bool   Suspended { get; set; }

    public bool ArePrerequisitesFulfilled() => SiteConfig != null && !Suspended;

    public void AddDisconnectedGateway(DisconnectedGateway disconnectedGateway)
    {
        lock (_disconnectedGateways)
        {
            _disconnectedGateways.Add(disconnectedGateway);
        }
    }

    public List<DisconnectedGateway> PopDisconnectedSites()
    {
        lock (_disconnectedGateways)
        {
            var popped = _disconnectedGateways.ToList();
            _disconnectedGateways.Clear();
            return popped;
        }
    }

    public void SetAllSitesDisconnected()
    {
        if (Sites != null)
        {
            // A new Sites object replaces the old one, with every known site id mapped to
            // Disconnected, so the old dictionary is left unchanged. When Sites is null, nothing
            // happens.
            Sites = new Sites(Sites.Statuses.ToDictionary(site => site.Key, _ => SiteStatus.Disconnected));
        }
    }
}
