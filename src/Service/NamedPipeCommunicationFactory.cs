/*
 * Opens a two-way asynchronous client stream to a pipe on the local machine and waits up to two
 * seconds for the server. On timeout the pipe is disposed and an IOException naming the pipe is
 * thrown, so callers handle one exception type for every I/O failure. The caller owns the returned
 * stream and must dispose it.
 */
using System;
using System.IO;
using System.IO.Pipes;
using Shared.Service.Interfaces;

namespace Shared.Service;

/// <summary>
/// Connects to the driver's named pipe.
/// </summary>
public class NamedPipeCommunicationFactory(string pipeName) : ITextCommunicationFactory
{
    private const int ConnectTimeoutMilliseconds = 2000;

    public Stream Create()
    {
        var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            pipe.Connect(ConnectTimeoutMilliseconds);
            return pipe;
        }
        catch (TimeoutException ex)
        {
            pipe.Dispose();
            throw new IOException($"No driver on pipe '{pipeName}'.", ex);
        }
    }
}
