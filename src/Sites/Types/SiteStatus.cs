/*
 * A site's link state; the attribute makes JSON use the names Disconnected and Connected instead
 * of numbers.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Sites.Types;

[JsonConverter(typeof(JsonStringEnumConverter<SiteStatus>))]
public enum SiteStatus
{
    Disconnected,
    Connected
}
