/*
 * Defines the verified result and the codec for the signed router-package audit. VerifyAndParse
 * reads the envelope through SignedEnvelopeReader, checks that the document belongs to the given
 * catalog and that its package list is well formed, and then verifies the signature over freshly
 * rebuilt canonical unsigned bytes prefixed with the domain string. Both writers share
 * WriteEnvelopePrefix, so the signed bytes and the cached file keep the same member order.
 * DocumentUriFor finds the audit beside the catalog, and IsRollback compares package revisions
 * against the installed copy.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Peldedex.Core.Packages;

namespace Peldedex.Core.ManagedPorts;

/// <summary>
/// A signed audit of installed router-managed packages, valid only against the belonging catalog.
/// </summary>
public sealed record VerifiedRouterPackagesV1
{
	/// <summary>
	/// Gets the accepted signed document.
	/// </summary>
	public required RouterPackagesV1 Document { get; init; }

	/// <summary>
	/// Gets the signing key's lowercase public-key fingerprint.
	/// </summary>
	public required string SigningKeyId { get; init; }
}

/// <summary>Accepts exactly one canonical signed audit for the catalog beside the selected feed.</summary>
public static class RouterPackagesV1Codec
{
	public const int SchemaVersion = 1;
	public const string DocumentType = "PeldedexRouterPackages";
	public const string SigningAlgorithm = "ECDSA-P256-SHA256-DER";
	/// <summary>
	/// The ASCII bytes of this string are placed before the canonical envelope in every signature
	/// input, which binds a signature to this document kind.
	/// </summary>
	public const string SignatureDomain = "peldedex-router-packages-v1\n";
	public const string FileName = "router-packages-v1.json";
	public const int MaximumDocumentBytes = 1024 * 1024;
	public const int MaximumPackages = 256;
	/// <summary>
	/// Used both to read the payload and to serialize it for signing. A null naming policy keeps
	/// the C# property names, and unknown members are rejected rather than dropped.
	/// </summary>
	private static readonly JsonSerializerOptions JsonOptions = new()
	{
		PropertyNamingPolicy = null,
		WriteIndented = false,
		DefaultIgnoreCondition = JsonIgnoreCondition.Never,
		UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
		MaxDepth = 16,
	};
	/// <summary>
	/// These are the exact envelope members the reader accepts, in the order WriteEnvelopePrefix
	/// writes them, with Signature last.
	/// </summary>
	private static readonly string[] RootProperties =
		["SchemaVersion", "DocumentType", "SigningAlgorithm", "SigningKeyId", "Payload", "Signature"];

	/// <summary>Resolves the signed audit beside the catalog's feed.</summary>
	public static Uri DocumentUriFor(Uri catalogUri)
	{
		ArgumentNullException.ThrowIfNull(catalogUri);
		var value = catalogUri.AbsoluteUri;
		// The check is ordinal on the absolute URI, so an address with a query or fragment after
		// the file name is refused.
		if (!value.EndsWith("/catalog-v2.json", StringComparison.Ordinal))
		{
			throw new InvalidDataException("The catalog address does not end in catalog-v2.json.");
		}

		// For example, ".../feed/catalog-v2.json" resolves to ".../feed/router-packages-v1.json".
		return new Uri(string.Concat(value.AsSpan(0,
			value.Length - "catalog-v2.json".Length), FileName), UriKind.Absolute);
	}

	/// <summary>Whether a document offers anything older than this copy's own installed record.</summary>
	public static bool IsRollback(RouterPackagesV1 current, RouterPackagesV1 candidate)
	{
		ArgumentNullException.ThrowIfNull(current);
		ArgumentNullException.ThrowIfNull(candidate);
		// ToDictionary throws if the candidate repeats a PackageId.
		var offered = candidate.Packages.ToDictionary(package => package.PackageId, StringComparer.Ordinal);
		// The result is true when any installed package is missing from the candidate or offered
		// at a lower revision. Installed A at revision 3 against offered A at revision 2 gives
		// true, while extra offered packages never count. An empty current list gives false.
		return current.Packages.Any(kept => !offered.TryGetValue(kept.PackageId, out var offer)
			|| offer.Revision < kept.Revision);
	}

	/// <summary>Requires exact belonging to the already-verified catalog.</summary>
	/// <summary>Reads the signed router package audit published beside a verified catalog.</summary>
	public static VerifiedRouterPackagesV1 VerifyAndParse(ReadOnlySpan<byte> envelopeBytes, IGameAdapterCatalogV2Trust trust, VerifiedGameAdapterCatalogV2 catalog)
	{
		// The size limit here equals MaximumDocumentBytes. The catalog check runs before the
		// signature check, and the signature is checked over bytes rebuilt from the parsed
		// document, not over the received text.
		var (signingKeyId, signature, document) = SignedEnvelopeReader.Read<RouterPackagesV1>(envelopeBytes, 1024 * 1024, RootProperties, DocumentType, SchemaVersion, SigningAlgorithm, trust, JsonOptions, "router packages");
		ValidateAgainstCatalogAndThrow(document, catalog);
		SignedEnvelopeReader.VerifyAndThrow(trust, signingKeyId, CreateSignatureInput(WriteCanonicalUnsignedEnvelope(document, signingKeyId)), signature, "router packages");
		return new VerifiedRouterPackagesV1 { Document = document, SigningKeyId = signingKeyId };
	}

	public static void ValidateAgainstCatalogAndThrow(
		RouterPackagesV1 document,
		VerifiedGameAdapterCatalogV2 catalog)
	{
		ArgumentNullException.ThrowIfNull(document);
		ArgumentNullException.ThrowIfNull(catalog);
		// Both the catalog sequence and the unsigned-envelope hash must match.
		if (document.CatalogSequence != catalog.Catalog.Sequence
			|| !string.Equals(document.CatalogUnsignedEnvelopeSha256, catalog.UnsignedEnvelopeSha256,
				StringComparison.Ordinal))
		{
			throw new InvalidDataException(
				"The signed router packages do not belong to this signed catalog.");
		}

		// The pattern also rejects a null list, besides an empty list or one with more than 256
		// entries.
		if (document.Packages is not { Count: > 0 and <= MaximumPackages })
		{
			throw new InvalidDataException(
				"The signed router packages hold between 1 and 256 packages.");
		}

		var identifiers = new HashSet<string>(StringComparer.Ordinal);
		foreach (var package in document.Packages)
		{
			if (package is null)
			{
				throw new InvalidDataException("A signed router package is empty.");
			}

			// Each entry is validated before its identifier is recorded, and identifiers are
			// compared ordinally, so "a" and "A" are distinct.
			RouterPackageCodec.ValidateListing(package);
			if (!identifiers.Add(package.PackageId))
			{
				throw new InvalidDataException(
					"The signed router packages name the same package twice.");
			}
		}
	}

	/// <summary>Serializes the exact UTF-8 bytes signed before a Signature is inserted.</summary>
	public static byte[] WriteCanonicalUnsignedEnvelope(
		RouterPackagesV1 document,
		string signingKeyId)
	{
		ArgumentNullException.ThrowIfNull(document);
		// The key ID must be exactly 64 lowercase hex characters; uppercase is refused.
		if (!IsLowerHex(signingKeyId))
		{
			throw new InvalidDataException("The router packages signing key ID is invalid.");
		}

		using var stream = new MemoryStream();
		// The inner using disposes, and so flushes, the writer before stream.ToArray reads the
		// buffer.
		using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = false }))
		{
			// The payload is serialized separately and written raw; validation stays on, so
			// invalid JSON throws.
			var payload = JsonSerializer.SerializeToUtf8Bytes(document, JsonOptions);
			WriteEnvelopePrefix(writer, signingKeyId, payload);
			// The unsigned form closes right after Payload, with no Signature member.
			writer.WriteEndObject();
		}

		return stream.ToArray();
	}

	/// <summary>Writes the canonical local-cache document.</summary>
	public static byte[] WriteCanonicalEnvelope(
		RouterPackagesV1 document,
		string signingKeyId,
		string signature)
	{
		ArgumentNullException.ThrowIfNull(document);
		if (!IsLowerHex(signingKeyId))
		{
			throw new InvalidDataException("The router packages signing key ID is invalid.");
		}

		// The signature is parsed only to validate it, so a bad signature throws before anything
		// is written.
		_ = ParseSignature(signature);
		using var stream = new MemoryStream();
		using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = false }))
		{
			var payload = JsonSerializer.SerializeToUtf8Bytes(document, JsonOptions);
			WriteEnvelopePrefix(writer, signingKeyId, payload);
			// Signature comes last, so the cached file is the unsigned envelope plus one trailing
			// member.
			writer.WriteString("Signature", signature);
			writer.WriteEndObject();
		}

		return stream.ToArray();
	}

	/// <summary>Creates the domain-separated signed bytes.</summary>
	public static byte[] CreateSignatureInput(ReadOnlySpan<byte> canonicalUnsignedEnvelope)
	{
		// The domain is 28 ASCII bytes, so the result is 28 bytes plus the envelope length.
		var prefix = Encoding.ASCII.GetBytes(SignatureDomain);
		var result = new byte[prefix.Length + canonicalUnsignedEnvelope.Length];
		prefix.CopyTo(result, 0);
		canonicalUnsignedEnvelope.CopyTo(result.AsSpan(prefix.Length));
		return result;
	}

	private static void WriteEnvelopePrefix(
		Utf8JsonWriter writer,
		string signingKeyId,
		ReadOnlySpan<byte> payload)
	{
		writer.WriteStartObject();
		writer.WriteNumber("SchemaVersion", SchemaVersion);
		writer.WriteString("DocumentType", DocumentType);
		writer.WriteString("SigningAlgorithm", SigningAlgorithm);
		writer.WriteString("SigningKeyId", signingKeyId);
		writer.WritePropertyName("Payload");
		writer.WriteRawValue(payload, skipInputValidation: false);
	}

	private static byte[] ParseSignature(string value)
	{
		// Base64 of a 64-byte to 80-byte DER signature takes 88 to 108 characters, which fits
		// within the 80 to 120 character text bounds.
		if (string.IsNullOrEmpty(value) || value.Length is < 80 or > 120
			|| value.Any(character => character > 0x7F))
		{
			throw new InvalidDataException("The signed router packages signature text is invalid.");
		}

		byte[] signature;
		try
		{
			signature = Convert.FromBase64String(value);
		}
		catch (FormatException exception)
		{
			throw new InvalidDataException(
				"The signed router packages signature is not Base64.", exception);
		}

		// Re-encoding must reproduce the input exactly, which refuses text that decodes to the
		// same bytes but has a different form, such as embedded whitespace.
		if (signature.Length < 64 || signature.Length > 80
			|| Convert.ToBase64String(signature) != value)
		{
			throw new InvalidDataException(
				"The signed router packages signature is not canonical DER/Base64.");
		}

		return signature;
	}

	/// <summary>
	/// Walks objects and arrays recursively and throws at the first property name repeated within
	/// one object, at any depth. Scalar values are ignored.
	/// </summary>
	private static void EnsureNoDuplicateProperties(JsonElement element)
	{
		if (element.ValueKind == JsonValueKind.Object)
		{
			var names = new HashSet<string>(StringComparer.Ordinal);
			foreach (var property in element.EnumerateObject())
			{
				if (!names.Add(property.Name))
				{
					throw new InvalidDataException(
						"The signed router packages contain a duplicate JSON property.");
				}

				EnsureNoDuplicateProperties(property.Value);
			}
		}
		else if (element.ValueKind == JsonValueKind.Array)
		{
			foreach (var item in element.EnumerateArray())
			{
				EnsureNoDuplicateProperties(item);
			}
		}
	}

	/// <summary>
	/// Null, or any length other than 64, gives false.
	/// </summary>
	private static bool IsLowerHex(string? value)
		=> value is { Length: 64 } && value.All(
			character => character is (>= '0' and <= '9') or (>= 'a' and <= 'f'));
}
