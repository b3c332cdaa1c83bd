namespace Peldedex.Service.Edition;

/// <summary>The optional demo test override read from <c>demo-test-settings.json</c>.</summary>
internal sealed record DemoTestSettings(int? TestMinutesPerStart);
