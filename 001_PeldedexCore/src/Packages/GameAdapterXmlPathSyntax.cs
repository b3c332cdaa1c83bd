using System;
using System.Collections.Generic;
using System.Linq;

namespace Peldedex.Core.Packages;

/// <summary>
/// Represents one element step within a limited game-adapter XML path.
/// </summary>
/// <param name="Name">The XML element name.</param>
/// <param name="KeyAttribute">The optional stable key attribute name.</param>
/// <param name="KeyValue">The optional stable key attribute value.</param>
public sealed record GameAdapterXmlPathStep(string Name, string? KeyAttribute, string? KeyValue);

/// <summary>
/// Represents a limited XPath subset for a packaged XML file.
/// </summary>
/// <param name="Steps">The ordered child element steps.</param>
/// <param name="Attribute">The optional final attribute name; otherwise the final element text is addressed.</param>
public sealed record GameAdapterXmlPath(IReadOnlyList<GameAdapterXmlPathStep> Steps, string? Attribute);

/// <summary>
/// Defines lexical and structural rules for limited game-adapter XML paths.
/// </summary>
public static class GameAdapterXmlPathSyntax
{
    /// <summary>
    /// The maximum path length in UTF-8 characters.
    /// </summary>
    public const int MaximumLength = 256;

    /// <summary>
    /// The maximum number of element steps after predicate sections.
    /// </summary>
    public const int MaximumSteps = 8;

    /// <summary>
    /// The maximum XML name length.
    /// </summary>
    public const int MaximumNameLength = 64;

    /// <summary>
    /// The maximum key predicate value length in UTF-8 characters.
    /// </summary>
    public const int MaximumKeyLength = 128;

    /// <summary>
    /// Returns whether the supplied value is a token-class XML name without a namespace prefix.
    /// </summary>
    public static bool IsName(string? value) =>
        value is { Length: > 0 } &&
        value.Length <= MaximumNameLength &&
        (char.IsAsciiLetter(value[0]) || value[0] == '_') &&
        value.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_') &&
        !value.StartsWith("xml", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns whether the supplied value is a printable XML attribute value that cannot break bracket parsing.
    /// </summary>
    public static bool IsKeyValue(string? value) =>
        value is { Length: > 0 } &&
        value.Length <= MaximumKeyLength &&
        value.All(character =>
            character >= ' ' &&
            character <= '~' &&
            character is not ('[' or ']' or '"' or '\'' or '/' or '<' or '>' or '@' or '&'));

    /// <summary>
    /// Parses an operation XML destination into ordered element steps and an optional final attribute.
    /// </summary>
    public static bool TryParse(string? destination, out GameAdapterXmlPath? path)
    {
        path = null;

        if (destination is not { Length: > 0 and <= MaximumLength })
        {
            return false;
        }

        string? attribute = null;
        var body = destination;
        // The last '@' marks a final attribute only when no ']' follows it; an '@' inside a
        // predicate stays in the step and then fails IsKeyValue. For "Root/Video@Width" the
        // attribute is "Width" and the body "Root/Video".
        var attributeStart = destination.LastIndexOf('@');

        if (attributeStart >= 0 && destination.IndexOf(']', attributeStart) < 0)
        {
            attribute = destination[(attributeStart + 1)..];
            body = destination[..attributeStart];

            if (!IsName(attribute))
            {
                return false;
            }
        }

        // Empty segments from a leading, trailing or doubled slash fail IsName, and a slash inside
        // a predicate value splits that step so its predicate checks fail.
        var rawSteps = body.Split('/');

        // At most MaximumSteps steps: "a/b/c/d/e/f/g/h/i" has nine and is rejected.
        if (rawSteps.Length is < 1 or > MaximumSteps)
        {
            return false;
        }

        var steps = new List<GameAdapterXmlPathStep>(rawSteps.Length);

        foreach (var raw in rawSteps)
        {
            var predicateStart = raw.IndexOf('[');

            if (predicateStart < 0)
            {
                if (!IsName(raw))
                {
                    return false;
                }

                steps.Add(new GameAdapterXmlPathStep(raw, null, null));
                continue;
            }

            // A step containing '[' must end with ']', so trailing text such as "Item[id=1]x" is
            // rejected.
            if (!raw.EndsWith(']'))
            {
                return false;
            }

            var name = raw[..predicateStart];
            var predicate = raw[(predicateStart + 1)..^1];
            // The first '=' splits the predicate, and later '=' characters stay in the value, so
            // "Item[id=a=b]" has key attribute "id" and value "a=b". An index of zero or less
            // means a missing or empty attribute name.
            var equals = predicate.IndexOf('=');

            if (equals <= 0 ||
                !IsName(name) ||
                !IsName(predicate[..equals]) ||
                !IsKeyValue(predicate[(equals + 1)..]))
            {
                return false;
            }

            steps.Add(
                new GameAdapterXmlPathStep(
                    name,
                    predicate[..equals],
                    predicate[(equals + 1)..]));
        }

        // A single element step is accepted only with a final attribute: "Config" is rejected,
        // while "Config@Mode" is accepted.
        if (steps.Count == 1 && attribute is null)
        {
            return false;
        }

        path = new GameAdapterXmlPath(steps, attribute);
        return true;
    }
}
