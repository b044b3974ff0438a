/*
 * Reads JWTs as three dot-separated base64url parts. Every parse goes through DecodePayload, which
 * requires exactly three parts and checks that the header and signature decode. It then
 * deserializes only the payload with web defaults and turns JSON errors into FormatException.
 * ParseClaimsToken and ParseAuthorizationData verify no signature; ParseJwt also checks an RS256
 * signature against a PEM key. CreateDeviceClaimsToken builds an unsigned token with the default
 * serializer options.
 */
using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens;

public static class TokenParser
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    public static ClaimsToken ParseClaimsToken(string token)
    {
        // The decoded payload is thrown away; this call exists only to throw on a malformed token,
        // and the original string is kept unchanged.
        DecodePayload<JsonElement>(token.Split('.'));
        return new ClaimsToken { Token = token };
    }

    /// <summary>
    /// The entitlement token is kept as given and its payload becomes a dictionary of claims with
    /// JsonElement values. A null EntitlementToken makes Split throw NullReferenceException.
    /// </summary>
    public static AuthorizationData ParseAuthorizationData(AuthorizationResponseContract contract)
        => new(contract.EntitlementToken,
               DecodePayload<Dictionary<string, JsonElement>>(contract.EntitlementToken.Split('.')));

    /// <summary>
    /// An unsigned JWT whose payload is the device claims.
    /// </summary>
    public static string CreateDeviceClaimsToken(DeviceClaimsToken deviceClaimsToken)
        => $"{Base64Url.EncodeToString("{\"alg\":\"none\",\"typ\":\"JWT\"}"u8.ToArray())}."
         + $"{Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(deviceClaimsToken))}.";

    /// <summary>
    /// FormatException for a malformed JWT, CryptographicException when its RS256 signature does not
    /// verify with the key.
    /// </summary>
    public static T ParseJwt<T>(string jwt, string publicKeyPem)
    {
        // The first two parts are re-joined below exactly as received, because the signature
        // covers the encoded header and payload text, not their decoded bytes.
        var parts = jwt.Split('.');
        var payload = DecodePayload<T>(parts);
        using var rsa = RSA.Create();
        rsa.ImportFromPem(publicKeyPem);
        if (!rsa.VerifyData(Encoding.ASCII.GetBytes($"{parts[0]}.{parts[1]}"), Base64Url.DecodeFromChars(parts[2]),
                            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
        {
            throw new CryptographicException("The JWT signature does not verify");
        }

        return payload;
    }

    private static T DecodePayload<T>(string[] parts)
    {
        if (parts.Length != 3)
        {
            throw new FormatException("A JWT has three dot-separated parts.");
        }

        // The header and signature are decoded only so that malformed base64url throws
        // FormatException here; their contents are never read.
        Base64Url.DecodeFromChars(parts[0]);
        Base64Url.DecodeFromChars(parts[2]);
        try
        {
            // A payload that deserializes to null, such as the JSON literal null, is reported as a
            // FormatException as well.
            return JsonSerializer.Deserialize<T>(Base64Url.DecodeFromChars(parts[1]), Options)
                ?? throw new FormatException("The JWT has no payload.");
        }
        catch (JsonException ex)
        {
            throw new FormatException(ex.Message, ex);
        }
    }
}
