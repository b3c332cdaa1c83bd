/*
 * Immutable value pairing a calendar date with a text label.
 */
namespace Peldedex.Core.Ipc;

public sealed record PlayerActivityDate(
    DateOnly Date,
    string Label);
