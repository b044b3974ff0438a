/*
 * An HTTP error status with its response body; the message shows only the status code.
 */
using System;

namespace Shared.Http.Exceptions;

public class HttpException(int statusCode, string body) : Exception($"HTTP status {statusCode}")
{
    public int    StatusCode { get; } = statusCode;
    public string Body       { get; } = body;
}
