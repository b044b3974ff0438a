/*
 * A one-time password seed holding a RADIUS challenge message, its state, a timeout and an input
 * type.
 */
namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

public record RadiusChallenge(string ResponseMessage, string State, int Timeout, string InputType) : IOtpSeed;
