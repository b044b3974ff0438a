/*
 * Declares P/Invoke entry points into the native shim library and wraps enabling, so a missing
 * library becomes a result value instead of an exception.
 */
using System;
using System.Runtime.InteropServices;

namespace Shared.Ssl;

/// <summary>
/// The native multi-user filter library, libshim.
/// </summary>
public static class SslWrapper
{
    public enum ShimMumResult
    {
        Success        = 0,
        Failed         = 1,
        NotInstalled   = 2,
        NO_DLL         = -1
    }

    [DllImport("shim", EntryPoint = "shim_mum_enable")]
    private static extern ShimMumResult Enable();

    /// <summary>
    /// NO_DLL when the library is not there.
    /// </summary>
    public static ShimMumResult shim_mum_enable()
    {
        try
        {
            return Enable();
        }
        catch (DllNotFoundException)
        {
            // P/Invoke throws DllNotFoundException when the library cannot be loaded; only
            // enabling converts it, while the two mapping calls below let it propagate.
            return ShimMumResult.NO_DLL;
        }
    }

    [DllImport("shim")]
    public static extern ShimMumResult shim_mum_add_mapping(string ip);

    [DllImport("shim")]
    public static extern ShimMumResult shim_mum_remove_mapping();
}
