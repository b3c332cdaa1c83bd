using System;
using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Peldedex.Core.Licensing;

/// <summary>
/// The per-download trailer: a mark document appended after the package, followed by its
/// little-endian length and a fixed magic.
/// </summary>
public static class DownloadMarkTrailer
{
	/// <summary>The mark document's encoded size ceiling.</summary>
	public const int MaximumMarkBytes = 4 * 1024;

	private const int LengthBytes = 4;

	private static ReadOnlySpan<byte> Magic => "\nPELDEDEX-MARK-1\n"u8;

	/// <summary>The largest trailer any download can carry, for readers sizing their tail window.</summary>
	public static int MaximumTrailerBytes => MaximumMarkBytes + LengthBytes + Magic.Length;

	/// <summary>
	/// The package's own length: the full file, minus the trailer when one is valid. A trailer is
	/// accepted only when its magic, bounded length, and braces around the body all match.
	/// </summary>
	public static int PackageLength(ReadOnlySpan<byte> file)
	{
		// The overhead is 4 length bytes plus the 17-byte magic, 21 bytes in all, so
		// MaximumTrailerBytes is 4117.
		var overhead = LengthBytes + Magic.Length;
		// The file must hold at least one byte beyond the overhead, which the 1-byte minimum mark
		// needs.
		if (file.Length <= overhead || !file.EndsWith(Magic))
		{
			return file.Length;
		}

		var length = BinaryPrimitives.ReadUInt32LittleEndian(file.Slice(file.Length - overhead, LengthBytes));
		// The length is read unsigned, so it is never negative, and the 4096 cap keeps the int
		// casts below exact. The mark may fill the whole file, leaving a package of length 0.
		if (length is < 1 or > MaximumMarkBytes || length > file.Length - overhead)
		{
			return file.Length;
		}

		var body = file.Slice(file.Length - overhead - (int)length, (int)length);
		if (body[0] != (byte)'{' || body[^1] != (byte)'}')
		{
			return file.Length;
		}

		// A 100-byte file with a 50-byte mark gives a 29-byte package.
		return file.Length - overhead - (int)length;
	}

	/// <summary>True when a valid mark trails the file.</summary>
	public static bool IsMarked(ReadOnlySpan<byte> file)
		=> PackageLength(file) != file.Length;

	/// <summary>The package: the file with any trailer removed.</summary>
	public static byte[] Strip(byte[] file)
	{
		ArgumentNullException.ThrowIfNull(file);
		var length = PackageLength(file);
		// An unmarked file returns the same array, not a copy.
		return length == file.Length ? file : file.AsSpan(0, length).ToArray();
	}
}
