/*
 * Keeps the given dictionary of site statuses itself rather than a copy, so later changes to that
 * dictionary show through Statuses.
 */
using System.Collections.Generic;

namespace Shared.Client.Logic.Components.Sites.Types;

public class Sites(Dictionary<string, SiteStatus> statuses)
{
    public Dictionary<string, SiteStatus> Statuses { get; } = statuses;
}
