/*
 * Parses, validates and reports on adapter manifests and signed packages for the SDK tool. Every
 * JSON input goes through ParseStrict, which enforces size, a UTF-8 check, depth and unique
 * property names before deserializing with the shared strict options. Validate takes either the
 * signed route (archive verification with the embedded trust list, then compilation) or the
 * unsigned authoring route, then builds a report with host compatibility, a verification ledger,
 * password policy and capability declarations. RunFixtures reads bounded files from the
 * command-line flags and hands them to the fixture runner.
 */
using System.Security.Cryptography;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Peldedex.Core.Packages;
namespace Peldedex.GameAdapterSdk;
/// <summary>
/// Carries a short failure category, such as Size or Arguments, as both its message and its
/// Category.
/// </summary>
internal sealed class SdkInputException(string category):Exception(category){internal string Category=>category;}
internal sealed record CapabilityCheck(string Id,bool Declared,string Limitation);
internal static partial class SdkCommand
{
    internal static readonly JsonSerializerOptions Json=CreateJson();
    /// <summary>
    /// Validates the manifest, then writes the canonical unsigned envelope under the primary key id
    /// and returns only the raw Payload JSON text.
    /// </summary>
    internal static string CanonicalPayload(byte[] bytes)
    {
        var manifest=ParseStrict<GameAdapterPackageV2Manifest>(bytes,262_144);GameAdapterPackageV2Compiler.ValidateAuthoringManifestAndThrow(manifest);
        using var document=JsonDocument.Parse(GameAdapterPackageV2Codec.WriteCanonicalUnsignedEnvelope(manifest,OfficialPublicTrust.KeyId));
        return document.RootElement.GetProperty("Payload").GetRawText();
    }
    private static int RunFixtures(string[] args,TextWriter output)
    {
        var values=new Dictionary<string,string>(StringComparer.Ordinal);
        // Arguments after the first are flag/value pairs. An unknown flag, a blank value, a flag
        // without a value or a repeated flag throws Arguments.
        for(int i=1;i<args.Length;i+=2)if(i+1>=args.Length||args[i] is not("--manifest"or"--archive"or"--fixtures"or"--host-version")||string.IsNullOrWhiteSpace(args[i+1])||!values.TryAdd(args[i],args[i+1]))throw new SdkInputException("Arguments");
        bool archive=values.ContainsKey("--archive");
        // Exactly one of --archive and --manifest is allowed, and --fixtures is required.
        if(archive==values.ContainsKey("--manifest")||!values.TryGetValue("--fixtures",out var fixturesPath))throw new SdkInputException("Arguments");
        var assemblyVersion=typeof(SdkCommand).Assembly.GetName().Version??new Version(0,0,0);
        // Without --host-version, the host version is the assembly's major.minor.build. An
        // undefined build of -1 becomes 0, so 1.2 becomes 1.2.0.
        var host=values.TryGetValue("--host-version",out var hostText)?ParseVersion(hostText):new Version(assemblyVersion.Major,assemblyVersion.Minor,Math.Max(0,assemblyVersion.Build));
        var report=SdkFixtureRunner.Run(ReadBounded(values[archive?"--archive":"--manifest"],archive?1_048_576:262_144),archive,host,ReadBounded(fixturesPath,SdkFixtureRunner.MaximumFixtureBytes));
        Write(output,report);
        // The exit code is 0 only when the report state is Passed.
        return report.State=="Passed"?0:1;
    }
    /// <summary>
    /// The input hash is taken over the raw bytes as given, so in signed mode it covers the whole
    /// archive.
    /// </summary>
    internal static SdkReport Validate(byte[] bytes,bool signed,Version host,byte[]? evidence=null)
    {
        GameAdapterPackageV2Manifest manifest;
        // The signed route checks the archive against the embedded keys and the host version
        // before compiling. Any failure there propagates as an exception.
        if(signed){var result=GameAdapterPackageV2Compiler.Compile(GameAdapterPackageV2Codec.VerifyArchive(bytes,new OfficialPublicTrust(),host));manifest=result.Manifest;}
        else {manifest=ParseStrict<GameAdapterPackageV2Manifest>(bytes,262_144);GameAdapterPackageV2Compiler.ValidateAuthoringManifestAndThrow(manifest);}
        var inputSha256=Convert.ToHexStringLower(SHA256.HashData(bytes));
        // Both bounds are inclusive. For example, with a minimum of 1.0.0, no maximum and host
        // 1.2.0, the result is true. A maximum of 1.1.0 would make it false.
        bool hostCompatible=host>=ParseVersion(manifest.MinimumPeldedexVersion)&&(manifest.MaximumPeldedexVersion is null||host<=ParseVersion(manifest.MaximumPeldedexVersion));
        var ledger=VerificationLedger.Build(inputSha256,evidence);
        var passwordSettings=manifest.Settings.Where(setting=>setting.Kind==GameAdapterSettingKind.Password).ToArray();
        // A password setting is unsafe if its default is not RandomPassword or its MaximumLength
        // is below 12.
        bool unsafePasswordDefault=passwordSettings.Any(setting=>setting.DefaultKind!=GameAdapterDefaultValueKind.RandomPassword||setting.MaximumLength<12);
        // The policy is Verified only when at least one password setting exists and none is
        // unsafe. With no password settings it is Not Verified, but the ledger is left unchanged.
        var passwordPolicy=new DeclarationPolicyCheck(passwordSettings.Length==0||unsafePasswordDefault?"Not Verified":"Verified","DeclarationOnly",passwordSettings.Length==0?"No password fields declared; this does not waive V03.":unsafePasswordDefault?"V2FC new Setup requires RandomPassword with MaximumLength at least 12. Existing and explicit values are not changed.":"Declared new Setup defaults support ChangeMe plus four cryptographically selected digits. This does not verify native credentials or secret isolation.");
        // Only the V03 ledger row is replaced, and only when a password setting is unsafe.
        if(unsafePasswordDefault)ledger=[.. ledger.Select(row=>row.Id=="V03"?row with{Status="Not Verified",Reason=passwordPolicy.Reason,Assurance="DeclarationPolicyNotVerified"}:row)];
        return new SdkReport("Validated", signed?"SignedPackage":"UnsignedAuthorLint", inputSha256, manifest.PackageId, manifest.PackageVersion, host.ToString(), true, signed, signed, hostCompatible, false, false, false, "Author claims are not independently verified; references are not opened or executed.", CapabilityChecks(manifest), ledger, passwordPolicy){AuthorContractChecked=true};
    }
    internal static T ParseStrict<T>(byte[] bytes,int maximum)
    {
        // Empty input and input over the limit are rejected before any parsing.
        if(bytes.Length==0||bytes.Length>maximum)throw new SdkInputException("Size");
        // A leading UTF-8 byte order mark is dropped so that both the duplicate scan and the
        // deserializer see the same bytes.
        var span=bytes.AsSpan();if(span.StartsWith(new byte[]{0xef,0xbb,0xbf}))span=span[3..];
        // A strict UTF-8 decoder throws on invalid byte sequences; the decoded string itself is
        // discarded.
        new UTF8Encoding(false,true).GetString(span);
        // The separate document parse exists to reject nesting deeper than 24 and repeated
        // property names at any level before deserializing.
        using var document=JsonDocument.Parse(span.ToArray(),new JsonDocumentOptions{MaxDepth=24});RequireUnique(document.RootElement);
        return JsonSerializer.Deserialize<T>(span,Json)??throw new SdkInputException("Json");
    }
    /// <summary>
    /// Walks objects and arrays recursively, using ordinal comparison, so names that differ only in
    /// case are not treated as duplicates.
    /// </summary>
    private static void RequireUnique(JsonElement value)
    {
        if(value.ValueKind==JsonValueKind.Object)
        {
            var names=new HashSet<string>(StringComparer.Ordinal);
            foreach(var property in value.EnumerateObject()){if(!names.Add(property.Name))throw new SdkInputException("DuplicateProperty");RequireUnique(property.Value);}
        }
        else if(value.ValueKind==JsonValueKind.Array)foreach(var item in value.EnumerateArray())RequireUnique(item);
    }
    private static byte[] ReadBounded(string path,int maximum)
    {
        var full=Path.GetFullPath(path);
        // Directories and reparse points, such as symbolic links, are refused before the file is
        // opened.
        if((File.GetAttributes(full)&(FileAttributes.Directory|FileAttributes.ReparsePoint))!=0)throw new SdkInputException("InputShape");
        using var stream=new FileStream(full,FileMode.Open,FileAccess.Read,FileShare.Read);
        // The length is checked against an int-sized maximum, which makes the array size cast
        // below fit.
        if(stream.Length<1||stream.Length>maximum)throw new SdkInputException("Size");
        // If an extra byte is readable after the expected length, or the length changed, the file
        // was modified during the read and the input is rejected.
        var bytes=new byte[(int)stream.Length];stream.ReadExactly(bytes);if(stream.ReadByte()!=-1||stream.Length!=bytes.Length)throw new SdkInputException("InputChanged");return bytes;
    }
    private static Version ParseVersion(string value)
    {
        // Requires exactly three dot-separated decimal parts of 1 to 9 digits with no leading
        // zero, so 1.02.3 and 1.2 are rejected. Nine digits always fit an int.
        var parts=value.Split('.');if(parts.Length!=3||parts.Any(part=>part.Length is<1 or>9||part.Length>1&&part[0]=='0'||part.Any(c=>c<'0'||c>'9'))||!Version.TryParse(value,out var version))throw new SdkInputException("HostVersion");return version;
    }
    /// <summary>
    /// Each check only reports whether the manifest declares the capability; its Limitation says
    /// what the declaration does not prove.
    /// </summary>
    private static IReadOnlyList<CapabilityCheck> CapabilityChecks(GameAdapterPackageV2Manifest manifest)=>
        [
            new("V05",!manifest.Readiness.UnconfirmedOnly&&manifest.Readiness.ReadyProbeIds.Count>0,"Declared readiness sources are not current-run/native readiness evidence."),
            new("V06",manifest.Capabilities.SupportsWorldImport&&manifest.SaveData.SupportsImport,"Import declarations do not prove a native round-trip or settings transfer."),
            new("V07",manifest.Capabilities.SupportsBackupRestore&&manifest.SaveData.SupportsBackup&&manifest.SaveData.SupportsRestore,"Backup and restore declarations do not prove either operation or reload."),
            new("V10",manifest.Capabilities.SupportsWindowsFirewall&&manifest.Firewall.Count>0,"Rules and port declarations do not prove Windows rules or external reachability."),
            new("V16",manifest.Presentation.PrimaryLogRelativePath is not null,"A log declaration does not prove sanitation, rotation or retention."),
            new("V17",manifest.Players.CurrentPlayersProbeId is not null||manifest.Players.ActivityLogProbeId is not null||manifest.Players.JoinProbeIds.Count>0||manifest.Players.LeaveProbeIds.Count>0,"Player declarations do not prove reliable snapshots or events."),
            new("SettingsProvider",!manifest.SettingsDocuments.Any(item=>item.Kind==GameAdapterSettingsDocumentKind.RoleCredentials),"RoleCredentials remains unregistered for generic disk materialization; schema acceptance is not provider activation."),
            new("LifecycleProvider",manifest.Process.StopKind!=GameAdapterStopKind.ConsoleSaveExit,"ConsoleSaveExit is the deferred owner framework, not the ordinary existing-V2 lifecycle route.")
        ];
    /// <summary>
    /// Unknown JSON members, integer enum values and nesting over 24 are rejected. Timestamps use
    /// the canonical converter.
    /// </summary>
    private static JsonSerializerOptions CreateJson()=>new(){WriteIndented=true,MaxDepth=24,UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow,Converters={new CanonicalUtcSecondsConverter(),new JsonStringEnumConverter(namingPolicy:null,allowIntegerValues:false)}};
    private sealed class CanonicalUtcSecondsConverter:JsonConverter<DateTimeOffset>
    {
        /// <summary>
        /// Accepts only a JSON string in exactly year-month-dayThour:minute:secondZ form, read as
        /// UTC. Fractions, offsets and other tokens throw JsonException.
        /// </summary>
        public override DateTimeOffset Read(ref Utf8JsonReader reader,Type type,JsonSerializerOptions options)
        {if(reader.TokenType!=JsonTokenType.String||!DateTimeOffset.TryParseExact(reader.GetString(),"yyyy-MM-dd'T'HH:mm:ss'Z'",CultureInfo.InvariantCulture,DateTimeStyles.AdjustToUniversal|DateTimeStyles.AssumeUniversal,out var value))throw new JsonException();return value;}
        /// <summary>
        /// Converts to UTC and drops fractional seconds. A 12:00:00 time at offset +02:00 is
        /// written as 10:00:00Z.
        /// </summary>
        public override void Write(Utf8JsonWriter writer,DateTimeOffset value,JsonSerializerOptions options)=>writer.WriteStringValue(value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'",CultureInfo.InvariantCulture));
    }
    /// <summary>
    /// Reports are written as indented JSON using the same serializer options as parsing.
    /// </summary>
    private static void Write<T>(TextWriter output,T value)=>output.WriteLine(JsonSerializer.Serialize(value,Json));
}
