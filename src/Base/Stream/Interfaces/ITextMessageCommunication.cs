/*
 * A contract for exchanging whole text messages: reading is asynchronous, and sending can be
 * synchronous or asynchronous.
 */
using System.Threading.Tasks;

namespace Shared.Base.Stream.Interfaces;

public interface ITextMessageCommunication
{
    Task<string> ReadMessageAsync();
    void SendMessage(string message);
    Task SendMessageAsync(string message);
}
