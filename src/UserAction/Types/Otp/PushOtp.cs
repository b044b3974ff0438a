/*
 * A push-type one-time password seed with a timeout and a SendPassword flag.
 */
namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

public record PushOtp(bool SendPassword, int Timeout) : IOtpSeed;
