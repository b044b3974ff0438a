namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// What a controller hands out when an OTP seed is initialized.
/// </summary>
public interface IOtpSeed;
