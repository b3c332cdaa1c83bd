using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace Peldedex.Core.ManagedPorts;

/// <summary>One router package's row in RouterPackages.v1</summary>
public sealed record RouterPackageListing {

	/// <summary>The stable identifier ("mikrotik-rest-20260529-r1")</summary>
	public required string PackageId { get; init; }

	/// <summary>The package lineage this listing names; retirements inside it are declared by RouterFamilies, not here</summary>
	public required string Family { get; init; }

	/// <summary>Bumped when the package's bytes change; a larger revision replaces a smaller one</summary>
	public required int Revision { get; init; }

	/// <summary>When the package was published</summary>
	public required DateTimeOffset PublishedAtUtc { get; init; }

	/// <summary>The oldest Peldedex version the package parses under, dotted — "0.9.165.0"</summary>
	public required string MinimumPeldedexVersion { get; init; }

	public required string DisplayName { get; init; }

	public required string ShortName { get; init; }

	/// <summary>"http" or "https"</summary>
	public string Scheme { get; init; } = "http";

	public int? Port { get; init; }

	/// <summary>
	/// Whether Peldedex may retry a page the router redirected to HTTPS back on plain HTTP.
	/// Omitted from the wire form when false.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public bool HttpFallback { get; init; }

	public required RouterPackageLevel Level { get; init; }

	public required IReadOnlyList<RouterPackageEvidence> Evidence { get; init; }

	public required RouterPackageSessionKind SessionKind { get; init; }

	public required RouterPackageDetect Detect { get; init; }

	/// <summary>The guidance for a router Peldedex cannot store a port forward on</summary>
	public RouterPackageGuidance? Guidance { get; init; }

	/// <summary>Whether the family also reserves the address Peldedex already forwards to, so the DHCP server cannot hand it to another device</summary>
	public bool Reservations { get; init; }

	/// <summary>SHA-256 of the package's ".k-pkg" bytes, lower-case hex</summary>
	public required string Sha256 { get; init; }

	public required int Length { get; init; }

}

/// <summary>The compiled-in driver names, the protocol drivers that are no router family, and the successors of retired names</summary>
public static class RouterFamilies {

	/// <summary>Protocol drivers that are not router families</summary>
	public static IReadOnlySet<string> Free { get; } = new HashSet<string>(StringComparer.Ordinal) {
		"upnp-igd",
		"nat-pmp-pcp",
	};

	/// <summary>Names this Peldedex accepts without a catalog, sorted ordinally</summary>
	public static IReadOnlyList<string> CompiledIn { get; } =
		[.. RouterDefinitionCodec.KnownRouters.Keys
			.Where(id => !Free.Contains(id))
			.Order(StringComparer.Ordinal)];

	/// <summary>Retired driver names, each mapped to the name that succeeds it</summary>
	public static IReadOnlyDictionary<string, string> Retired { get; } =
			new Dictionary<string, string>(StringComparer.Ordinal) {
				["mikrotik-routeros"] = "mikrotik-rest",
				["opnsense"] = "opnsense-api",
				["pfsense"] = "pfsense-webui",
				["openwrt-luci"] = "openwrt-ubus",
				["dd-wrt"] = "ddwrt-webui",
			};

	/// <summary>
	/// The name a driver answers to today: the successor for a retired one, the same
	/// name for anything else, and empty for none.
	/// </summary>
	public static string Current(string? driverId) =>
		driverId is null ? string.Empty
			: Retired.TryGetValue(driverId, out var successor) ? successor : driverId;
}

/// <summary>The wording Peldedex shows the user about router packages</summary>
public static class RouterPackageText {

	/// <summary>The prefix the emulated wording carries</summary>
	public const string EmulatedPrefix = "Emulated: ";

	/// <summary>
	/// The sentence the "How we tested this" hover says: the Level, named, with every evidence
	/// entry as "model firmware (date)". An emulated package names only its emulated evidence.
	/// </summary>
	public static string HoverText(RouterPackageListing package) {
		ArgumentNullException.ThrowIfNull(package);
		// For an emulated package only the emulated evidence is named. Dates use the invariant
		// culture, so the text reads the same under any user locale.
		var evidence = string.Join(", ", package.Evidence
			.Where(e => package.Level != RouterPackageLevel.Emulated || e.Level == RouterPackageLevel.Emulated)
			.Select(e => $"{e.Model} {e.Firmware} ({e.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)})"));
		// Guidance is checked before Level, so a guidance package always gets the "recognises"
		// wording, whatever its Level says.
		if (package.Guidance is not null)
			return $"Peldedex recognises {package.ShortName} from its own sign-in page and never signs in to it or changes it: {evidence}.";
		// Every level other than Recorded and Emulated falls to the plain "tested on" sentence,
		// with no colon before the evidence.
		return package.Level switch {
			RouterPackageLevel.Recorded =>
				$"Peldedex checked {package.ShortName} support only against reference router answers, not on a real router yet: {evidence}.",
			RouterPackageLevel.Emulated =>
				$"{EmulatedPrefix}Peldedex tested {package.ShortName} support on the maker's own firmware running in emulation, not on a real router yet: {evidence}.",
			_ => $"Peldedex is tested on {package.ShortName} {evidence}.",
		};
	}

	/// <summary>The detail line for a router package that gives guidance instead of setting forwards</summary>
	public static string GuidanceDetail(RouterPackageListing package) {
		ArgumentNullException.ThrowIfNull(package);
		if (package.Guidance is not { } guidance)
			throw new ArgumentException("The router package gives no guidance.", nameof(package));
		// A guidance kind outside the three known ones throws the same error as a missing
		// guidance.
		return guidance.Kind switch {
			RouterPackageGuidanceKind.ProviderApp => $"{package.ShortName} takes port forwards only in your internet provider's app, not on its own page. Enter this PC's address and the ports below there, or put the gateway in bridge mode and use your own router.",
			RouterPackageGuidanceKind.MakerApp => $"{package.ShortName} takes port forwards only in its own app, not on a web page. Enter this PC's address and the ports below there, or turn on UPnP in the app and Peldedex sets them itself.",
			RouterPackageGuidanceKind.ModemOnly => $"{package.ShortName} is a cable modem with no router of its own, so it has no port forwards to set. Set them on the router plugged into it. A PC plugged straight into the modem needs none.",
			_ => throw new ArgumentException("The router package gives no guidance.", nameof(package)),
		};
	}

	/// <summary>
	/// The RouterPackage overloads describe the package as a listing first and share the listing
	/// wording.
	/// </summary>
	public static string HoverText(RouterPackage package) =>
		HoverText(RouterPackageCodec.Describe(package));

	public static string GuidanceDetail(RouterPackage package) =>
		GuidanceDetail(RouterPackageCodec.Describe(package));

	public static string UntestedDetail(RouterPackage package) =>
		UntestedDetail(RouterPackageCodec.Describe(package));

	/// <summary>What a router named in an imported artifact is said to be before the artifact verifies</summary>
	public static string UntestedDetail(RouterPackageListing package) =>
		$"Peldedex's {package.ShortName} support has been checked only against reference router answers, not on a real {package.ShortName} router yet. " +
		"Peldedex reads your router but changes nothing until you choose Try it in Managed Ports.";

	/// <summary>What Peldedex says when no DHCP server it can use serves this PC's network; null when one does</summary>
	public static string? NoServingService(RouterPackageServingRoutine? routine) => routine switch {
		null =>
			"Peldedex reserves addresses only through OPNsense's Dnsmasq or Kea DHCP, and neither hands out addresses on this PC's network. If OPNsense gives this PC its address with ISC DHCP, add a DHCP reservation for this adapter in the router's admin page.",
		RouterPackageServingRoutine.OpnSenseDnsmasq or
		RouterPackageServingRoutine.OpnSenseKea or
		RouterPackageServingRoutine.OpenWrtDhcp =>
			null,
		_ => throw new ArgumentOutOfRangeException(nameof(routine)),
	};

	/// <summary>What the driver says when the router admits its configuration has nothing to add the forward to</summary>
	public static string MissingRequirement(RouterPackageRequirementKind kind) => kind switch {
		RouterPackageRequirementKind.WanInterfaceList =>
			"RouterOS has no interface list named \"WAN\". Peldedex forwards only traffic arriving on that " +
			"list so LAN access to the router is never redirected. Add your internet interface to a " +
			"\"WAN\" list (/interface list add name=WAN; /interface list member add list=WAN " +
			"interface=<your WAN port>), as MikroTik's default home configuration does.",
		_ => throw new ArgumentOutOfRangeException(nameof(kind)),
	};
}

/// <summary>A catalog of router package listings with its sequence and envelope hash</summary>
public sealed record RouterPackagesV1 {

	/// <summary>Positive only after successful catalog acceptance</summary>
	public long CatalogSequence { get; init; }

	/// <summary>Lower-case hex SHA-256 of the exact verbatim catalog body (in UTF-8)</summary>
	public required string CatalogUnsignedEnvelopeSha256 { get; init; }

	public required IReadOnlyList<RouterPackageListing> Packages { get; init; }

}

/// <summary>The router packages this installation can use: the built-in listings plus those of a verified catalog</summary>
public sealed class RouterPackageSet {

	/// <summary>The embedded resource holding the listings compiled into this release</summary>
	public const string BuiltInIndexResource = "Peldedex.RouterPackages.built-in-index.json";

	/// <summary>
	/// Must stay declared above BuiltIn, because static initializers run in textual order and
	/// BuiltIn reads this Value while the type initializes. The default Lazy mode also caches a
	/// failure from LoadBuiltIn, so every later access rethrows it.
	/// </summary>
	private static readonly Lazy<IReadOnlyDictionary<string, RouterPackageListing>> BuiltInListings =
		new(LoadBuiltIn);

	/// <summary>
	/// Unknown members and names that differ only in case are rejected, so a listing with a
	/// misspelled key fails instead of losing that field.
	/// </summary>
	private static readonly System.Text.Json.JsonSerializerOptions IndexOptions = new() {
		UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
		PropertyNameCaseInsensitive = false,
		DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
	};

	private readonly IReadOnlyDictionary<string, RouterPackageListing> packages;

	private RouterPackageSet(IReadOnlyDictionary<string, RouterPackageListing> packages) =>
		this.packages = packages;

	/// <summary>Every package compiled into this release, keyed by identifier</summary>
	public static IReadOnlyDictionary<string, RouterPackageListing> BuiltInById => BuiltInListings.Value;

	/// <summary>Canonical RouterPackages.v1 UTF-8 bytes: sorted by package ID with stable member order.</summary>
	public static byte[] WriteIndex(IEnumerable<RouterPackageListing> listings) {
		ArgumentNullException.ThrowIfNull(listings);
		// The ordinal sort keeps the written order independent of the current culture.
		var ordered = listings
			.OrderBy(listing => listing.PackageId, StringComparer.Ordinal)
			.Select(listing => "  " + Encoding.UTF8.GetString(RouterPackageCodec.SerializeListing(listing)))
			.ToArray();
		// Writing without a byte order mark and with fixed "\n" separators keeps the bytes
		// identical on every platform.
		return new UTF8Encoding(false).GetBytes($"[\n{string.Join(",\n", ordered)}\n]\n");
	}

	/// <summary>Strict RouterPackages.v1 parsing: exact keys and valid listings, otherwise throws.</summary>
	public static IReadOnlyList<RouterPackageListing> ParseIndex(ReadOnlySpan<byte> utf8) {
		List<RouterPackageListing> listings;
		try {
			// A JSON literal null deserializes to null despite the "!", and the next check catches
			// it.
			listings = System.Text.Json.JsonSerializer.Deserialize<List<RouterPackageListing>>(utf8, IndexOptions)!;
		} catch (System.Text.Json.JsonException error) {
			throw new InvalidDataException("The router package listings are not in the supported format: " + error.Message, error);
		}
		if (listings is null)
			throw new InvalidDataException("The router package listings are empty.");
		// A null element in the array throws instead of being skipped.
		foreach (var listing in listings)
			RouterPackageCodec.ValidateListing(
				listing ?? throw new InvalidDataException("A router package listing is empty."));
		// IDs are compared ordinally, so two IDs differing only in case count as different
		// packages.
		if (listings
			.Select(listing => listing.PackageId)
			.Distinct(StringComparer.Ordinal)
			.Count() != listings.Count)
			throw new InvalidDataException("The router package listings name one package twice.");
		return listings;
	}

	/// <summary>Built-ins usable by this version plus the verified catalog, keeping the larger revision</summary>
	public static RouterPackageSet Combine(
		IEnumerable<RouterPackageListing> verifiedCatalog,
		Version peldedex) {
		ArgumentNullException.ThrowIfNull(verifiedCatalog);

		// A built-in listing this version cannot use is left out here. A catalog listing for the
		// same package still has to beat that built-in revision below. For example, an unusable
		// built-in revision 3 blocks a catalog revision 3 but not a revision 4.
		var combined = BuiltInListings.Value
			.Where(pair => RouterPackageCodec.IsUsableBy(pair.Value, peldedex))
			.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
		// Replacement needs a larger revision than both the entry kept so far and the built-in
		// listing. So two catalog rows of equal revision keep the first, and the catalog can never
		// roll a package back.
		foreach (var listing in verifiedCatalog) {
			// A listing that fails validation is skipped rather than refusing the whole catalog.
			try {
				RouterPackageCodec.ValidateListing(listing);
			} catch (InvalidDataException) {
				// One invalid listing is dropped on its own, so the rest of a verified catalog
				// still applies.
				continue;
			}
			// A listing needing a newer Peldedex than this one is ignored, as if the catalog did
			// not name it.
			if (!RouterPackageCodec.IsUsableBy(listing, peldedex))
				continue;
			// A catalog entry may only create a new package or advance one with a larger
			// revision, and never falls behind the built-in revision
			if ((!combined.TryGetValue(listing.PackageId, out var current) || listing.Revision > current.Revision) &&
				(!BuiltInListings.Value.TryGetValue(listing.PackageId, out var built)
					|| listing.Revision > built.Revision))
				combined[listing.PackageId] = listing;
		}
		// The set holds only listings that passed validation and IsUsableBy for this version.
		return new RouterPackageSet(combined);
	}

	/// <summary>
	/// A null ID becomes a key instead of reaching the dictionary, which would throw on null.
	/// </summary>
	public bool TryGet(string? packageId, out RouterPackageListing package) =>
		packages.TryGetValue(packageId ?? string.Empty, out package!);

	/// <summary>
	/// Each read builds a new sorted array, so callers can hold it while the dictionary stays
	/// private.
	/// </summary>
	public IReadOnlyCollection<RouterPackageListing> All =>
		packages.Values.OrderBy(package => package.PackageId, StringComparer.Ordinal).ToArray();

	/// <summary>The listings compiled into this release, keyed by package ID</summary>
	private static IReadOnlyDictionary<string, RouterPackageListing> LoadBuiltIn() {
		// The name must match the embedded resource exactly. When it is missing, the throw is
		// cached by BuiltInListings, and every use of the built-ins fails the same way.
		using var stream = typeof(RouterPackageSet).Assembly.GetManifestResourceStream(BuiltInIndexResource)
			?? throw new InvalidDataException("The built-in router package listings are missing.");
		// ParseIndex takes a span, so the stream is buffered whole first.
		using var copy = new MemoryStream();
		stream.CopyTo(copy);
		return ParseIndex(copy.ToArray()).ToDictionary(listing => listing.PackageId, StringComparer.Ordinal);
	}

	/// <summary>The set of only the packages compiled into this release</summary>
	public static RouterPackageSet BuiltIn { get; } = new RouterPackageSet(BuiltInListings.Value);
}
