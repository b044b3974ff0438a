/*
 * Turns a provider name and credentials into a LoginContract for sign-in. The password lives only
 * in the captured constructor parameter, so it reaches the contract but no property exposes it and
 * ToString leaves it out.
 */
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// An identity provider's name with the user's credentials.
/// </summary>
public class IdentityProvider(string name, string username, string password)
{
    public string Name     { get; } = name;
    public string Username { get; } = username;

    public LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo) => new()
    {
        ProviderName = Name,
        Username     = Username,
        Password     = password,
        Device       = deviceInfo
    };

    public override string ToString() => $"{Name}: {Username}";
}
