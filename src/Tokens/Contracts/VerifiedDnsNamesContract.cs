/*
 * A token payload with an expiry, names and hashes. exp holds Unix seconds, which Expiration
 * converts to UTC; for example, 60 is one minute past the epoch. Expiration itself is left out of
 * JSON.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Tokens.Contracts;

public class VerifiedDnsNamesContract
{
    [JsonPropertyName("exp")]
    public long ExpirationSeconds { get; set; }

    [JsonIgnore]
    public DateTime Expiration => DateTimeOffset.FromUnixTimeSeconds(ExpirationSeconds).UtcDateTime;

    public List<string> Names  { get; set; } = [];
    public List<string> Hashes { get; set; } = [];
}
