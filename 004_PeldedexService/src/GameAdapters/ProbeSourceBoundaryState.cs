/*
 * Three states for a probe source boundary; Unusable is 0 and the default.
 */
using System.Security.Cryptography;
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Microsoft.Win32;

namespace Peldedex.Service.GameAdapters;

internal enum ProbeSourceBoundaryState
{
    Unusable,
    Absent,
    Present
}
