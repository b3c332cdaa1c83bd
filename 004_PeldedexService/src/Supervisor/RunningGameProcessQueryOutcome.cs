/*
 * Process query result: found, not found, or inspection failed.
 */
namespace Peldedex.Service.Supervisor;

internal enum RunningGameProcessQueryOutcome { Found, NotFound, InspectionFailed }
