using System.Diagnostics;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Peldedex.Service.SelfUpdate;

/// <summary>
/// Scans for processes whose executable image lives under a candidate release directory. Both the
/// lexical full path and the final path resolved through links are compared, for the folder and for
/// each image.
/// </summary>
internal static class InstallFolderProcesses
{
	/// <summary>
	/// Limited-information access is enough for QueryFullProcessImageNameW and can be granted where
	/// full query rights are refused.
	/// </summary>
	private const uint QueryLimitedInformation = 0x1000;

	// Required to open a directory handle with CreateFileW.
	private const uint BackupSemantics = 0x02000000;

	/// <summary>Image names of processes currently executing from inside <paramref name="folder"/>.</summary>
	internal static IReadOnlyList<string> RunningUnder(string folder)
	{
		var roots = FolderForms(folder);
		var names = new List<string>();
		foreach (var process in Process.GetProcesses())
		{
			using (process)
			{
				var image = ImagePath(process.Id);
				// System and Idle have no queryable image, and neither can run a release binary.
				if (image is null) continue;

				// Either image form may match either folder form, so a link on the folder side or
				// the image side is still detected.
				if (ImageForms(image).Any(form =>
					roots.Any(root => form.StartsWith(
						root,
						StringComparison.OrdinalIgnoreCase))))
				{
					// Only the file name is kept, one entry per process, so duplicates are
					// possible.
					names.Add(Path.GetFileName(image));
				}
			}
		}
		return names;
	}

	private static string[] FolderForms(string folder)
	{
		// A trailing separator closes the one string-prefix hole StartsWith leaves: a sibling
		// folder that merely shares a name prefix.
		var lexical = Path.GetFullPath(folder);
		var forms = new List<string> { lexical };
		// Null when the folder does not exist or cannot be opened; only the lexical form is
		// compared then.
		var physical = FinalPath(lexical, directory: true);
		if (physical is not null) forms.Add(physical);
		return forms
			.Select(form => Path.TrimEndingDirectorySeparator(form)
				+ Path.DirectorySeparatorChar)
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.ToArray();
	}

	private static IEnumerable<string> ImageForms(string image)
	{
		var lexical = Path.GetFullPath(image);
		yield return lexical;
		var physical = FinalPath(lexical, directory: false);
		if (physical is not null) yield return physical;
	}

	internal static string? ImagePath(int processId)
	{
		// Idle (0) and System (4) have no queryable image.
		if (processId <= 4) return null;
		using var handle = NativeMethods.OpenProcess(QueryLimitedInformation, false, processId);
		if (handle.IsInvalid) return null;
		// 32768 holds the longest extended path, 32767 characters, plus the terminator. length
		// goes in as the capacity and comes back as the characters written.
		var buffer = new StringBuilder(32768);
		var length = buffer.Capacity;
		return NativeMethods.QueryFullProcessImageNameW(handle, 0, buffer, ref length)
			? buffer.ToString(0, length)
			: null;
	}

	/// <summary>The final resolved form of an existing path, or null when it cannot be resolved.</summary>
	internal static string? FinalPath(string path, bool directory)
	{
		try
		{
			// Zero access rights are enough to query the path. The broad sharing flags avoid
			// failing on files that others hold open.
			using var handle = NativeMethods.CreateFileW(
				path,
				0,
				FileShare.ReadWrite | FileShare.Delete,
				IntPtr.Zero,
				FileMode.Open,
				directory ? BackupSemantics : 0,
				IntPtr.Zero);
			if (handle.IsInvalid) return null;
			var buffer = new StringBuilder(32768);
			var length = NativeMethods.GetFinalPathNameByHandleW(
				handle, buffer, buffer.Capacity, 0);
			// When the buffer is too small, the call returns the size it needs, so a length at or
			// above capacity means the result would be truncated.
			if (length == 0 || length >= buffer.Capacity) return null;
			var result = buffer.ToString(0, (int)length);
			// The extended prefix is removed so the result matches GetFullPath forms. For example,
			// \\?\UNC\srv\share\x becomes \\srv\share\x, and \\?\C:\Games becomes C:\Games.
			if (result.StartsWith(@"\\?\UNC\", StringComparison.Ordinal))
				return @"\\" + result[8..];
			return result.StartsWith(@"\\?\", StringComparison.Ordinal)
				? result[4..] : result;
		}
		catch (Exception exception) when (
			exception is IOException or UnauthorizedAccessException or ArgumentException)
		{
			// Unresolvable (a link loop, a vanished parent); the lexical form still matches.
			return null;
		}
	}
}
