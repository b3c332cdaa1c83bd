/*
 * Answers the monitoring requests that arrive over the pipe. Each handler unpacks the call's
 * payload, hands the work to a service reached through the shared PipeHandlerContext, and wraps
 * the answer in a succeeded response carrying the call's request id. Activity reads go through
 * ProjectStops so rows show pending stops and Steam console history. The live view and the first
 * history page with running rows also get the host sleep countdown from WithSleepTimerAsync. The
 * static Operations table binds each operation to its handler and the client set allowed to call
 * it.
 */
using Peldedex.Core.Activity;
using Peldedex.Core.Discord;
using Peldedex.Core.Ipc;
using Peldedex.Service.Diagnostics;
using Peldedex.Service.Hosting;
using Peldedex.Service.SteamCmd;
using Peldedex.Service.Supervisor;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Pipe;

/// <summary>
/// The pipe operations for monitoring: live performance, recent activity, stopping an operation, the Steam log, a diagnostics bundle and the developer log.
/// </summary>
internal sealed class DiagnosticsPipeHandlers(PipeHandlerContext context)
{
	private async Task<PipeResponse> SendLogToDevelopersAsync(PipeCall call)
	{
		// The developer log coordinator is optional on the context. When it is absent, this
		// handler throws instead of returning a response.
		var coordinator = context.DeveloperLog ?? throw new InvalidOperationException("DeveloperLog");
		context.Logger.LogInformation("{Origin} asked to send the log to the developers", PipeHandlerContext.OriginFor(call.ClientKind));
		var description = call.Payload<SendLogToDevelopersPayload>().Description;
		var requestId = call.RequestId;
		// The send runs as a tracked change. The first delegate does the work and reports steps.
		// The second picks the final message: the change's completed message when Sent, otherwise
		// a not-sent explanation built from the result. The third maps Sent to Succeeded and
		// anything else to Failed.
		var result = await context.WithProgressAsync(call.Request, call.ClientKind, DeveloperLogCoordinator.SendChange, steps => coordinator.SendAsync(description, call.CancellationToken, steps), delivered => delivered.Sent ? DeveloperLogCoordinator.SendChange.CompletedMessage : Core.Diagnostics.DeveloperLogReport.NotSentMessage(delivered), delivered => delivered.Sent ? PeldedexActivityStatus.Succeeded : PeldedexActivityStatus.Failed).ConfigureAwait(false);
		return PipeResponse.Succeeded(requestId, result);
	}

	private async Task<PipeResponse> GetPerformanceDashboardAsync(PipeCall call)
	{
		var requestId = call.RequestId;
		var dashboard = await context.PerformanceHistory.GetDashboardAsync(call.CancellationToken);
		return PipeResponse.Succeeded(requestId, dashboard);
	}

	private async Task<PipeResponse> GetPlayerActivityReportAsync(PipeCall call)
	{
		var requestId = call.RequestId;
		var report = await context.PerformanceHistory.GetPlayerActivityReportAsync(call.CancellationToken);
		return PipeResponse.Succeeded(requestId, report);
	}

	private async Task<PipeResponse> CreateDiagnosticBundleAsync(PipeCall call)
	{
		var requestId = call.RequestId;
		// The bundle runs as a tracked change under the supervisor's diagnostic change with
		// exposeDetail set. Unlike the developer log send, it supplies no message or status
		// selectors of its own.
		var result = await context.WithProgressAsync(call.Request, call.ClientKind, GameServerSupervisor.DiagnosticChange, steps => context.Supervisor.CreateDiagnosticBundleAsync(call.CancellationToken, steps), exposeDetail: true);
		return PipeResponse.Succeeded(requestId, result);
	}

	private async Task<PipeResponse> GetPeldedexActivityAsync(PipeCall call)
	{
		var requestId = call.RequestId;
		var report = await context.Supervisor.GetInstalledProfileActivityAsync(context.ActivityStore, call.CancellationToken);
		// The projections are applied before the countdown is added, so the countdown row never
		// passes through the stop or console projection.
		report = await WithSleepTimerAsync(ProjectStops(report), call.CancellationToken);
		return PipeResponse.Succeeded(requestId, report);
	}

	private async Task<PipeResponse> GetPeldedexActivityHistoryPageAsync(PipeCall call)
	{
		var payload = call.Payload<PeldedexActivityHistoryPagePayload>();
		var report = await context.Supervisor.GetInstalledProfileActivityAsync(context.ActivityStore, call.CancellationToken);
		// The page is cut from the full installed-profile report, using the client's page index
		// and IncludeRunning flag.
		var page = PeldedexActivityHistory.Page(report, payload.PageIndex, payload.IncludeRunning);
		// Only the page's rows are projected. They are wrapped in a report with the page's
		// timestamp so the same ProjectStops can be reused.
		var projected = ProjectStops(new PeldedexActivityReportResult(page.GeneratedAtUtc, page.Activities));
		// The countdown is added only to page 0 and only when running rows are requested, so it
		// appears once and not on every page.
		if (payload.IncludeRunning && page.PageIndex == 0)
		{
			projected = await WithSleepTimerAsync(projected, call.CancellationToken);
		}
		// The page keeps its own paging fields. Only its Activities are replaced by the projected
		// list, which may include the countdown.
		return PipeResponse.Succeeded(call.RequestId, page with { Activities = projected.Activities });
	}

	private async Task<PipeResponse> StopActivityAsync(PipeCall call)
	{
		var requestId = call.RequestId;
		// The origin comes from the client kind. It is used for logging and is passed to the stop
		// coordinator.
		var result = await StopActivityAsync(call.Payload<StopActivityPayload>().ActivityId, PipeHandlerContext.OriginFor(call.ClientKind), call.CancellationToken);
		return PipeResponse.Succeeded(requestId, result);
	}

	private async Task<PipeResponse> GetSteamConsoleAsync(PipeCall call)
	{
		var requestId = call.RequestId;
		var result = await GetSteamConsoleAsync(call.Payload<SteamConsolePayload>(), call.CancellationToken);
		return PipeResponse.Succeeded(requestId, result);
	}

	/// <summary>
	/// This handler is synchronous, so the Operations table wraps its result in Task.FromResult.
	/// </summary>
	private PipeResponse GetOperationProgress(PipeCall call) => PipeResponse.Succeeded(call.RequestId, ReadOperationProgress(call.Payload<OperationProgressPayload>(), call.ClientKind));

	/// <summary>
	/// A payload naming an OperationId reads that operation's progress for this client kind.
	/// Without one, progress is read by the payload's Topic.
	/// </summary>
	private OperationProgressResult ReadOperationProgress(OperationProgressPayload payload, PipeClientKind clientKind) => payload.OperationId is { } operationId ? context.OperationProgress.Read(operationId, clientKind) : context.OperationProgress.ReadTopic(payload.Topic);

	/// <summary>
	/// Appends the projected sleep countdown to the Operations Center's safety view. Failing to read host power must not hide the safety log, so a failure simply omits the countdown.
	/// </summary>
	private async Task<PeldedexActivityReportResult> WithSleepTimerAsync(PeldedexActivityReportResult report, CancellationToken cancellationToken)
	{
		// Cancellation is excluded from the catch, so a cancelled call still cancels instead of
		// quietly returning a report without the countdown.
		try
		{
			var power = await context.HostPowerCoordinator.GetStatusAsync(cancellationToken).ConfigureAwait(false);
			// The countdown is built from the host's EmptySleep status, the current UTC time and
			// the local time zone.
			return report with { Activities = Core.Power.SleepTimerActivity.AddTo(report.Activities, power.EmptySleep, DateTimeOffset.UtcNow, TimeZoneInfo.Local) };
		}
		catch (Exception exception) when (exception is not OperationCanceledException)
		{
			return report;
		}
	}

	/// <summary>
	/// Surfaces an in-flight Stop on its row before the blocking work finishes, and shows the steam console's history on the install that produced it.
	/// </summary>
	private PeldedexActivityReportResult ProjectStops(PeldedexActivityReportResult report)
	{
		// Both projectors are optional, and a missing one leaves the report unchanged. Stops are
		// applied first, so the console projection sees rows that already show pending stops.
		var projected = context.Stops?.Project(report) ?? report;
		return context.SteamConsoles?.Project(projected) ?? projected;
	}

	private async Task<SteamConsoleResult> GetSteamConsoleAsync(SteamConsolePayload payload, CancellationToken cancellationToken)
	{
		var consoles = context.SteamConsoles;
		if (consoles is null)
		{
			// Without a console store, every request answers Unavailable instead of failing.
			return SteamConsoleResult.Unavailable;
		}
		// A profile id takes precedence over an activity id and reads that profile's console
		// directly.
		if (payload.ProfileId is { } profileId)
		{
			return SteamConsoleStore.Read(consoles.FindForProfile(profileId), payload);
		}
		// Otherwise the activity must be among the recent ones, or the answer is Unavailable.
		// Every console found for that activity is passed to ReadForActivity together.
		var activities = await context.ActivityStore.GetRecentAsync(cancellationToken).ConfigureAwait(false);
		var activity = activities.Activities.FirstOrDefault(item => item.ActivityId == payload.ActivityId);
		return activity is null ? SteamConsoleResult.Unavailable : SteamConsoleStore.ReadForActivity(consoles.FindAllForActivity(activity), activity.ActivityId, payload);
	}

	private async Task<StopActivityResult> StopActivityAsync(Guid activityId, PeldedexActivityOrigin requestedBy, CancellationToken cancellationToken)
	{
		// The sleep countdown is a synthetic row with a fixed id. Stopping it keeps the PC awake
		// once instead of cancelling an operation, and the request never reaches the stop
		// coordinator.
		if (activityId == Core.Power.SleepTimerActivity.ActivityId)
		{
			await context.HostPowerCoordinator.StayAwakeOnceAsync(cancellationToken).ConfigureAwait(false);
			context.Logger.LogInformation("{Origin} stopped the sleep countdown; this PC stays awake this once", requestedBy);
			return new StopActivityResult(activityId, StopActivityOutcome.Stopped, "This PC stays awake this once. The next player to leave starts a new countdown.");
		}
		var recent = await context.ActivityStore.GetRecentAsync(cancellationToken).ConfigureAwait(false);
		// A row counts only if its id matches and its status is Running. A finished activity
		// leaves this null.
		var running = recent.Activities.FirstOrDefault(activity => activity.ActivityId == activityId && activity.Status == PeldedexActivityStatus.Running);
		var stops = context.Stops;
		if (stops is null)
		{
			// Without a stop coordinator, a missing running row gives NotFound. A running row
			// gives NotStoppable, with the default reason for its operation.
			return new StopActivityResult(activityId, running is null ? StopActivityOutcome.NotFound : StopActivityOutcome.NotStoppable, running is null ? "That operation is no longer running." : PeldedexActivityStopRules.DefaultUnavailableReason(running.Operation));
		}
		// The running row may be null here. The coordinator receives it either way and decides the
		// outcome.
		var result = await stops.RequestStopAsync(activityId, requestedBy, running, cancellationToken).ConfigureAwait(false);
		if (result.Outcome == StopActivityOutcome.Stopped)
		{
			// A log line is written only for a Stopped outcome. Title may be null when no running
			// row was found.
			context.Logger.LogInformation("{Origin} asked to stop operation {ActivityId} ({Title})", requestedBy, activityId, running?.Title);
		}
		return result;
	}

	/// <summary>
	/// Entries open to All need no denial text. Entries limited to DesktopAndWeb carry the
	/// DeniedMessage shown to other clients. Each lambda reaches this class through the handler
	/// set's Diagnostics member.
	/// </summary>
	internal static IEnumerable<PipeOperationEntry> Operations { get; } = [
		new(PipeOperation.GetPerformanceDashboard, PipeClients.All, (h, call) => h.Diagnostics.GetPerformanceDashboardAsync(call)),
		new(PipeOperation.GetPlayerActivityReport, PipeClients.All, (h, call) => h.Diagnostics.GetPlayerActivityReportAsync(call)),
		new(PipeOperation.CreateDiagnosticBundle, PipeClients.All, (h, call) => h.Diagnostics.CreateDiagnosticBundleAsync(call)),
		new(PipeOperation.GetPeldedexActivity, PipeClients.All, (h, call) => h.Diagnostics.GetPeldedexActivityAsync(call)),
		new(PipeOperation.GetPeldedexActivityHistoryPage, PipeClients.DesktopAndWeb, (h, call) => h.Diagnostics.GetPeldedexActivityHistoryPageAsync(call)) { DeniedMessage = "The Operations Center history is available only in Peldedex Desktop and Local Web." },
		new(PipeOperation.StopActivity, PipeClients.DesktopAndWeb, (h, call) => h.Diagnostics.StopActivityAsync(call)) { DeniedMessage = "Stopping operations is available from Peldedex Desktop, Local Web and the Remote Portal." },
		new(PipeOperation.GetSteamConsole, PipeClients.DesktopAndWeb, (h, call) => h.Diagnostics.GetSteamConsoleAsync(call)) { DeniedMessage = "The Steam console is available only in Peldedex Desktop and Local Web." },
		new(PipeOperation.GetOperationProgress, PipeClients.DesktopAndWeb, (h, call) => Task.FromResult(h.Diagnostics.GetOperationProgress(call))) { DeniedMessage = "Progress of a change is available only in Peldedex Desktop and Local Web." },
		new(PipeOperation.SendLogToDevelopers, PipeClients.DesktopAndWeb, (h, call) => h.Diagnostics.SendLogToDevelopersAsync(call)) { DeniedMessage = "Sending the log to the developers is available only in Peldedex Desktop and Local Web." }
	];
}
