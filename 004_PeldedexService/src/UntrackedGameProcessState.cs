/*
 * Reports whether a trusted untracked process was found, or whether inspection failed.
 */
using Peldedex.Core;

namespace Peldedex.Service;

internal enum UntrackedGameProcessState
{
    NoTrustedProcess,
    TrustedProcessFound,
    InspectionFailed,
}
