/*
 * An immutable record pairing progress-registry fields with activity-record fields for one change.
 */
using Peldedex.Core.Activity;

namespace Peldedex.Service.Activity;

internal sealed record ProgressedChange(
	string Title,
	IReadOnlyList<string> Steps,
	string Topic,
	PeldedexActivityOperation ActivityKind,
	string ActivityTitle,
	string CompletedMessage);
