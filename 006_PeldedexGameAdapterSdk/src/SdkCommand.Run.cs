/*
 * Dispatches the verb in args[0] to the matching SDK action and writes one JSON result to output.
 * Verbs that take flags read them through Flags, which accepts only the names that verb allows,
 * each given once with a value; verbs that take none go through RequireNoFlags. Every refusal
 * thrown below is caught in Run, written by WriteError as a Refused object with a category, and
 * turned into an exit status by ExitCode, so a caller can check either the JSON or the number.
 */
using System.Text;
using System.Text.Json;
using Peldedex.Core.Packages;
namespace Peldedex.GameAdapterSdk;
internal static partial class SdkCommand
{
    /// <summary>
    /// Runs one verb and writes its JSON to output. Exit codes: 0 done, 1 the package, manifest or
    /// fixtures were refused, and from 2 up the category of a wrong input (see ExitCode).
    /// </summary>
    internal static int Run(string[] args,TextWriter output)
    {
        try
        {
            // With no arguments the switch sees an empty verb and falls to default, so the result
            // is the Arguments category and exit code 2.
            switch(args.Length==0?"":args[0])
            {
                case "describe-contract":RequireNoFlags(args);Write(output,SdkContract.Describe());return 0;
                case "describe-author-schema":RequireNoFlags(args);output.WriteLine(SdkAuthorSchema.Describe().ToJsonString(Json));return 0;
                case "author-lint":
                {
                    var values=Flags(args,"--manifest","--host-version","--evidence");
                    // Both flags are required here because, unlike validate, author-lint has no
                    // fallback host version.
                    if(!values.ContainsKey("--manifest")||!values.ContainsKey("--host-version"))throw new SdkInputException("Arguments");
                    // The false flag sets this apart from validate, which passes true and reads an
                    // archive under a larger cap than a manifest.
                    Write(output,Validate(ReadBounded(values["--manifest"],262_144),false,ParseVersion(values["--host-version"]),values.TryGetValue("--evidence",out var evidence)?ReadBounded(evidence,65_536):null));
                    return 0;
                }
                case "validate":
                {
                    var values=Flags(args,"--archive","--host-version","--evidence");
                    if(!values.ContainsKey("--archive"))throw new SdkInputException("Arguments");
                    // Without --host-version the SDK's own assembly version stands in for the
                    // host, through OwnVersion.
                    Write(output,Validate(ReadBounded(values["--archive"],1_048_576),true,values.TryGetValue("--host-version",out var host)?ParseVersion(host):OwnVersion(),values.TryGetValue("--evidence",out var evidence)?ReadBounded(evidence,65_536):null));
                    return 0;
                }
                case "run-fixtures":return RunFixtures(args,output);
                case "canonical-payload":
                {
                    var values=Flags(args,"--manifest");
                    if(!values.ContainsKey("--manifest"))throw new SdkInputException("Arguments");
                    output.WriteLine(CanonicalPayload(ReadBounded(values["--manifest"],262_144)));
                    return 0;
                }
                default:throw new SdkInputException("Arguments");
            }
        }
        catch(SdkInputException error){WriteError(output,error.Category);return ExitCode(error.Category);}
        catch(GameAdapterHostVersionCompatibilityException){WriteError(output,"HostCompatibility");return ExitCode("HostCompatibility");}
        catch(JsonException){WriteError(output,"Json");return ExitCode("Json");}
        catch(Exception error) when(error is InvalidDataException or DecoderFallbackException){WriteError(output,"Refused",error.Message);return 1;}
        catch(Exception error) when(error is FileNotFoundException or DirectoryNotFoundException or UnauthorizedAccessException){WriteError(output,"InputShape");return ExitCode("InputShape");}
    }
    /// <summary>
    /// 2 arguments, 3 input file size or shape, 4 JSON, 5 host version, 6 fixture file rules.
    /// </summary>
    internal static int ExitCode(string category)=>category switch
    {
        "Arguments"=>2,
        "Size" or "InputShape" or "InputChanged"=>3,
        "Json" or "DuplicateProperty"=>4,
        "HostVersion" or "HostCompatibility"=>5,
        _ when category.StartsWith("Fixture",StringComparison.Ordinal)=>6,
        _=>1
    };
    private static Version OwnVersion(){var version=typeof(SdkCommand).Assembly.GetName().Version??new Version(0,0,0);return new Version(version.Major,version.Minor,Math.Max(0,version.Build));}
    private static void RequireNoFlags(string[] args){if(args.Length!=1)throw new SdkInputException("Arguments");}
    private static Dictionary<string,string> Flags(string[] args,params string[] allowed)
    {
        var values=new Dictionary<string,string>(StringComparer.Ordinal);
        // Pairs are read from index 1. For ["validate","--archive","a.zip"], i=1 takes "a.zip"
        // from index 2. A trailing flag with no value, a name not allowed, a blank value or a
        // repeated flag all throw Arguments.
        for(int i=1;i<args.Length;i+=2)if(i+1>=args.Length||!allowed.Contains(args[i])||string.IsNullOrWhiteSpace(args[i+1])||!values.TryAdd(args[i],args[i+1]))throw new SdkInputException("Arguments");
        return values;
    }
    private static void WriteError(TextWriter output,string category,string? message=null)=>Write(output,new{State="Refused",Category=category,Message=message});
}
