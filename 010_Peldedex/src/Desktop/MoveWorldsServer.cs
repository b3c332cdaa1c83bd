/*
 * Pairs a server profile id with its name.
 */
using System;

namespace Peldedex.Desktop;

public sealed record MoveWorldsServer(Guid ProfileId, string Name);
