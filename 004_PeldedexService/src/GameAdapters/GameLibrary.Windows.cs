/*
 * Fetches an official library installer over HTTPS, checks it, and runs it on Windows.
 * DownloadAsync follows redirects by hand so every hop, the first included, must pass
 * IsMicrosoftDownload, and it streams the body into a newly created file under a 64 MiB ceiling.
 * Verify hands the saved file to the system file trust verifier. RunAsync launches it, through
 * msiexec for MSI recipes, and returns the raw exit code; the file path is the only thing the
 * three methods share.
 */
using System.Diagnostics;
using Peldedex.Core.Packages;
using Microsoft.Win32;

namespace Peldedex.Service.GameAdapters;

/// <summary>The reviewed HTTPS transport for the two official installers.</summary>
internal sealed class WindowsGameLibraryInstallerTransport : IGameLibraryInstallerTransport
{
    /// <summary>A reviewed Microsoft installer is small; this is a hard ceiling.</summary>
    internal const long MaximumInstallerBytes = 64L * 1024 * 1024;

    /// <summary>Downloads the redirect target without automatically following
    /// redirects; each target is checked against the reviewed Microsoft
    /// host list and must stay inside HTTPS 443.</summary>
    public async Task DownloadAsync(
        ReviewedGameLibraryInstaller recipe,
        string destination,
        CancellationToken token)
    {
        using HttpClientHandler handler = new()
        {
            AllowAutoRedirect = false,
            UseCookies = false
        };
        using HttpClient client = new(handler)
        {
            Timeout = Timeout.InfiniteTimeSpan
        };
        // Every pass rechecks current, so a redirect target is validated before it is requested.
        Uri current = recipe.Download;
        // Five passes: the first request plus up to four followed redirects; a fifth redirect
        // response ends the loop at the throw below.
        for (int redirects = 0; redirects <= 4; ++redirects)
        {
            if (!IsMicrosoftDownload(current))
            {
                throw new InvalidDataException("The library download left its reviewed Microsoft HTTPS hosts.");
            }

            using HttpResponseMessage response = await client
                .GetAsync(current, HttpCompletionOption.ResponseHeadersRead, token)
                .ConfigureAwait(false);
            int status = (int)response.StatusCode;
            // Any 3xx counts as a redirect because automatic following is off in the handler.
            if (status is >= 300 and <= 399)
            {
                Uri location = response.Headers.Location ?? throw new InvalidDataException(
                    "The official download redirect had no destination.");
                current = location.IsAbsoluteUri ? location : new Uri(current, location);

                continue;
            }

            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                throw new IOException("The official library download failed.");
            }

            long? declaredLength = response.Content.Headers.ContentLength;
            // A missing Content-Length (null) passes; only a declared size of zero or less, or
            // over 67,108,864 bytes, is rejected here, and the running count below still bounds an
            // undeclared body.
            if (declaredLength is <= 0 or > MaximumInstallerBytes)
            {
                throw new InvalidDataException("The official installer size is invalid.");
            }

            await using Stream source = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            // CreateNew throws if destination already exists; the file is opened only after the
            // status and size checks pass.
            await using FileStream output = new(
                destination,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 64 * 1024,
                useAsync: true);
            byte[] buffer = new byte[64 * 1024];
            long written = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, token).ConfigureAwait(false)) != 0)
            {
                written += read;
                // The count is checked before writing, so the chunk that crosses the ceiling is
                // never written.
                if (written > MaximumInstallerBytes)
                {
                    throw new InvalidDataException("The official installer exceeded its download budget.");
                }

                await output.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
            }

            // Rejects an empty body and, when a length was declared, any mismatch with it.
            if (written == 0 || declaredLength is long expected && expected != written)
            {
                throw new InvalidDataException("The official installer download was incomplete.");
            }

            await output.FlushAsync(token).ConfigureAwait(false);
            return;
        }

        throw new InvalidDataException("The official installer exceeded its redirect budget.");
    }

    /// <summary>Redirect targets stay inside the reviewed Microsoft HTTPS hosts.</summary>
    internal static bool IsMicrosoftDownload(Uri uri) => uri.IsAbsoluteUri
        && uri.Scheme == "https"
        && uri.Port == 443
        && uri.UserInfo.Length == 0
        && uri.Fragment.Length == 0
        && uri.Host is "aka.ms" or "download.microsoft.com" or "download.visualstudio.microsoft.com";

    public void Verify(string path, GameAdapterPrerequisiteKind kind) =>
        new WindowsGameAdapterV2SystemFileTrustVerifier().VerifyInstaller(path, kind);

    public async Task<int> RunAsync(
        ReviewedGameLibraryInstaller recipe,
        string path,
        CancellationToken token)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Game libraries require Windows.");
        }

        ProcessStartInfo info = new()
        {
            FileName = recipe.IsMsi
                ? Path.Combine(Environment.SystemDirectory, "msiexec.exe")
                : path,
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(path)
        };
        // MSI packages get /i and /norestart through msiexec; the two vc_redist executables get
        // /install /norestart; any other executable runs with no arguments.
        if (recipe.IsMsi)
        {
            info.ArgumentList.Add("/i");
            info.ArgumentList.Add(path);
            info.ArgumentList.Add("/norestart");
        }
        else if (recipe.FileName is "vc_redist.x64.exe" or "vc_redist.x86.exe")
        {
            info.ArgumentList.Add("/install");
            info.ArgumentList.Add("/norestart");
        }

        using Process process = Process.Start(info)
            ?? throw new InvalidOperationException("Windows did not start the official library installer.");
        await process.WaitForExitAsync(token).ConfigureAwait(false);
        // Catches a cancellation that lands after the process has exited, so no exit code is
        // returned once cancellation is requested.
        token.ThrowIfCancellationRequested();
        // The exit code is returned unchanged; judging success is left to the caller.
        return process.ExitCode;
    }
}
