using System;

namespace Peldedex.Desktop;

/// <summary>
/// Every value shown in the demo strip's panel.
/// </summary>
internal sealed record DemoStripPresentation(
    string Text,
    string? Detail,
    double? Progress,
    bool Urgent,
    string Label = "Demo:");
