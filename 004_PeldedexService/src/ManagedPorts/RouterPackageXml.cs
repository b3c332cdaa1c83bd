using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml;

namespace Peldedex.Service.ManagedPorts;

/// <summary>
/// A SOAP body's payload as JSON: an element becomes a named node, a repeated element becomes a JSON
/// array, and any attribute other than a namespace declaration or the envelope's encodingStyle is
/// refused. Parsing limits the router's input to well-formed XML of bounded depth and size before
/// anything is decoded.
/// </summary>
internal static class RouterPackageXml
{
    /// <summary>
    /// The root element is depth 1. Deeper nesting is refused, which bounds how far ReadElement
    /// recurses on the router's input.
    /// </summary>
    private const int MaximumDepth = 32;

    internal static JsonNode Parse(string body)
    {
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,   // no entity or DTD functionality the router could use
            XmlResolver = null,
            IgnoreComments = true,
            IgnoreProcessingInstructions = true,
            IgnoreWhitespace = false,
            MaxCharactersInDocument = 1048576
        };
        try
        {
            using var reader = XmlReader.Create(new StringReader(body), settings);
            // Skips the XML declaration, comments and whitespace so the reader stands on the first
            // element.
            reader.MoveToContent();
            if (reader.NodeType != XmlNodeType.Element)
            {
                throw new InvalidDataException("The router's answer is not XML.");
            }
            var root = new JsonObject();
            // The root is kept under its local name, so a namespace prefix such as "s:" is
            // dropped.
            Add(root, reader.LocalName, ReadElement(reader, 1));
            return root;
        }
        catch (XmlException exception)
        {
            throw new InvalidDataException("The router's answer is not XML Peldedex can read.", exception);
        }
    }

    private static JsonNode ReadElement(XmlReader reader, int depth)
    {
        if (depth > MaximumDepth)
        {
            throw new InvalidDataException("The router's answer is nested deeper than Peldedex reads.");
        }
        if (reader.HasAttributes)
        {
            for (var i = 0; i < reader.AttributeCount; i++)
            {
                reader.MoveToAttribute(i);
                var isDeclaration = reader.Prefix == "xmlns" || reader.LocalName == "xmlns"
                    || (reader.LocalName == "encodingStyle" && depth <= 2);   // namespace declarations and the envelope's encodingStyle
                if (!isDeclaration)
                {
                    throw new InvalidDataException("The router's answer has XML attributes Peldedex would not write back.");
                }
            }
            // Returns the reader from the last attribute to the element. IsEmptyElement and Read
            // need to start from the element.
            reader.MoveToElement();
        }
        // <a/> gives an empty string, the same value <a></a> gives.
        if (reader.IsEmptyElement)
        {
            return JsonValue.Create(string.Empty);
        }

        var children = new JsonObject();
        var text = new StringBuilder();
        string lastElement = null;
        while (reader.Read())
        {
            switch (reader.NodeType)
            {
                case XmlNodeType.Element:
                    var child = reader.LocalName;
                    // A name may repeat only in an unbroken run, as in <p/><p/>. Input such as
                    // <p/><q/><p/> is refused, because one JSON array could not keep that
                    // interleaving when the row is written back.
                    if (children.ContainsKey(child) && lastElement != child)
                    {
                        throw new InvalidDataException("The router's answer repeats an element out of order.");
                    }
                    Add(children, child, ReadElement(reader, depth + 1));
                    lastElement = child;
                    break;
                case XmlNodeType.Text:
                case XmlNodeType.CDATA:
                // Whitespace is kept, so a leaf's value keeps its spaces. Between child elements,
                // whitespace-only text is dropped by the check below.
                case XmlNodeType.Whitespace:
                case XmlNodeType.SignificantWhitespace:
                    text.Append(reader.Value);
                    break;
                case XmlNodeType.EndElement:
                    if (children.Count == 0)
                    {
                        return JsonValue.Create(text.ToString());
                    }
                    if (text.ToString().Trim().Length > 0)
                    {
                        throw new InvalidDataException("The router's answer mixes text and elements.");
                    }
                    return children;
            }
        }
        // Reached only if input runs out before this element's end tag.
        throw new InvalidDataException("The router's answer ended early.");
    }

    /// <summary>
    /// The first value is stored as is, the second turns the entry into an array of both, and later
    /// ones are appended. For example, p=1, p=2, p=3 gives ["1","2","3"]. ReadElement never returns
    /// an array, so an existing array was made here.
    /// </summary>
    private static void Add(JsonObject parent, string name, JsonNode value)
    {
        if (!parent.TryGetPropertyValue(name, out var existing))
        {
            parent[name] = value;
            return;
        }
        if (existing is JsonArray array)
        {
            array.Add(value);
            return;
        }
        // Detaches the node from this object first, since a node that still has a parent cannot be
        // added to the new array.
        parent.Remove(name);
        parent[name] = new JsonArray(existing, value);
    }

    /// <summary>A row's children written back out as the element text a SOAP body carries them as: a nested
    /// object reappears as its own element, an array element repeats once per entry, and scalar values are
    /// XML-escaped and refused when they hold control characters other than tab and line breaks.</summary>
    internal static string Elements(JsonObject row)
    {
        var builder = new StringBuilder();
        foreach (var (name, value) in row)
        {
            Write(builder, name, value);
        }
        return builder.ToString();
    }

    /// <summary>Only the named scalar fields of a row, in that order; absence is an error, never a
    /// filled-in default, so nothing is changed either way.</summary>
    internal static string Elements(JsonObject row, IReadOnlyList<string> fields)
    {
        var builder = new StringBuilder();
        foreach (var name in fields)
        {
            // A missing field, or one holding an object or array, stops the whole write before
            // anything is built.
            if (!row.TryGetPropertyValue(name, out var value) || value is JsonObject or JsonArray)
            {
                throw new InvalidOperationException("A row does not have the fields the router needs; nothing was changed.");
            }
            Write(builder, name, value);
        }
        return builder.ToString();
    }

    /// <summary>One named element around a row's own <see cref="Elements(JsonObject)"/>.</summary>
    internal static string Element(string name, JsonObject row) => $"<{Checked(name)}>{Elements(row)}</{name}>";

    private static void Write(StringBuilder builder, string name, JsonNode value)
    {
        switch (value)
        {
            case JsonArray array:
                // Writes one element per entry under the same name. An empty array writes nothing.
                foreach (var item in array)
                {
                    Write(builder, name, item);
                }
                break;
            case JsonObject nested:
                builder.Append('<').Append(Checked(name)).Append('>').Append(Elements(nested)).Append("</").Append(name).Append('>');
                break;
            default:
                var text = RouterPackageTables.Text(value);
                // Only tab, LF and CR pass. Any other control character is refused.
                if (text.Any(character => char.IsControl(character) && character != '\t' && character != '\n' && character != '\r'))
                {
                    throw new InvalidOperationException("A value would break the router's table layout; nothing was changed.");
                }
                // Escape turns < > & " ' into entities.
                builder.Append('<').Append(Checked(name)).Append('>').Append(SecurityElement.Escape(text)).Append("</").Append(name).Append('>');
                break;
        }
    }

    private static string Checked(string name)
    {
        try
        {
            // NCName rules reject colons, so a prefixed name can never be written.
            return XmlConvert.VerifyNCName(name);
        }
        catch (XmlException exception)
        {
            throw new InvalidOperationException("A field name is not an XML name; nothing was changed.", exception);
        }
    }
}
