/*
 * Input for the password step: remedy properties plus a password and, optionally, SAML, ID token
 * or signed data.
 */
namespace Shared.Client.Logic.Components.UserAction.Types;

public class EnterPasswordInfo
{
    public RemedyProperties RemedyProperties { get; set; }
    public string SamlToken { get; set; }
    public string IdToken { get; set; }
    public string SignedData { get; set; }
    public string Password { get; set; }
}
