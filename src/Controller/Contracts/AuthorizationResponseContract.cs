/*
 * The controller's authorization reply, whose entitlement token TokenParser.ParseAuthorizationData
 * decodes.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

public class AuthorizationResponseContract
{
    public string EntitlementToken { get; set; }
}
