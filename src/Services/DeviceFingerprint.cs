/*
 * Builds a machine identifier: machine name, OS version string, processor count and user domain
 * are joined with '|', hashed with SHA-256 over UTF-8, and returned as 64 lowercase hex
 * characters.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace ScumDBTool.Services;

internal static class DeviceFingerprint
{
    public static string Get()
    {
        var raw = string.Join("|",
            Environment.MachineName,
            Environment.OSVersion.VersionString,
            Environment.ProcessorCount.ToString(),
            Environment.UserDomainName
        );

        using var sha = SHA256.Create();
        var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
