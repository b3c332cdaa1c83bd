/*
 * Registers the executable to start at Windows sign-in through a string value under the current
 * user's Run key. The value name comes from a hash of the portable root folder, so each install
 * location owns its own entry, and the value data is the quoted full executable path. IsEnabled is
 * true only when the stored data equals that exact command.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Peldedex.Desktop;

internal sealed class WindowsStartupRegistration
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    private readonly string _valueName;
    private readonly string _command;

    internal WindowsStartupRegistration(string executablePath, string portableRoot)
    {
        var path = Path.GetFullPath(executablePath);
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(portableRoot));
        _valueName = GetValueName(root);
        _command = BuildCommand(path);
    }

    internal bool IsEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
        return key?.GetValue(_valueName) is string value
            && string.Equals(value, _command, StringComparison.Ordinal);
    }

    internal void SetEnabled(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true)
            ?? throw new InvalidOperationException("Windows did not make the current-user startup key available.");
        if (enabled)
        {
            key.SetValue(_valueName, _command, RegistryValueKind.String);
        }
        else
        {
            // Passing throwOnMissingValue false makes disabling an entry that is already absent a
            // no-op.
            key.DeleteValue(_valueName, throwOnMissingValue: false);
        }
    }

    internal static string BuildCommand(string executablePath)
    {
        var full = Path.GetFullPath(executablePath);
        // A quote inside the path would end the quoted command early, so such paths are refused.
        if (full.Contains('"', StringComparison.Ordinal))
        {
            throw new InvalidDataException("The Peldedex executable path contains an unsupported quote character.");
        }

        // The surrounding quotes keep a path with spaces, such as C:\Program Files\app.exe,
        // together as one command.
        return $"\"{full}\"";
    }

    internal static string GetValueName(string portableRoot)
    {
        // Trimming the trailing separator and upper-casing make "C:\Peldedex\" and "c:\peldedex"
        // name the same value. The 12 hex characters are the first 6 bytes of the hash.
        var normalized = Path.TrimEndingDirectorySeparator(Path.GetFullPath(portableRoot)).ToUpperInvariant();
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)));
        return "Peldedex." + hash[..12];
    }
}
