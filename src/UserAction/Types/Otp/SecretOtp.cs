/*
 * A one-time password seed with a secret, a barcode, an otpauth URL and an input type.
 */
namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

public record SecretOtp(string Secret, string Barcode, string OtpAuthUrl, string InputType) : IOtpSeed;
