using System;
using System.Threading.Tasks;

namespace Shared.Communication.Rpc.Fetcher.Factory;

public interface IRestFetcher : IDisposable
{
    void Connect();
    void ResetConnection();

    /// <param name="location">"METHOD:path"</param>
    /// <param name="extraTimeout">Seconds on top of the base timeout.</param>
    TOut Fetch<TOut, TIn>(string location, TIn data, AuthorizationHeader header, int extraTimeout)
        where TOut : class, new();

    Task UploadAsync(string location, string filePath, AuthorizationHeader header);
}
