namespace Peldedex.Core.Ipc;

/// <summary>Visible step names shared by Web Access backup, offsite, and diagnostic downloads.</summary>
public static class DownloadOperationProgress
{
    /// <summary>Backup download steps in display order.</summary>
    public static IReadOnlyList<string> BackupSteps { get; } =
    [
        "Check backup catalog",
        "Checking file",
        "Prepare download",
        "Save download"
    ];

    /// <summary>Offsite download steps in display order.</summary>
    public static IReadOnlyList<string> OffsiteSteps { get; } =
    [
        "Find offsite copy",
        "Download offsite copy",
        "Decrypt if needed; check",
        "Save download"
    ];

    /// <summary>Diagnostics download steps in display order.</summary>
    public static IReadOnlyList<string> DiagnosticSteps { get; } =
    [
        "Check diagnostics",
        "Collect and zip if needed",
        "Check file if needed",
        "Save download"
    ];
}
