/*
 * An exception wrapping an RpcError, whose text becomes the exception message.
 */
using System;

namespace Shared.Communication.Rpc;

public class RpcException(RpcError rpcError) : Exception(rpcError.ToString())
{
    public RpcError RpcError { get; } = rpcError;
}
