/*
 * Serializes an object by its runtime type with the library's default options, so property names
 * keep their C# casing.
 */
using System.Text.Json;

namespace Shared.Utility.Json;

public static class Serializer
{
    public static string ToJson(object value) => JsonSerializer.Serialize(value);
}
