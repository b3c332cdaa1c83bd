/*
 * Builds a JSON Schema for the V2 manifest type from the same serializer options that strict
 * parsing uses. It then rewrites the enum and timestamp nodes to match how those values are
 * actually read. Last, it adds fixed metadata stating that the schema checks structure only and
 * that linting, signature verification and compilation remain separate steps.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Schema;
using Peldedex.Core.Packages;
namespace Peldedex.GameAdapterSdk;
internal static class SdkAuthorSchema
{
    internal static JsonObject Describe()
    {
        // The options are copied from SdkCommand.Json so the exporter sees the same converters and
        // depth limit. MakeReadOnly(true) fills in the default type resolver, which the exporter
        // needs.
        var options=new JsonSerializerOptions(SdkCommand.Json);options.MakeReadOnly(true);
        var exporter=new JsonSchemaExporterOptions{TreatNullObliviousAsNonNullable=true,TransformSchemaNode=(context,node)=>
        {
            // Enums are read by name with integers refused, so an enum node whose values are all
            // strings is typed as string.
            if(context.TypeInfo.Type.IsEnum&&node is JsonObject enumNode&&enumNode["enum"] is JsonArray values&&values.All(value=>value is JsonValue json&&json.TryGetValue<string>(out _)))enumNode["type"]="string";
            if(context.TypeInfo.Type!=typeof(DateTimeOffset))return node;
            // Replaces the DateTimeOffset schema with the exact 20-character form that
            // CanonicalUtcSecondsConverter accepts. That form is four date digits, three dashes
            // and separators, six time digits with colons, and a trailing Z.
            return new JsonObject{["type"]="string",["format"]="date-time",["minLength"]=20,["maxLength"]=20,["pattern"]="^[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}Z$",["$comment"]="SDK requires canonical UTC seconds. Calendar validity and codec timestamp rules still require author-lint."};
        }};
        var schema=JsonSchemaExporter.GetJsonSchemaAsNode(options,typeof(GameAdapterPackageV2Manifest),exporter).AsObject();
        schema["$schema"]="https://json-schema.org/draft/2020-12/schema";schema["$id"]="urn:peldedex:game-adapter-v2:authoring-schema";
        schema["title"]="Peldedex V2 manifest structural authoring schema";
        schema["description"]="Generated from the actual Core manifest and strict SDK serializer contract. This is not the signed envelope, a verified package, full semantic validation or release certification.";
        // These flags describe what the schema does not prove; they are constants and are not
        // computed from any input.
        schema["x-peldedex"]=new JsonObject{["PackageSchemaVersion"]=2,["PackageType"]="PeldedexDeclarativeGameAdapter",["Scope"]="StructuralAuthoringOnly",["SemanticValidationRequired"]=true,["FullSemanticSchema"]=false,["SignatureVerified"]=false,["CompilerChecked"]=false,["HostCompatibilityChecked"]=false,["InstalledIdentityChecked"]=false,["ProviderRegistered"]=false,["ReleaseCertified"]=false,["AcceptanceVerifiedByTool"]=false,["RequiredValidation"]="Run author-lint for codec bounds, paths, versions, identities, cross-field and provider restrictions; signed package verification and the compatible Core compiler remain mandatory before runtime use.",
            ["RandomNameMinimumHost"]="0.9.112",
            ["RandomNameSemantics"]="Text-only missing-value default Peldedex ####, four cryptographically random decimal digits; supplied/imported values and fixed maps remain unchanged. Semantic bounds require author-lint.",
            ["Limitations"]="Required/nullable/property and enum structure does not prove safe values or combinations. Duplicate properties, strict input byte/depth bounds, native behavior and V01-V22 acceptance need their existing separate checks. Listing a provider enum does not register or execute it."};
        return schema;
    }
}
