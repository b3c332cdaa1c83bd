/*
 * Toggles the update-all control and shows or hides its progress.
 */
namespace Peldedex.Desktop;

internal interface IUpdateAllView
{
	void SetUpdateAllEnabled(bool enabled);
	void ShowUpdateAllProgress(OperationProgressView view);
	void HideUpdateAllProgress();
}
