namespace Shared.Service.Interfaces;

public interface ITextCommunicationFactory
{
    /// <summary>
    /// Opens the connection to the driver. IOException when it can't be opened.
    /// </summary>
    System.IO.Stream Create();
}
