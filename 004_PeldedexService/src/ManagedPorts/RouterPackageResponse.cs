/*
 * Holds a router's reply and parses its body on demand as JSON or, through RouterPackageXml, as
 * XML, returning null instead of throwing when the body does not parse.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Peldedex.Service.ManagedPorts;

/// <summary>The status and body of a request the router answered.</summary>
internal sealed record RouterPackageResponse(int Status, string Body)
{
    internal JsonNode? Json()
    {
        try
        {
            return JsonNode.Parse(Body);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    internal JsonNode? Xml()
    {
        try
        {
            return RouterPackageXml.Parse(Body);
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }
}
