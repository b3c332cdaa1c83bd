using Peldedex.Core.Ipc;
using Peldedex.Core.Localization;
using Peldedex.Core.Networking;
using Peldedex.Core.Persistence;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Pipe;

// The machine-wide host toggles: Full Debug Logs and the display language, readable and changeable from
// Desktop and Local Web alike, and the Desktop Gadgets switch and the Web Control password, which only
// Peldedex Desktop may read or change.
internal sealed class HostSettingsPipeHandlers(PipeHandlerContext context)
{
    /// <summary>
    /// Each entry pairs an operation with the clients allowed to call it, and any other client gets
    /// back the entry's DeniedMessage. GetUiLanguage is synchronous, so its result is wrapped in
    /// Task.FromResult to fit the async handler shape.
    /// </summary>
    internal static IEnumerable<PipeOperationEntry> Operations { get; } =
    [
        new(PipeOperation.GetFullDebugLogs, PipeClients.DesktopAndWeb, (h, call) => h.HostSettings.GetFullDebugLogsAsync(call))
            { DeniedMessage = FullDebugLogsDenied },
        new(PipeOperation.SetFullDebugLogs, PipeClients.DesktopAndWeb, (h, call) => h.HostSettings.SetFullDebugLogsAsync(call))
            { DeniedMessage = FullDebugLogsDenied },
        new(PipeOperation.GetUiLanguage, PipeClients.DesktopAndWeb, (h, call) => Task.FromResult(h.HostSettings.GetUiLanguage(call)))
            { DeniedMessage = UiLanguageDenied },
        new(PipeOperation.SetUiLanguage, PipeClients.DesktopAndWeb, (h, call) => h.HostSettings.SetUiLanguageAsync(call))
            { DeniedMessage = UiLanguageDenied },
        new(PipeOperation.GetDesktopGadgets, PipeClients.DesktopOnly, (h, call) => h.HostSettings.GetDesktopGadgetsAsync(call))
            { DeniedMessage = DesktopGadgetsDenied },
        new(PipeOperation.SetDesktopGadgets, PipeClients.DesktopOnly, (h, call) => h.HostSettings.SetDesktopGadgetsAsync(call))
            { DeniedMessage = DesktopGadgetsDenied },
        new(PipeOperation.GetWebAccessPasswordStatus, PipeClients.DesktopOnly, (h, call) => h.HostSettings.GetWebAccessPasswordStatusAsync(call))
            { DeniedMessage = WebAccessPasswordDenied },
        new(PipeOperation.SetWebAccessPassword, PipeClients.DesktopOnly, (h, call) => h.HostSettings.SetWebAccessPasswordAsync(call))
            { DeniedMessage = WebAccessPasswordDenied },
        new(PipeOperation.ClearWebAccessPassword, PipeClients.DesktopOnly, (h, call) => h.HostSettings.ClearWebAccessPasswordAsync(call))
            { DeniedMessage = WebAccessPasswordDenied },
    ];

    private readonly PipeHandlerContext context = context;

    // Read-then-write must not interleave with another toggle save: turning the switch off deletes this
    // host's retained logs before saving (ClearRetainedLogsAsync then SaveAsync), and a second toggle landing
    // in between could be undone by that clear. A single static gate serializes these flips; GetAsync stays
    // ungated because it only ever observes one settled write.
    private static readonly SemaphoreSlim FullDebugLogsGate = new(1, 1);

    // The denials carried when a client asks for an operation it may not use.
    internal const string FullDebugLogsDenied = "Full Debug Logs are available only in Peldedex Desktop and Local Web.";

    internal const string UiLanguageDenied = "The display language is available only in Peldedex Desktop and Local Web.";

    internal const string DesktopGadgetsDenied = "The Desktop Gadgets switch is available only in Peldedex Desktop.";

    internal const string WebAccessPasswordDenied = "The Web Control password can be changed only in Peldedex Desktop.";

    // The support switch, asked by the Peldedex Desktop and Local Web settings pages.
    private async Task<PipeResponse> GetFullDebugLogsAsync(PipeCall call)
    {
        var store = new FullDebugLogsSettingsStore(context.Paths);

        var settings = await store.GetAsync(call.CancellationToken).ConfigureAwait(false);
        return PipeResponse.Succeeded(call.RequestId, new FullDebugLogsSettingResult(settings.Enabled));
    }

    private async Task<PipeResponse> SetFullDebugLogsAsync(PipeCall call)
    {
        // The payload is read before the gate is taken, so a malformed request fails without ever
        // holding the gate.
        var enabled = call.Payload<SetFullDebugLogsPayload>().Enabled;
        var store = new FullDebugLogsSettingsStore(context.Paths);

        // The wait sits outside the try because a call cancelled while queued throws here, and it
        // must not Release a slot it never took.
        await FullDebugLogsGate.WaitAsync(call.CancellationToken).ConfigureAwait(false);
        try
        {
            // The clear runs before the save, so if deleting the captures throws, the stored
            // setting is left as it was rather than recorded off with captures still present.
            if (!enabled)
            {
                // Turning it off is an end of observation, not a pause: the retained captures are deleted
                // right away rather than left on disk.
                await store.ClearRetainedLogsAsync(call.CancellationToken).ConfigureAwait(false);
            }

            await store.SaveAsync(new FullDebugLogsSettings { Enabled = enabled }, call.CancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            FullDebugLogsGate.Release();
        }

        // This is logged only after both steps succeed and the gate is released. A failed clear or
        // save propagates with no log line.
        context.Logger.LogInformation("{Origin} turned Full Debug Logs {State}",
            PipeHandlerContext.OriginFor(call.ClientKind), enabled ? "on" : "off");
        // Echoes the requested value rather than re-reading the store.
        return PipeResponse.Succeeded(call.RequestId, new FullDebugLogsSettingResult(enabled));
    }

    // The Desktop-only "Desktop Gadgets" master switch.
    private async Task<PipeResponse> GetDesktopGadgetsAsync(PipeCall call)
    {
        var store = new DesktopGadgetsSettingsStore(context.Paths);

        var settings = await store.GetAsync(call.CancellationToken).ConfigureAwait(false);
        return PipeResponse.Succeeded(call.RequestId, new DesktopGadgetsSettingResult(settings.Enabled));
    }

    private async Task<PipeResponse> SetDesktopGadgetsAsync(PipeCall call)
    {
        var enabled = call.Payload<SetDesktopGadgetsPayload>().Enabled;
        var store = new DesktopGadgetsSettingsStore(context.Paths);

        // No gate is taken here because there is no clear step to interleave with, only a single
        // save.
        await store.SaveAsync(new DesktopGadgetsSettings { Enabled = enabled }, call.CancellationToken)
            .ConfigureAwait(false);

        context.Logger.LogInformation("{Origin} turned Desktop Gadgets {State}",
            PipeHandlerContext.OriginFor(call.ClientKind), enabled ? "on" : "off");
        return PipeResponse.Succeeded(call.RequestId, new DesktopGadgetsSettingResult(enabled));
    }

    // The machine-wide language in the shared setting file.
    private PipeResponse GetUiLanguage(PipeCall call)
        => PipeResponse.Succeeded(call.RequestId, new UiLanguageSettingResult(UiLanguageSetting.Read(context.Paths)));

    // Write the normalized language, then let the Discord layer's language driver know it changed.
    private async Task<PipeResponse> SetUiLanguageAsync(PipeCall call)
    {
        // The reply carries the normalized value, not the raw request, so the caller sees what was
        // actually written.
        var language = UiLanguageSetting.Normalize(call.Payload<SetUiLanguagePayload>().Language);
        await UiLanguageSetting.WriteAsync(context.Paths, language, call.CancellationToken).ConfigureAwait(false);

        // Signalled only after the write completes. A failed write throws first, and the driver is
        // never told.
        Notifications.DiscordLanguage.SettingChanged();
        return PipeResponse.Succeeded(call.RequestId, new UiLanguageSettingResult(language));
    }

    // Reads only whether a verifier exists — the secret itself never leaves the store.
    private async Task<PipeResponse> GetWebAccessPasswordStatusAsync(PipeCall call)
    {
        var published = await ReadWebAccessPasswordStateAsync(call.CancellationToken).ConfigureAwait(false);
        return PipeResponse.Succeeded(call.RequestId, new WebAccessPasswordStatusResult(published));
    }

    private async Task<PipeResponse> SetWebAccessPasswordAsync(PipeCall call)
    {
        var password = call.Payload<SetWebAccessPasswordPayload>().Password;

        // Task.Run keeps the service's pipe dispatch responsive while the store derives the verifier.
        await Task.Run(() => new WebAccessPasswordStore(context.Paths).SetAsync(password, call.CancellationToken),
            call.CancellationToken).ConfigureAwait(false);

        // The log line names only the origin, and the password itself is never logged.
        context.Logger.LogInformation("{Origin} set the Web Control password",
            PipeHandlerContext.OriginFor(call.ClientKind));
        // Reported as set without re-reading, because reaching this line means SetAsync returned
        // without throwing.
        return PipeResponse.Succeeded(call.RequestId,
            new WebAccessPasswordStatusResult(WebAccessPasswordState.On));
    }

    private async Task<PipeResponse> ClearWebAccessPasswordAsync(PipeCall call)
    {
        // A failing clear throws before the log line, so a turn-off is logged only once ClearAsync
        // returns.
        await new WebAccessPasswordStore(context.Paths).ClearAsync(call.CancellationToken).ConfigureAwait(false);

        context.Logger.LogInformation("{Origin} turned off the Web Control password",
            PipeHandlerContext.OriginFor(call.ClientKind));

        // Reporting the actual stored state rather than assuming the clear succeeded, so a caller does not
        // act as if the password were gone while it is still in force.
        var published = await ReadWebAccessPasswordStateAsync(call.CancellationToken).ConfigureAwait(false);
        return PipeResponse.Succeeded(call.RequestId, new WebAccessPasswordStatusResult(published));
    }

    /// <summary>
    /// Maps the store's answer to the three published states. A stored verifier gives On,
    /// null gives Off, and a file, access or format error gives Unreadable. Other
    /// exceptions, including cancellation, still propagate to the caller.
    /// </summary>
    private async Task<WebAccessPasswordState> ReadWebAccessPasswordStateAsync(CancellationToken cancellationToken)
    {
        try
        {
            return await new WebAccessPasswordStore(context.Paths).GetAsync(cancellationToken).ConfigureAwait(false) is not null
                ? WebAccessPasswordState.On
                : WebAccessPasswordState.Off;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidDataException or System.Text.Json.JsonException)
        {
            return WebAccessPasswordState.Unreadable;
        }
    }
}
