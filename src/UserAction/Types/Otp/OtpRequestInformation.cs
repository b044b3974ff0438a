/*
 * An entered one-time password with its state, timeout and remedy properties, as
 * GetOtpAuthenticationClaimsToken receives it.
 */
namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

public class OtpRequestInformation
{
    public string Otp { get; set; }
    public string State { get; set; }
    public int Timeout { get; set; }
    public RemedyProperties RemedyProperties { get; set; }
}
