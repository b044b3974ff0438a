/*
 * A one-time password seed with only an input type and no secret or challenge.
 */
namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

public record NoSeed(string InputType) : IOtpSeed;
