/*
 * Runs the Managed Ports screen: it reads settings from the view and sends save, apply, status,
 * delete, takeover, host-reservation and report requests through the shell's pipe client, then
 * passes each returned status to Render so that Status and the view stay in step. The editor's
 * revision number guards against late replies: save and refresh record it before sending, and
 * after the reply save clears the password only if AcceptSaved allows it, while refresh drops the
 * reply unless the editor says it is still current. RefreshInProgress is set in try and cleared in
 * finally, so refresh, untested-package and report calls exit early while another one runs. The
 * static helpers near the end sort and format extra router rules for display.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Peldedex.Core;
using Peldedex.Core.Ipc;
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Desktop;

internal sealed class ManagedPortsViewModel : ViewModelBase
{
	/// <summary>
	/// These three are set by the constructor; null! only quiets the nullable warning before that.
	/// </summary>
	private IDesktopShell shell = null!;
	private GameServersViewModel servers = null!;
	private IManagedPortsView view = null!;
	/// <summary>
	/// Holds the dirty flag and the revision that save and refresh compare against the revision
	/// they captured before their awaits.
	/// </summary>
	private readonly ManagedPortsEditorState _editor;
	/// <summary>
	/// The last server signature a refresh was started for. It starts null, so the first signature
	/// computed while the service is online differs from it and triggers a refresh.
	/// </summary>
	private string? _serverSignature;
	/// <summary>
	/// Last progress shown for the reservation and check calls. Each watcher update is merged with
	/// the stored value by OperationProgressPresentationRules.Next, and the value goes back to
	/// Hidden when the call ends.
	/// </summary>
	private OperationProgressView _reservationProgress = OperationProgressView.Hidden;
	private OperationProgressView _checkProgress = OperationProgressView.Hidden;

	public ManagedPortsViewModel(IDesktopShell shell, GameServersViewModel servers, IManagedPortsView view)
	{
		this.shell = shell;
		this.servers = servers;
		this.view = view;
		_editor = new ManagedPortsEditorState();
	}

	public ManagedPortsEditorState Editor => _editor;
	public ManagedPortsStatus? Status { get; private set; }
	public bool RefreshInProgress { get; private set; }
	/// <summary>The reservation call in flight, described for the screen. Null when none.</summary>
	public string? HostReservationChange { get; private set; }
	/// <summary>
	/// Passes the view's current Enabled toggle, so the editor's answer depends on the toggle and
	/// not only on saved settings.
	/// </summary>
	public bool CanUseSavedRules => _editor.CanUseSavedRules(this.view.ManagementEnabled);

	/// <summary>
	/// Every request path ends here, so Status, which the delete and reservation guards read,
	/// matches what the view shows.
	/// </summary>
	public void Render(ManagedPortsStatus status)
	{
		Status = status;
		view.Render(status);
	}

	/// <summary>Marks unsaved changes and updates the editor controls.</summary>
	public void MarkChanged()
	{
		_editor.MarkChanged();
		this.view.UpdateEditorControls();
	}

	public Task SaveAsync() => shell.RunUiOperationAsync(async () =>
	{
		// Captured before the await so that AcceptSaved can compare it with the editor's revision
		// afterwards, when edits made during the save may have changed it.
		long submittedRevision = _editor.Revision;
		// The password travels beside the configuration rather than inside it. The driver id is
		// carried over from the last status, or is empty when there is none yet.
		var payload = new SaveManagedPortsConfigurationPayload(new ManagedPortsSavePayload(new ManagedPortsConfiguration
		{
			Enabled = this.view.ManagementEnabled,
			RouterAddress = this.view.RouterAddress,
			RouterUserName = this.view.RouterUserName,
			LastMatchedRouterDriverId = Status?.Configuration.LastMatchedRouterDriverId ?? string.Empty
		}, this.view.RouterPassword, ClearRouterPassword: false));
		// Goes through WithCheckProgressAsync, so the check progress is shown while the service
		// saves and contacts the router.
		var result = await WithCheckProgressAsync(operationId => shell.Client.SendAsync<SaveManagedPortsConfigurationPayload, ManagedPortsStatus>(PipeOperation.SaveManagedPortsConfiguration, payload, operationId));
		// The password box is cleared only when AcceptSaved returns true; the reply is rendered
		// either way.
		if (_editor.AcceptSaved(submittedRevision)) this.view.ClearPassword();
		Render(result);
		// A rejected sign-in outranks manual setup, and both apply only when the saved
		// configuration is enabled. Otherwise it is a success: a dirty editor gives the
		// partial-save message, and a disabled configuration gives the turned-off message.
		if (result.Configuration.Enabled && result.RouterSignInRejected) shell.Feedback("The router refused the user name or password.", FeedbackKind.Error);
		else if (result.Configuration.Enabled && result.RouterNeedsManualSetup) shell.Feedback("Peldedex can't manage this router: " + (result.ManualSetupReason ?? result.Detail), FeedbackKind.Warning);
		else shell.Feedback(_editor.IsDirty ? "Managed Ports settings were saved; your newer edits are still unsaved." : result.Configuration.Enabled ? "Signed in. Peldedex read the router." : "Managed Ports was turned off. Existing router rules were left unchanged.", FeedbackKind.Success);
	});

	public async Task ApplyAsync()
	{
		// Nothing is sent until the saved-rules check passes. The request always asks the service
		// to take ownership of legacy rules.
		if (!CheckSavedRules()) return;
		await shell.RunUiOperationAsync(async () =>
		{
			var result = await shell.Client.SendAsync<ApplyManagedPortsPayload, ManagedPortsStatus>(PipeOperation.ApplyManagedPorts, new ApplyManagedPortsPayload(new ManagedPortsApplyPayload(TakeOwnershipOfLegacyRules: true)));
			Render(result);
			shell.Feedback("Managed port forwards were applied through " + NativePresentationRules.ManagedPortsRouterName(result) + ". Review conflicts that require manual removal.", FeedbackKind.Success);
		});
	}

	/// <summary>True when the user may run a router action now. Explains why not when not.</summary>
	public bool CheckSavedRules()
	{
		if (CanUseSavedRules) return true;
		shell.Feedback("Turn on Managed Ports and sign in before refreshing or changing router rules.", FeedbackKind.Info);
		return false;
	}

	public async Task RefreshIfServersChangedAsync()
	{
		// Skipped while offline or while a refresh runs; the signature is not updated then, so a
		// later call retries.
		if (!shell.ServiceOnline || RefreshInProgress) return;
		string signature = ManagedPortPresentationRules.ServerSignature(servers.Profiles.Values);
		// The signature is stored before the refresh, so a refresh that fails is not retried until
		// the servers change again.
		if (signature == _serverSignature) return;
		_serverSignature = signature;
		await RefreshBestEffortAsync();
	}

	public async Task RefreshBestEffortAsync(bool force = false)
	{
		// A forced refresh is user-requested: it must pass the saved-rules check, reports progress
		// and results, and asks for ForceRefresh. A plain refresh sends no payload and stays
		// silent apart from the package error.
		if (force && !CheckSavedRules()) return;
		if (!shell.ServiceOnline || RefreshInProgress) return;
		RefreshInProgress = true;
		long requestedRevision = _editor.Revision;
		if (force) shell.Feedback("Checking the router…", FeedbackKind.Info);
		try
		{
			ManagedPortsStatus status = force
				? await WithCheckProgressAsync(operationId => shell.Client.SendAsync<GetManagedPortsStatusPayload, ManagedPortsStatus>(PipeOperation.GetManagedPortsStatus, new GetManagedPortsStatusPayload(ForceRefresh: true), operationId))
				: await shell.Client.SendAsync<ManagedPortsStatus>(PipeOperation.GetManagedPortsStatus);
			// Drops a reply that the editor no longer treats as current; the finally block still
			// clears RefreshInProgress.
			if (!_editor.IsCurrentResponse(requestedRevision)) return;
			Render(status);
			// Messages appear only when forced. A reachable router wins, then a request to sign
			// in, then the manual-setup reason, falling back to Detail.
			if (force && status.IsReachable) shell.Feedback("The port forwarding table was read again from " + NativePresentationRules.ManagedPortsRouterName(status) + ".", FeedbackKind.Success);
			else if (force && status.RouterNeedsSignIn) shell.Feedback("Peldedex found " + NativePresentationRules.ManagedPortsRouterName(status) + ". Sign in to let Peldedex manage it.", FeedbackKind.Info);
			else if (force) shell.Feedback("Peldedex can't manage this router: " + (status.ManualSetupReason ?? status.Detail), FeedbackKind.Warning);
		}
		catch (Exception caught) when (caught is IOException || caught is InvalidOperationException || caught is TimeoutException)
		{
			// Only IO, invalid-operation and timeout exceptions are caught. Among them, the
			// invalid-package case is found by an ordinal search for this exact text in the
			// message; any other caught error shows text only when forced.
			const string InvalidPackage = "Managed Ports could not verify an installed game package. Repair or update the package before inspecting or changing router rules.";
			if (caught.Message.Contains(InvalidPackage, StringComparison.Ordinal))
			{
				if (!_editor.IsCurrentResponse(requestedRevision)) return;
				ManagedPortsStatus? current = Status;
				// Rebuilds the last status as unreachable, with no rules and no check time, so the
				// old table is not shown as current. With no earlier status there is only plain
				// text to show.
				if (current is not null) Render(current with { IsReachable = false, Rules = [], CheckedAtUtc = null, Detail = InvalidPackage });
				else view.ShowStatusText(InvalidPackage);
				if (force) shell.Feedback(InvalidPackage, FeedbackKind.Error);
			}
			else if (force) { view.ShowStatusText("Managed Ports is temporarily unavailable while Peldedex Service reconnects."); shell.Feedback("The router's port forwarding table was not read: Peldedex Service is reconnecting.", FeedbackKind.Error); }
		}
		finally { RefreshInProgress = false; }
	}

	/// <summary>
	/// Shows Starting, runs the send with an operation id through the watcher, and hides progress
	/// in finally even when the send throws.
	/// </summary>
	private async Task<T> WithCheckProgressAsync<T>(Func<Guid, Task<T>> send)
	{
		ShowCheckProgress(OperationProgressPresentationRules.Starting());
		try
		{
			// The shell client's progress reader and Show are handed to the watcher, which passes
			// the operation id to send.
			return await OperationProgressWatcher.RunAsync(send, shell.Client.ReadOperationProgressAsync, Show);
		}
		finally
		{
			ShowCheckProgress(OperationProgressView.Hidden);
		}
	}

	private void ShowCheckProgress(OperationProgressView progress)
	{
		_checkProgress = progress;
		view.ShowCheckProgress(progress);
	}

	/// <summary>
	/// Merges each watcher result with the progress already on screen before showing it.
	/// </summary>
	private void Show(OperationProgressResult progress) => ShowCheckProgress(OperationProgressPresentationRules.Next(_checkProgress, progress));

	/// <summary>
	/// Declaration order is display order, because GroupAdditionalRules walks Enum.GetValues.
	/// </summary>
	internal enum AdditionalRuleKind
	{
		PossibleOld,
		MarkedLocked,
		Other
	}

	// Only a deletable possible old rule whose name starts with * is offered for deletion.
	internal static bool CanOfferOldManagedPortRuleDeletion(ManagedPortAdditionalRule row) =>
		row.CanDelete && row.IsPotentialOldManagedRule && row.Rule.Application.StartsWith('*');

	/// <summary>
	/// Arm order matters. A possible old rule that fails the deletion check, for example one named
	/// "Game" without the star or one with CanDelete false, becomes MarkedLocked; "*Game" with
	/// CanDelete true becomes PossibleOld. Any rule not flagged as possible old is Other.
	/// </summary>
	internal static AdditionalRuleKind KindOf(ManagedPortAdditionalRule row) => row switch
	{
		{ IsPotentialOldManagedRule: true } when !CanOfferOldManagedPortRuleDeletion(row) => AdditionalRuleKind.MarkedLocked,
		{ IsPotentialOldManagedRule: true } => AdditionalRuleKind.PossibleOld,
		_ => AdditionalRuleKind.Other
	};

	/// <summary>The additions grouped the way the screen shows them, in display order.</summary>
	internal static IReadOnlyList<AdditionalRuleGroup> GroupAdditionalRules(IReadOnlyList<ManagedPortAdditionalRule> rows) =>
		[.. Enum.GetValues<AdditionalRuleKind>()
			.Select(kind => new AdditionalRuleGroup(kind, [.. rows.Where(row => KindOf(row) == kind)]))
			.Where(group => group.Rules.Count > 0)];

	/// <summary>
	/// Groups with no rules are left out, so the list has between zero and three entries.
	/// </summary>
	internal sealed record AdditionalRuleGroup(AdditionalRuleKind Kind, IReadOnlyList<ManagedPortAdditionalRule> Rules);

	/// <summary>
	/// The default arm covers Other.
	/// </summary>
	internal static string AdditionalRuleGroupTitle(AdditionalRuleKind kind) => kind switch
	{
		AdditionalRuleKind.PossibleOld => "Possible old Peldedex rules",
		AdditionalRuleKind.MarkedLocked => "Marked rules Peldedex won't delete",
		_ => "Other router rules"
	};

	internal static string AdditionalRuleGroupNote(AdditionalRuleKind kind) => kind switch
	{
		AdditionalRuleKind.PossibleOld => "Marked with * but not used by any server now: an old Peldedex rule, another PC's, or a conflict. Ownership is unconfirmed, so review a rule before deleting it.",
		AdditionalRuleKind.MarkedLocked => "Marked with * but overlapping a server's current ports, or listed more than once, so Peldedex won't delete them.",
		_ => "Rules without the * marker. Peldedex only reads them."
	};

	/// <summary>
	/// Blank or whitespace-only names get a placeholder so the row still has a label.
	/// </summary>
	internal static string AdditionalRuleName(ManagedPortRule rule) => string.IsNullOrWhiteSpace(rule.Application) ? "(unnamed forward)" : rule.Application;

	/// <summary>
	/// Example: a rule from 8211 to 8212 prints its upper-cased protocol, then "8211-8212 → " and
	/// the target, then "· Enabled"; when start equals end only the single port is printed.
	/// </summary>
	internal static string AdditionalRuleLine(ManagedPortRule rule) =>
		$"{rule.Protocol.ToString().ToUpperInvariant()} {rule.StartPort}{(rule.EndPort == rule.StartPort ? string.Empty : $"-{rule.EndPort}")} → {rule.TargetIpv4} · {(rule.Enabled ? "Enabled" : "Disabled")}";

	// Shown before changing a remote router rule, so consent names the exact rule it changes.
	internal static string DescribeManagedPortRule(ManagedPortRule rule) =>
		$"Name: {rule.Application}\nProtocol: {rule.Protocol.ToString().ToUpperInvariant()}\n" +
		$"Ports: {rule.StartPort}{(rule.EndPort == rule.StartPort ? string.Empty : $"-{rule.EndPort}")}\n" +
		$"Target: {rule.TargetIpv4}\nState: {(rule.Enabled ? "Enabled" : "Disabled")}";

	public async Task DeleteEmptyRowAsync(ManagedPortEmptyRow row)
	{
		// Runs only if the last status is reachable and still lists this row. The address is taken
		// from that status as it was when clicked, even if Status changes while the dialog is
		// open. RowIndex is zero-based, so index 0 is shown as row 1.
		if (!CheckSavedRules() || Status is not { IsReachable: true } inspected || !inspected.EmptyRows.Contains(row)) return;
		if (!shell.Confirm("Delete empty router row", $"Remove empty row {row.RowIndex + 1}?", "Peldedex will recheck the complete router table, use its row-removal action and verify that all forwarding rules are preserved.", "Delete Empty Row", "Cancel", DsmDialogKind.Danger)) return;
		await shell.RunUiOperationAsync(async () =>
		{
			// With a null rule, the empty row is passed as ExpectedEmptyRow to the same delete
			// operation.
			var result = await shell.Client.SendAsync<DeleteOldManagedPortRulePayload, ManagedPortsStatus>(PipeOperation.DeleteOldManagedPortRule, new DeleteOldManagedPortRulePayload(inspected.Configuration.RouterAddress, null) { ExpectedEmptyRow = row });
			Render(result);
			shell.Feedback("The empty router row was removed and remaining forwards verified.", FeedbackKind.Success);
		});
	}

	public async Task DeleteOldRuleAsync(ManagedPortAdditionalRule row)
	{
		// The row must pass the same star and CanDelete test that controls the offer, and it must
		// still be among the additional rules of a reachable status.
		if (!CheckSavedRules() || !CanOfferOldManagedPortRuleDeletion(row) || Status is not { IsReachable: true } inspected || !inspected.AdditionalRules.Contains(row)) return;
		if (!shell.Confirm("Delete old router rule", "Delete this exact old forwarding rule?", DescribeManagedPortRule(row.Rule) + "\n\nThis may belong to another client. Only this exact rule will be removed after Service rechecks the router and current game requirements. There is no automatic undo.", "Delete Old Rule", "Cancel", DsmDialogKind.Danger)) return;
		await shell.RunUiOperationAsync(async () =>
		{
			var result = await shell.Client.SendAsync<DeleteOldManagedPortRulePayload, ManagedPortsStatus>(PipeOperation.DeleteOldManagedPortRule, new DeleteOldManagedPortRulePayload(inspected.Configuration.RouterAddress, row.Rule));
			Render(result);
			shell.Feedback("The exact old router rule was deleted. Other forwarding rules were preserved.", FeedbackKind.Success);
		});
	}

	public async Task TakeOverAsync(Guid profileId)
	{
		// Unlike the other actions this does not go through RunUiOperationAsync; every exception
		// is caught here and its message shown as an error.
		if (!CheckSavedRules()) return;
		try
		{
			var status = await shell.Client.SendAsync<TakeOverManagedPortsProfilePayload, ManagedPortsStatus>(PipeOperation.TakeOverManagedPortsProfile, new TakeOverManagedPortsProfilePayload(profileId));
			Render(status);
			shell.Feedback("Peldedex-managed forwards on " + NativePresentationRules.ManagedPortsRouterName(status) + " were retargeted to this Host.", FeedbackKind.Success);
		}
		catch (Exception caught) { shell.Feedback(caught.Message, FeedbackKind.Error); }
	}

	public async Task TryUntestedRouterPackageAsync(string packageId)
    {
        // Needs no saved-rules check; a blank package id or a running refresh returns at once.
        if (string.IsNullOrWhiteSpace(packageId) || RefreshInProgress) return;
        RefreshInProgress = true;
        shell.Feedback("Letting Peldedex change this router…", FeedbackKind.Info);
        try
        {
            var status = await shell.Client.SendAsync<AllowUntestedManagedPortsRouterPackagePayload, ManagedPortsStatus>(PipeOperation.AllowUntestedManagedPortsRouterPackage, new AllowUntestedManagedPortsRouterPackagePayload(packageId));
            Render(status);
            // Success is judged by whether the returned status still names an untested package.
            shell.Feedback(
                status.UntestedRouterPackage is null
                    ? "Peldedex can now change this router. It reads the router back after every save."
                    : "Peldedex could not switch this router on; it still changes nothing.",
                status.UntestedRouterPackage is null ? FeedbackKind.Success : FeedbackKind.Error);
        }
        catch (Exception caught)
        {
            shell.Feedback(caught.Message, FeedbackKind.Error);
        }
        finally { RefreshInProgress = false; }
    }
	public async Task ReserveHostAddressAsync()
	{
		// The reservation is read from the current status and captured, so the confirmation and
		// request use the same adapter.
		if (!CheckSavedRules() || Status?.HostReservation is not { CanReserve: true } reservation) return;
		// The pending message uses the name from the old status; the final message uses the name
		// from the returned one.
		string routerName = NativePresentationRules.ManagedPortsRouterName(Status);
		if (!shell.Confirm("Reserve this PC's address", $"Reserve {reservation.Adapter.Ipv4} on {routerName}?", HostReservationPresentationRules.ConfirmReserveBody(reservation, routerName), "Reserve address", "Cancel", DsmDialogKind.Info)) return;
		await shell.RunUiOperationAsync(async () =>
		{
			shell.Feedback($"Reserving {reservation.Adapter.Ipv4} for this PC on {routerName}…", FeedbackKind.Info);
			var status = await ChangeHostReservationAsync(PipeOperation.ReserveManagedPortsHostAddress, "Adding reservation", reservation.Adapter);
			Render(status);
			shell.Feedback(reservation.Adapter.Ipv4 + " is now reserved for this PC on " + NativePresentationRules.ManagedPortsRouterName(status) + ".", FeedbackKind.Success);
		});
	}

	/// <summary>
	/// Runs one reservation call, first replacing the body with a panel that describes the
	/// change instead of the per-server ports that no longer apply to it.
	/// </summary>
	private async Task<ManagedPortsStatus> ChangeHostReservationAsync(PipeOperation operation, string title, ManagedPortsHostAdapter adapter)
	{
		// Set before the view is told, so the property already holds the title when
		// ApplyHostReservationChange runs.
		this.HostReservationChange = title;
		view.ApplyHostReservationChange();
		ShowReservationProgress(OperationProgressPresentationRules.Starting());
		try
		{
			return await OperationProgressWatcher.RunAsync(
				operationId => shell.Client.SendAsync<ManagedPortsHostReservationPayload, ManagedPortsStatus>(operation, new ManagedPortsHostReservationPayload(adapter.HardwareAddress, adapter.Ipv4), operationId),
				shell.Client.ReadOperationProgressAsync,
				progress => ShowReservationProgress(OperationProgressPresentationRules.Next(_reservationProgress, progress)));
		}
		finally
		{
			// On success this briefly redraws the previous reservation before the caller renders
			// the new status; on failure it restores the panel from the last status, or resets it
			// when there is none.
			ShowReservationProgress(OperationProgressView.Hidden);
			this.HostReservationChange = null;
			if (Status is { } status) view.RenderHostReservation(status);
			else view.ApplyHostReservationChange();
		}
	}

	public async Task RemoveHostReservationAsync()
	{
		// The same guards as reserving, but the status must allow removal.
		if (!CheckSavedRules() || Status?.HostReservation is not { CanRemove: true } reservation) return;
		string routerName = NativePresentationRules.ManagedPortsRouterName(Status);
		if (!shell.Confirm("Remove this PC's reservation", "Remove the reservation for " + reservation.Adapter.Ipv4 + "?", "Peldedex will remove only the reservation it made for this PC on " + routerName + ". This PC keeps its address until its lease ends; after that the router may give it a different one, and your forwards would then need taking over again.", "Remove reservation", "Cancel", DsmDialogKind.Danger)) return;
		await shell.RunUiOperationAsync(async () =>
		{
			shell.Feedback($"Removing the reservation for {reservation.Adapter.Ipv4} from {routerName}…", FeedbackKind.Info);
			var status = await ChangeHostReservationAsync(PipeOperation.RemoveManagedPortsHostReservation, "Removing reservation", reservation.Adapter);
			Render(status);
			shell.Feedback($"The reservation for {reservation.Adapter.Ipv4} was removed from {NativePresentationRules.ManagedPortsRouterName(status)}.", FeedbackKind.Success);
		});
	}

	/// <summary>
	/// Asks before sending a report about the router as Peldedex identified it, then shows the outcome.
	/// </summary>
	public async Task ReportRouterAsync(bool wrongRouter)
    {
        // Checked before the dialog but set only after consent, so cancelling leaves the flag
        // untouched.
        if (RefreshInProgress) return;
        string routerName = NativePresentationRules.ManagedPortsRouterName(Status);
        if (!shell.Confirm(
            wrongRouter ? "Wrong router" : "Report this router",
            wrongRouter ? "Tell the developers this isn't " + routerName + "?" : "Send a report about this router to the developers?",
            "Peldedex sends the router's name and address as Peldedex identified it, and this PC's log with private details removed. It never sends a router password. No peldedex.ca account is needed." + (wrongRouter ? " Peldedex then sets this router aside and changes nothing on it." : string.Empty),
            "Send report", "Cancel", DsmDialogKind.Info))
            return;
        RefreshInProgress = true;
        shell.Feedback("Sending the report…", FeedbackKind.Info);
        try
        {
            var result = await WithCheckProgressAsync(operationId => shell.Client.SendAsync<ReportManagedPortsRouterPayload, ReportManagedPortsRouterResult>(PipeOperation.ReportManagedPortsRouter, new ReportManagedPortsRouterPayload(wrongRouter), operationId));
            // The returned status is rendered even when the report was not sent; Failure falls
            // back to a fixed message.
            Render(result.Status);
            if (result.Sent) shell.Feedback(result.Reference is not null ? "Report sent. Its reference is " + result.Reference + "." : "Report sent.", FeedbackKind.Success);
            else shell.Feedback("The report was not sent: " + (result.Failure ?? "peldedex.ca did not take it."), FeedbackKind.Error);
        }
        catch (Exception caught) when (caught is IOException || caught is InvalidOperationException || caught is TimeoutException) { shell.Feedback("The report was not sent: " + caught.Message, FeedbackKind.Error); }
        finally { RefreshInProgress = false; }
    }

    /// <summary>
    /// Only shows feedback; the caller opens the page.
    /// </summary>
    public void ReportRouterPageNotOpened() => shell.Feedback("Windows couldn't open the router page. Copy the router address into a browser instead.", FeedbackKind.Warning);

    /// <summary>
    /// Reports whether copying to the clipboard worked.
    /// </summary>
    public void ReportManualCopy(bool copied) => shell.Feedback(copied ? "Copied." : "Windows didn't allow copying right now. Try again.", copied ? FeedbackKind.Success : FeedbackKind.Warning);
    /// <summary>
    /// Same outcome handling as ReportManualCopy, with a message naming the two addresses.
    /// </summary>
    public void ReportCopied(bool copied) => shell.Feedback(copied ? "This PC's hardware address and IP address were copied." : "Windows didn't allow copying right now. Try again.", copied ? FeedbackKind.Success : FeedbackKind.Warning);

    /// <summary>
    /// Keeps the last reservation progress for Next to merge with, then shows it.
    /// </summary>
    private void ShowReservationProgress(OperationProgressView progress)
    {
        _reservationProgress = progress;
        view.ShowHostReservationProgress(progress);
    }

}
