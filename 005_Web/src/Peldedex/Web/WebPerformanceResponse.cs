namespace Peldedex.Web;

/// <summary>
/// Panelin yönetim görünümü için normalize edilmiş performans yanıtı.
/// </summary>
internal sealed record WebPerformanceResponse(
    bool Success,
    string Version,
    WebPerformanceDashboard Performance);
