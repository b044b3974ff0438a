using System.Text.Json;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error;

public class NotAcceptableRestErrorContract
{
    public string Message { get; set; }

    /// <summary>
    /// The controller's JSON error body. A body that is not JSON keeps its text as the message.
    /// </summary>
    public static NotAcceptableRestErrorContract FromBody(string body)
    {
        try
        {
            return JsonSerializer.Deserialize<NotAcceptableRestErrorContract>(body, JsonSerializerOptions.Web);
        }
        catch (JsonException)
        {
            return new NotAcceptableRestErrorContract { Message = body };
        }
    }
}
