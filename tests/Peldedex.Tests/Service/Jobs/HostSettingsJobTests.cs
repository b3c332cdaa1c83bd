/*
 * Drives the host settings operations through ServiceUnderTest's pipe calls and checks each value
 * by reading it back with the matching get operation. Each test builds its own service, so stored
 * settings never carry from one test to the next. The tests also pin the rules of the set side: a
 * language the host does not offer falls back to English, and the web client kind is refused the
 * gadgets switch and the password. Calls that pass no client kind are allowed to change both.
 */
using Peldedex.Core.Ipc;
using Peldedex.Service.Hosting;

namespace Peldedex.Tests.Service.Jobs;

public sealed class HostSettingsJobTests
{
    /// <summary>Each host toggle is saved through its operation and read back the same way.</summary>
    [Fact]
    public async Task TheHostTogglesAreSavedAndReadBack()
    {
        using var service = new ServiceUnderTest();

        await service.CallAsync<FullDebugLogsSettingResult>(PipeOperation.SetFullDebugLogs, new SetFullDebugLogsPayload(true));
        await service.CallAsync<UiLanguageSettingResult>(PipeOperation.SetUiLanguage, new SetUiLanguagePayload("es"));
        await service.CallAsync<DesktopGadgetsSettingResult>(PipeOperation.SetDesktopGadgets, new SetDesktopGadgetsPayload(true));
        // The set returns only a status result, never the password, so the final get can report
        // only On or Off.
        await service.CallAsync<WebAccessPasswordStatusResult>(PipeOperation.SetWebAccessPassword, new SetWebAccessPasswordPayload("correct horse battery"));

        Assert.True((await service.CallAsync<FullDebugLogsSettingResult>(PipeOperation.GetFullDebugLogs)).Enabled);
        // Reading the language as the web client shows that a value saved without a client kind is
        // visible to the web as well.
        Assert.Equal("es", (await service.CallAsync<UiLanguageSettingResult>(PipeOperation.GetUiLanguage, client: PipeClientKind.Web)).Language);
        Assert.True((await service.CallAsync<DesktopGadgetsSettingResult>(PipeOperation.GetDesktopGadgets)).Enabled);
        Assert.Equal(WebAccessPasswordState.On, (await service.CallAsync<WebAccessPasswordStatusResult>(PipeOperation.GetWebAccessPasswordStatus)).State);
        // ClearWebAccessPassword returns the new status directly, so one call both clears the
        // password and proves the state is Off.
        Assert.Equal(WebAccessPasswordState.Off, (await service.CallAsync<WebAccessPasswordStatusResult>(PipeOperation.ClearWebAccessPassword)).State);
    }

    /// <summary>A language the host does not offer is stored as English.</summary>
    [Fact]
    public async Task AnUnofferedLanguageIsStoredAsEnglish()
    {
        using var service = new ServiceUnderTest();
        // Storing "es" first gives the English result meaning: if "de-DE" were simply ignored,
        // "es" would remain and both asserts would fail.
        await service.CallAsync<UiLanguageSettingResult>(PipeOperation.SetUiLanguage, new SetUiLanguagePayload("es"));

        var set = await service.CallAsync<UiLanguageSettingResult>(PipeOperation.SetUiLanguage, new SetUiLanguagePayload("de-DE"));

        Assert.Equal("en", set.Language);
        // Both the immediate set result and a later get are checked, so the English fallback is
        // what gets stored, not only what is echoed back.
        Assert.Equal("en", (await service.CallAsync<UiLanguageSettingResult>(PipeOperation.GetUiLanguage)).Language);
    }

    /// <summary>Turning Full Debug Logs off deletes the logs kept so far.</summary>
    [Fact]
    public async Task TurningFullDebugLogsOffDeletesTheRetainedLogs()
    {
        using var service = new ServiceUnderTest();
        await service.CallAsync<FullDebugLogsSettingResult>(PipeOperation.SetFullDebugLogs, new SetFullDebugLogsPayload(true));
        // The file is written into the service's logs directory after logging is on, so it counts
        // as a kept log that switching off must remove.
        var capture = Path.Combine(service.Paths.LogsDirectory, "Peldedex.Service.log");
        await File.WriteAllTextAsync(capture, "a captured line");

        // Turning the logs off as the web client is allowed, unlike the gadgets switch and the
        // password.
        await service.CallAsync<FullDebugLogsSettingResult>(PipeOperation.SetFullDebugLogs, new SetFullDebugLogsPayload(false), PipeClientKind.Web);

        Assert.False(File.Exists(capture));
        Assert.False((await service.CallAsync<FullDebugLogsSettingResult>(PipeOperation.GetFullDebugLogs)).Enabled);
    }

    /// <summary>The Desktop Gadgets switch and the Web Control password are the Desktop's alone.</summary>
    [Fact]
    public async Task TheWebIsRefusedTheGadgetsAndThePassword()
    {
        using var service = new ServiceUnderTest();

        // SendAsync yields the raw PipeResponse with its Error, which the refusal asserts below
        // need.
        var gadgets = await service.SendAsync(PipeOperation.SetDesktopGadgets, new SetDesktopGadgetsPayload(true), PipeClientKind.Web);
        var password = await service.SendAsync(PipeOperation.SetWebAccessPassword, new SetWebAccessPasswordPayload("correct horse battery"), PipeClientKind.Web);

        Assert.Equal(PipeErrorCode.AccessDenied, gadgets.Error?.Code);
        Assert.Equal("The Desktop Gadgets switch is available only in Peldedex Desktop.", gadgets.Error?.Message);
        Assert.Equal("The Web Control password can be changed only in Peldedex Desktop.", password.Error?.Message);
        // Reading both settings afterwards proves the refused calls stored nothing: gadgets stay
        // off and the password stays Off.
        Assert.False((await service.CallAsync<DesktopGadgetsSettingResult>(PipeOperation.GetDesktopGadgets)).Enabled);
        Assert.Equal(WebAccessPasswordState.Off, (await service.CallAsync<WebAccessPasswordStatusResult>(PipeOperation.GetWebAccessPasswordStatus)).State);
    }
}
