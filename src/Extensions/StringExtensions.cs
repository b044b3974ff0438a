/*
 * Builds log text: CreateCallerLog prefixes a message with a name and the calling member, which
 * the compiler fills in, and ToArrayString renders a list as [a, b].
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Shared.Extensions;

public static class StringExtensions
{
    public static string CreateCallerLog(this string debugName, string message, [CallerMemberName] string caller = "")
        => $"{debugName}.{caller}: {message}";

    public static string ToArrayString(this IEnumerable<string> values) => $"[{string.Join(", ", values)}]";
}
