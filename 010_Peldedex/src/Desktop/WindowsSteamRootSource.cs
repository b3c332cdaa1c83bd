using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Peldedex.Core.SaveTransfer;

namespace Peldedex.Desktop;

/// <summary>Where Steam is on this PC: the path Steam records for the signed-in user, then its default folder.</summary>
internal sealed class WindowsSteamRootSource : ISteamRootSource
{
    public IEnumerable<string> CandidateRoots()
    {
        using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
        {
            if (key?.GetValue("SteamPath") is string path && path.Length > 0)
            {
                yield return path;
            }
        }
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        if (programFiles.Length > 0)
        {
            yield return Path.Combine(programFiles, "Steam");
        }
    }
}
