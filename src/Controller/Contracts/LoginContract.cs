/*
 * The sign-in request body. IdentityProvider.CreateAuthenticationContract fills the provider name,
 * credentials and device, and leaves OnBoardingCookie and Otp null.
 */
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Controller.Contracts;

public class LoginContract
{
    public string ProviderName { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }
    public DeviceInfo Device { get; set; }
    public string OnBoardingCookie { get; set; }
    public OnBoardingOtp Otp { get; set; }
}
