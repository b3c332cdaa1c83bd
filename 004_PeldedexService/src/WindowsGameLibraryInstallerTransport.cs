/*
 * Fetches a reviewed game library installer over HTTPS, checks it and runs it. DownloadAsync
 * follows redirects itself so it can check each hop against a fixed host list. It enforces a byte
 * cap while streaming into a newly created file. Verify hands the file to the system file trust
 * verifier. RunAsync starts the installer through msiexec or directly and returns its exit code.
 * The class itself does not chain these calls.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using Peldedex.Core.Packages;

namespace Peldedex.Service;

internal sealed class WindowsGameLibraryInstallerTransport : IGameLibraryInstallerTransport
{
    /// <summary>
    /// 64 MiB, which is 67,108,864 bytes. Both the declared Content-Length and the streamed byte
    /// count are checked against it.
    /// </summary>
    internal const long MaximumInstallerBytes = 64L * 1024L * 1024L;

    public async Task DownloadAsync(ReviewedGameLibraryInstaller recipe, string destination,
        CancellationToken token)
    {
        using HttpClientHandler handler=new()
        {
            AllowAutoRedirect=false,
            UseCookies=false
        };
        using HttpClient client=new(handler){Timeout=Timeout.InfiniteTimeSpan};
        Uri download=recipe.Download;
        // Allows five requests, with redirect running from 0 to 4, so at most four redirects are
        // followed. If the fifth response is still a redirect, the loop ends and the exception
        // after it is thrown.
        for(int redirect=0; redirect<=4; redirect++)
        {
            // Runs on every hop, including the first URL, because AllowAutoRedirect is false and
            // the handler never follows a redirect on its own.
            if(!IsMicrosoftDownload(download))
                throw new InvalidDataException(
                    "The library download left its reviewed Microsoft HTTPS hosts.");
            using var response=await client.GetAsync(download,
                HttpCompletionOption.ResponseHeadersRead,token).ConfigureAwait(false);
            int status=(int)response.StatusCode;
            if(status is>=300 and<=399)
            {
                Uri location=response.Headers.Location
                    ?? throw new InvalidDataException("The official download redirect had no destination.");
                download=location.IsAbsoluteUri?location:new Uri(download,location);
                continue;
            }
            if(response.StatusCode!=HttpStatusCode.OK)
                throw new IOException("The official library download failed.");
            long? length=response.Content.Headers.ContentLength;
            // A missing Content-Length matches neither pattern and is accepted. A declared length
            // of zero or one over the cap is rejected before any file is created.
            if(length is<=0 or>MaximumInstallerBytes)
                throw new InvalidDataException("The official installer size is invalid.");
            using var source=await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            await using var file=new FileStream(destination,FileMode.CreateNew,
                FileAccess.Write,FileShare.None,bufferSize:65536,useAsync:true);
            byte[] buffer=new byte[65536];
            long copied=0;
            while(true)
            {
                int read=await source.ReadAsync(buffer,token).ConfigureAwait(false);
                if(read==0)
                    break;
                copied+=read;
                // The cap is enforced while streaming because the header may be absent. Without
                // this, a response with no declared length could write without limit.
                if(copied>MaximumInstallerBytes)
                    throw new InvalidDataException(
                        "The official installer exceeded its download budget.");
                await file.WriteAsync(buffer.AsMemory(0,read),token).ConfigureAwait(false);
            }
            // An empty body always fails. When a length was declared, the byte count must equal it
            // exactly.
            if(copied==0 || length.HasValue && length.Value!=copied)
                throw new InvalidDataException(
                    "The official installer download was incomplete.");
            await file.FlushAsync(token).ConfigureAwait(false);
            return;
        }
        throw new InvalidDataException("The official installer exceeded its redirect budget.");
    }

    /// <summary>
    /// Hosts must match exactly, so subdomains fail. User info and fragments are rejected, and Uri
    /// reports port 443 for https without an explicit port.
    /// </summary>
    internal static bool IsMicrosoftDownload(Uri uri)=>uri.IsAbsoluteUri &&
        uri.Scheme=="https" && uri.Port==443 && uri.UserInfo.Length==0 && uri.Fragment.Length==0 &&
        uri.Host is "aka.ms" or "download.microsoft.com" or "download.visualstudio.microsoft.com";

    public void Verify(string path,GameAdapterPrerequisiteKind kind)=>
        new WindowsGameAdapterV2SystemFileTrustVerifier().VerifyInstaller(path,kind);

    public async Task<int> RunAsync(ReviewedGameLibraryInstaller recipe,string path,
        CancellationToken token)
    {
        if(!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Game libraries require Windows.");
        // An MSI is run by msiexec from the system directory with the package path as an argument.
        // Any other installer file is run itself, and the working directory is the installer's
        // folder.
        ProcessStartInfo start=new()
        {
            FileName=recipe.IsMsi
                ?Path.Combine(Environment.SystemDirectory,"msiexec.exe")
                :path,
            UseShellExecute=true,
            WorkingDirectory=Path.GetDirectoryName(path)!
        };
        if(recipe.IsMsi)
        {
            start.ArgumentList.Add("/i");
            start.ArgumentList.Add(path);
            start.ArgumentList.Add("/norestart");
        }
        else if(recipe.FileName=="vc_redist.x64.exe")
        {
            // These switches are added only for vc_redist.x64.exe. Any other non-MSI installer
            // gets no arguments.
            start.ArgumentList.Add("/install");
            start.ArgumentList.Add("/norestart");
        }
        using Process process=Process.Start(start)
            ?? throw new InvalidOperationException("Windows did not start the official library installer.");
        await process.WaitForExitAsync(token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        // The exit code is returned as is, and the caller decides what counts as success.
        return process.ExitCode;
    }
}
