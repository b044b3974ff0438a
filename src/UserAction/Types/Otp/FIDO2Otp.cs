/*
 * A one-time password seed carrying a FIDO2 challenge and an IsRegistrationFlow flag.
 */
namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

public record FIDO2Otp(string Challenge, bool IsRegistrationFlow) : IOtpSeed;
