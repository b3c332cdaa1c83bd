/*
 * Holds one observed XNA product: its code, a numeric state and a version.
 */
using Peldedex.Core.Paths;

namespace Peldedex.Service;

internal sealed record TerrariaXnaProductObservation(string ProductCode, int State, string Version);
