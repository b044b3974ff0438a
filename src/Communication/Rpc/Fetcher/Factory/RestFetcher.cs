/*
 * Sends JSON requests to one controller base URL over HttpClient and turns the replies into typed
 * objects or exceptions. Connect builds the client that every request uses, so Fetch or
 * UploadAsync must come after it. ResetConnection disposes the client and builds a new one. Both
 * Fetch and UploadAsync go through SendAsync, which adds the header, bounds the whole exchange
 * with a per-request cancellation token, and maps failures to exceptions. Fetch blocks the calling
 * thread on that asynchronous send.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Shared.Http.Exceptions;

namespace Shared.Communication.Rpc.Fetcher.Factory;

/// <summary>
/// IRestFetcher over HTTP for one controller. A failed connection or a timeout surfaces as
/// IOException, a failing status as HttpException or one of its subtypes.
/// </summary>
public class RestFetcher(string controllerUrl) : IRestFetcher
{
    public const int ClientApiVersion = 1;

    /// <summary>
    /// Every request gets at least this much time, and Fetch adds extraTimeout seconds on top; for
    /// example, extraTimeout 5 gives 15 seconds.
    /// </summary>
    private static readonly TimeSpan BaseTimeout = TimeSpan.FromSeconds(10);

    private HttpClient? _client;

    public void Connect()
    {
        // The client's own timeout is switched off, so only the cancellation token in SendAsync
        // limits a request. The versioned Accept header set here applies to every request.
        _client = new HttpClient { BaseAddress = new Uri(controllerUrl), Timeout = Timeout.InfiniteTimeSpan };
        _client.DefaultRequestHeaders.Accept.ParseAdd($"application/json; version={ClientApiVersion}");
    }

    public void ResetConnection()
    {
        Dispose();
        Connect();
    }

    public void Dispose() => _client?.Dispose();

    public TOut Fetch<TOut, TIn>(string location, TIn data, AuthorizationHeader header, int extraTimeout)
        where TOut : class, new()
    {
        // location packs the HTTP method and the relative path as method:path, split at the first
        // colon; for example, GET:api/items gives method GET and path api/items. Without a colon
        // the index is -1, and the range below throws ArgumentOutOfRangeException.
        var separator = location.IndexOf(':');
        var request   = new HttpRequestMessage(new HttpMethod(location[..separator]), location[(separator + 1)..]);
        if (data != null)
        {
            request.Content = new StringContent(JsonSerializer.Serialize(data, data.GetType(), JsonSerializerOptions.Web),
                                                Encoding.UTF8, "application/json");
        }

        // An empty reply body yields a new TOut, which is why TOut needs a parameterless
        // constructor. Any other body is deserialized with web defaults.
        var body = SendAsync(request, header, BaseTimeout + TimeSpan.FromSeconds(extraTimeout)).GetAwaiter().GetResult();
        return body.Length == 0 ? new TOut() : JsonSerializer.Deserialize<TOut>(body, JsonSerializerOptions.Web);
    }

    public async Task UploadAsync(string location, string filePath, AuthorizationHeader header)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, location)
        {
            Content = new ByteArrayContent(await File.ReadAllBytesAsync(filePath).ConfigureAwait(false))
        };
        await SendAsync(request, header, BaseTimeout).ConfigureAwait(false);
    }

    private async Task<string> SendAsync(HttpRequestMessage request, AuthorizationHeader header, TimeSpan timeout)
    {
        if (header != null)
        {
            request.Headers.TryAddWithoutValidation("Authorization", header.Authorization);
        }

        using var cancellation = new CancellationTokenSource(timeout);
        HttpResponseMessage response;
        string body;
        try
        {
            response = await _client!.SendAsync(request, cancellation.Token).ConfigureAwait(false);
            body     = await response.Content.ReadAsStringAsync(cancellation.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // A connection failure or the timeout's cancellation becomes an IOException that names
            // the request URI and keeps the original exception as its inner exception.
            throw new IOException($"'{request.RequestUri}': {ex.Message}", ex);
        }

        if (response.IsSuccessStatusCode)
        {
            return body;
        }

        // The response body is kept in the exception. The 404, 405 and 406 statuses get their own
        // subtypes so callers can catch them apart; any other code gives a plain HttpException
        // with that code.
        throw response.StatusCode switch
        {
            HttpStatusCode.NotFound         => new HttpNotFoundException(body),
            HttpStatusCode.MethodNotAllowed => new HttpNotAllowedException(body),
            HttpStatusCode.NotAcceptable    => new HttpNotAcceptableException(body),
            _                               => new HttpException((int)response.StatusCode, body)
        };
    }
}
