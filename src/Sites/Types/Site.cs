namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// A site to deploy.
/// </summary>
public class Site
{
    public string Id            { get; set; }
    public string AllocatedIpv4 { get; set; }
}
