/*
 * Hashes text as UTF-8 with SHA-256 and returns 64 lowercase hexadecimal characters.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Shared.Cryptography;

public static class Crypto
{
    public static string ComputeSha256Hash(string text)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
}
