using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;

namespace Peldedex.Core.Mods;

/// <summary>Reads an ARK Workshop item as dedicated-server mods need it.</summary>
///
/// <remarks>
/// An ARK Workshop item is not a `.mod` file. The dedicated server reads Mods/&lt;id&gt;.mod
/// and Mods/&lt;id&gt;/, with every asset decompressed. In the Workshop item the compressed
/// files are named `.z`, so they are decompressed on the way out and the `.mod` file is
/// built from mod.info and modmeta.info.
/// </remarks>
public static class ArkWorkshopMod
{
	/// <summary>The largest decompressed size accepted for a mod file (4 GiB).</summary>
	public const long MaximumUncompressedBytes = 4_294_967_296;

	/// <summary>The header of a compressed mod asset.</summary>
	private static readonly byte[] Magic = [0xC1, 0x83, 0x2A, 0x9E, 0, 0, 0, 0];

	/// <summary>The bytes written between the map list and the contents of modmeta.info.</summary>
	private static readonly byte[] ModMetaSeparator = [0x33, 0xFF, 0x22, 0xFF, 2, 0, 0, 0, 1];

	/// <summary>A chunk never holds more than 64 MiB, so a larger one is a damaged file.</summary>
	private const int MaximumChunkBytes = 67_108_864;

	/// <summary>What mod.info says about a mod.</summary>
	/// <param name="Name">The name the creator wrote into mod.info.</param>
	/// <param name="MapFiles">The maps that mod.info lists, in its order.</param>
	public sealed record ArkModInfo(string Name, IReadOnlyList<string> MapFiles);

	/// <summary>Where the mod's content begins in the file list.</summary>
	/// <remarks>
	/// Most items keep everything under WindowsNoEditor/. Some keep mod.info at the top of the
	/// item. An item with neither is not treated as an ARK mod.
	/// </remarks>
	public static string? FindContentPrefix(IReadOnlyList<WorkshopBundleFile> files)
	{
		// When both layouts are present, WindowsNoEditor/ wins.
		if (files.Any(file => file.RelativePath.Equals("WindowsNoEditor/mod.info", StringComparison.OrdinalIgnoreCase)))
		{
			return "WindowsNoEditor/";
		}

		if (files.Any(file => file.RelativePath.Equals("mod.info", StringComparison.OrdinalIgnoreCase)))
		{
			// An empty prefix makes every file in the item part of the mod.
			return string.Empty;
		}

		return null;
	}

	/// <summary>Whether an item holds a map.</summary>
	public static bool IsMapMod(ArkModInfo info) => info.MapFiles.Count > 0;

	/// <summary>Writes an item's content in the layout the dedicated server needs.</summary>
	/// <returns>Every file written, relative to the folder that holds the Mods directory.</returns>
	/// <exception cref="InvalidDataException">The item is not an ARK mod.</exception>
	public static async Task<IReadOnlyList<string>> ExpandAsync(
		ModContentStore store,
		IReadOnlyList<WorkshopBundleFile> files,
		string modId,
		string modsFolder,
		CancellationToken cancellationToken)
	{
		if (!ModSetRules.IsNumericId(modId))
		{
			throw new ArgumentException("Invalid mod ID.", nameof(modId));
		}

		var prefix = FindContentPrefix(files)
			?? throw new InvalidDataException("The Workshop item is not an ARK: Survival Evolved mod (no mod.info).");
		var target = Path.Combine(modsFolder, modId);
		var written = new List<string>();
		byte[]? modInfo = null;
		byte[]? modMeta = null;

		// Files outside the prefix are not written.
		foreach (var file in files.Where(file => file.RelativePath.StartsWith(prefix, StringComparison.Ordinal)))
		{
			cancellationToken.ThrowIfCancellationRequested();
			var relative = file.RelativePath[prefix.Length..];
			// Size sidecars for the .z files are never written out; the server reads only the
			// decompressed assets.
			if (relative.EndsWith(".z.uncompressed_size", StringComparison.OrdinalIgnoreCase))
			{
				continue;
			}

			// mod.info and modmeta.info are also copied into the mod folder below, since nothing
			// skips them after this read.
			if (relative.Equals("mod.info", StringComparison.OrdinalIgnoreCase))
			{
				modInfo = await ReadSmallAsync(store, file, cancellationToken).ConfigureAwait(false);
			}
			else if (relative.Equals("modmeta.info", StringComparison.OrdinalIgnoreCase))
			{
				modMeta = await ReadSmallAsync(store, file, cancellationToken).ConfigureAwait(false);
			}

			if (relative.EndsWith(".z", StringComparison.OrdinalIgnoreCase))
			{
				// Dropping ".z" gives the asset's real name: "Maps/a.umap.z" becomes
				// "Maps/a.umap".
				var output = relative[..^2];
				// Throws if the Workshop path would resolve outside Mods/<id>/.
				var destination = ResolveInside(target, output);
				Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
				await using var input = new FileStream(store.GetPath(file.Sha512), FileMode.Open, FileAccess.Read, FileShare.Read, 81_920, FileOptions.SequentialScan | FileOptions.Asynchronous);
				await using var outputStream = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, 81_920, FileOptions.Asynchronous);
				await DecompressAsync(input, outputStream, cancellationToken).ConfigureAwait(false);
				written.Add($"{modId}/{output}");
			}
			else
			{
				await WorkshopBundle.CopyOutAsync(store, file, ResolveInside(target, relative), cancellationToken).ConfigureAwait(false);
				written.Add($"{modId}/{relative}");
			}
		}

		if (modInfo is null)
		{
			throw new InvalidDataException("The Workshop item has no mod.info.");
		}

		var info = ParseModInfo(modInfo);
		var modFile = BuildModFile(ulong.Parse(modId, CultureInfo.InvariantCulture), info, modMeta);
		// The .mod file is written only after every asset has been written, so a failure earlier
		// leaves no .mod file for this id.
		await File.WriteAllBytesAsync(Path.Combine(modsFolder, modId + ".mod"), modFile, cancellationToken).ConfigureAwait(false);
		written.Add($"{modId}.mod");
		return written;
	}

	/// <summary>The part of mod.info a manager needs: the name and the map files.</summary>
	/// <remarks>mod.info is FString ModName, a count, then that many FString map paths.</remarks>
	public static ArkModInfo ParseModInfo(byte[] data)
	{
		var position = 0;
		var name = ReadString(data, ref position);
		var count = ReadInt(data, ref position);
		// Zero maps is allowed and means the item is not a map.
		if (count < 0 || count > 64)
		{
			throw new InvalidDataException("mod.info lists an impossible number of maps.");
		}

		var maps = new List<string>();
		for (var index = 0; index < count; index++)
		{
			maps.Add(ReadString(data, ref position));
		}

		return new ArkModInfo(name, maps);
	}

	/// <summary>The body of a Mods/&lt;id&gt;.mod file the dedicated server parses.</summary>
	/// <remarks>The mod id, name, path and map list come first, then a separator and the contents of modmeta.info. An item without modmeta.info gets a single ModType entry of 1.</remarks>
	public static byte[] BuildModFile(ulong modId, ArkModInfo info, byte[]? modMeta)
	{
		using var stream = new MemoryStream();
		Span<byte> number = stackalloc byte[8];
		BinaryPrimitives.WriteUInt64LittleEndian(number, modId);
		stream.Write(number);
		WriteString(stream, info.Name);
		WriteString(stream, "../../../ShooterGame/Content/Mods/" + modId.ToString(CultureInfo.InvariantCulture));
		// An Int32 is written into the 8-byte buffer, so only its first 4 bytes are used.
		BinaryPrimitives.WriteInt32LittleEndian(number, info.MapFiles.Count);
		stream.Write(number[..4]);
		foreach (var map in info.MapFiles)
		{
			WriteString(stream, map);
		}

		stream.Write(ModMetaSeparator);
		// An empty modmeta.info is treated the same as a missing one.
		if (modMeta is { Length: > 0 })
		{
			stream.Write(modMeta);
		}
		else
		{
			BinaryPrimitives.WriteInt32LittleEndian(number, 1);
			stream.Write(number[..4]);
			WriteString(stream, "ModType");
			WriteString(stream, "1");
		}
		return stream.ToArray();
	}

	/// <summary>Decompresses ARK's own mod format: zlib chunks with their sizes written out.</summary>
	/// <remarks>
	/// A 24-byte header follows the magic: the size of one chunk, the bytes the chunks take up
	/// together, and the bytes they make. Then comes a table with the compressed and uncompressed
	/// size of each chunk, and then the chunks themselves.
	/// </remarks>
	/// <exception cref="InvalidDataException">The file is damaged or makes no sense.</exception>
	public static async Task DecompressAsync(Stream input, Stream output, CancellationToken cancellationToken)
	{
		var header = new byte[8 + 24];
		await input.ReadExactlyAsync(header, cancellationToken).ConfigureAwait(false);
		if (!header.AsSpan(0, 8).SequenceEqual(Magic))
		{
			throw new InvalidDataException("A mod file is not in ARK's compressed format.");
		}

		var chunkSize = BinaryPrimitives.ReadInt64LittleEndian(header.AsSpan(8));
		var compressedTotal = BinaryPrimitives.ReadInt64LittleEndian(header.AsSpan(16));
		var uncompressedTotal = BinaryPrimitives.ReadInt64LittleEndian(header.AsSpan(24));
		// Chunk size must be 1 to 64 MiB and the output at most 4 GiB, before any table memory is
		// allocated.
		if (chunkSize is < 1 or > MaximumChunkBytes || compressedTotal < 0 || uncompressedTotal is < 0 or > MaximumUncompressedBytes)
		{
			throw new InvalidDataException("A compressed mod file has impossible sizes.");
		}

		var chunks = new List<(long Compressed, long Uncompressed)>();
		var sum = 0L;
		var entry = new byte[16];
		// Table entries are read until their compressed sizes reach the declared total. A total of
		// 0 reads no entries, and then the uncompressed total must also be 0.
		while (sum < compressedTotal)
		{
			await input.ReadExactlyAsync(entry, cancellationToken).ConfigureAwait(false);
			var compressed = BinaryPrimitives.ReadInt64LittleEndian(entry);
			var uncompressed = BinaryPrimitives.ReadInt64LittleEndian(entry.AsSpan(8));
			// A compressed size of at least 1 makes every pass progress, and the count limit
			// bounds the table's memory.
			if (compressed is < 1 or > MaximumChunkBytes || uncompressed < 0 || uncompressed > chunkSize
				|| chunks.Count > 1_000_000)
			{
				throw new InvalidDataException("A compressed mod file has a damaged chunk table.");
			}

			chunks.Add((compressed, uncompressed));
			sum += compressed;
		}

		// An entry that overshoots the compressed total is caught here, not in the loop.
		if (sum != compressedTotal || chunks.Sum(chunk => chunk.Uncompressed) != uncompressedTotal)
		{
			throw new InvalidDataException("A compressed mod file's chunk table does not add up.");
		}

		var buffer = new byte[81_920];
		foreach (var (compressed, uncompressed) in chunks)
		{
			// A fresh array per chunk, at most 64 MiB by the table check.
			var packed = new byte[compressed];
			await input.ReadExactlyAsync(packed, cancellationToken).ConfigureAwait(false);
			// Each chunk is its own zlib stream, so one reader per chunk.
			await using var chunk = new ZLibStream(new MemoryStream(packed), CompressionMode.Decompress);
			var produced = 0L;
			int read;
			while ((read = await chunk.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
			{
				produced += read;
				// The check runs before the write, so a chunk never adds more than its declared
				// size to the output.
				if (produced > uncompressed)
				{
					throw new InvalidDataException("A compressed mod chunk is larger than declared.");
				}

				await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
			}

			// Output already written for earlier chunks stays in the stream when this throws.
			if (produced != uncompressed)
			{
				throw new InvalidDataException("A compressed mod chunk is shorter than declared.");
			}
		}
	}

	private static async Task<byte[]> ReadSmallAsync(ModContentStore store, WorkshopBundleFile file, CancellationToken cancellationToken)
	{
		// mod.info and modmeta.info are read whole into memory, so they are capped at 1 MiB.
		if (file.Size > 1_048_576)
		{
			throw new InvalidDataException($"{file.RelativePath} is too large.");
		}

		// A zero-size file is not read from the store.
		var data = file.Size == 0
			? Array.Empty<byte>()
			: await File.ReadAllBytesAsync(store.GetPath(file.Sha512), cancellationToken).ConfigureAwait(false);
		return data;
	}

	private static string ResolveInside(string folder, string relative)
	{
		var root = Path.GetFullPath(folder);
		// The trailing separator stops a sibling such as Mods/123x from passing as inside
		// Mods/123.
		var rootWithSeparator = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
		var path = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
		// Ordinal makes this check case-sensitive, so the root and the resolved path must match in
		// case.
		if (!path.StartsWith(rootWithSeparator, StringComparison.Ordinal))
		{
			throw new InvalidDataException($"The Workshop item names a file outside its mod folder: {relative}");
		}

		return path;
	}

	private static int ReadInt(byte[] data, ref int position)
	{
		if (position + 4 > data.Length)
		{
			throw new InvalidDataException("mod.info is damaged.");
		}

		var value = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(position));
		position += 4;
		return value;
	}

	private static string ReadString(byte[] data, ref int position)
	{
		var count = ReadInt(data, ref position);
		// The length counts the terminating zero byte, so 1 means an empty string. The cap of 1024
		// bounds a damaged length.
		if (count < 1 || count > 1024 || position + count > data.Length)
		{
			throw new InvalidDataException("mod.info is damaged.");
		}

		// count - 1 leaves out the terminator, which is skipped without being checked.
		var value = System.Text.Encoding.ASCII.GetString(data, position, count - 1);
		position += count;
		// Only printable ASCII, 32 to 126, is accepted.
		if (value.Any(c => c < 32 || c > 126))
		{
			throw new InvalidDataException("mod.info holds text Peldedex does not accept.");
		}

		return value;
	}

	private static void WriteString(Stream stream, string value)
	{
		var bytes = System.Text.Encoding.ASCII.GetBytes(value);
		Span<byte> length = stackalloc byte[4];
		// The written length includes the zero byte; "ModType" gets 8.
		BinaryPrimitives.WriteInt32LittleEndian(length, bytes.Length + 1);
		stream.Write(length);
		stream.Write(bytes);
		stream.WriteByte(0);
	}
}
