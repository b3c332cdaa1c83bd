/*
 * Validates a ZIP package against an expected SHA-256 and exposes the files under "App/Service/"
 * as an inventory. The constructor first hashes the whole stream and rejects any mismatch, then
 * validates the ZIP structure, then checks every entry's name, type and size. It then reads each
 * selected entry once to record its length and SHA-256 and to check its CRC. CopyFileAsync later
 * streams one of those entries out and checks it again against that record. RequireName and
 * HashStream are also used by the payload store.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace Peldedex.Service.ConsoleOwner;

internal sealed class ConsoleOwnerNativeArchive : IDisposable
{
    /// <summary>
    /// Caps are 512 MiB for the archive, 64 MiB for any one entry, and 256 MiB for the selected
    /// "App/Service/" entries together.
    /// </summary>
    internal const long MaximumArchiveBytes = 512L * 1024 * 1024, MaximumFileBytes = 64L * 1024 * 1024, MaximumClosureBytes = 256L * 1024 * 1024;
    private readonly ZipArchive _zip;
    internal IReadOnlyList<ConsoleOwnerNativeFile> Files { get; }
    internal IReadOnlyList<string> Directories { get; }
    /// <summary>
    /// Keyed by path relative to "App/Service/", compared ordinally; it is filled only while the
    /// constructor runs.
    /// </summary>
    private readonly Dictionary<string, ZipArchiveEntry> _selected = new(StringComparer.Ordinal);
    /// <summary>
    /// The stream is rewound before each pass because every pass reads to the end. The stream stays
    /// owned by the caller.
    /// </summary>
    internal ConsoleOwnerNativeArchive(FileStream archive, string expectedHash, CancellationToken token)
    {
        // 22 bytes is the size of an empty ZIP end-of-central-directory record, so anything
        // shorter cannot be a ZIP.
        if (!ConsoleOwnerJson.Hash(expectedHash) || archive.Length is < 22 or > MaximumArchiveBytes) throw new InvalidDataException("Native archive identity/size invalid.");
        archive.Position = 0;
        // Hashing comes before any parsing, so the ZIP reader only sees bytes whose SHA-256 equals
        // expectedHash.
        if (HashStream(archive, archive.Length, MaximumArchiveBytes, token) != expectedHash) throw new InvalidDataException("Signed Native archive bytes changed.");
        archive.Position = 0;
        Packages.HttpsZipArchiveStructure.Validate(archive, 4096, token);
        archive.Position = 0;
        // leaveOpen is true, so disposing the archive leaves the stream open. The strict UTF-8
        // encoding throws on entry names that are not valid UTF-8.
        _zip = new ZipArchive(archive, ZipArchiveMode.Read, true, new UTF8Encoding(false, true));
        try
        {
            if (_zip.Entries.Count is < 1 or > 4096) throw new InvalidDataException("Native entry count invalid.");
            // names ignores case, so two entries that differ only in casing fail TryAdd below. So
            // does a file and a directory with the same name.
            var names = new Dictionary<string, (bool Directory, string Case)>(StringComparer.OrdinalIgnoreCase); var folders = new HashSet<string>(StringComparer.Ordinal); long expanded = 0, selectedBytes = 0;
            var files = new List<ConsoleOwnerNativeFile>();
            foreach (var entry in _zip.Entries)
            {
                token.ThrowIfCancellationRequested();
                bool directory = entry.FullName.EndsWith('/'); var name = directory ? entry.FullName[..^1] : entry.FullName; RequireName(name);
                // The high 16 attribute bits must hold no type, or the directory type for
                // directories and the regular-file type for files. Directories must be empty. An
                // entry may expand at most 250 times its compressed size, for example 4,096
                // compressed bytes to 1,024,000. All entries together may expand to at most 1 GiB.
                var type = (entry.ExternalAttributes >> 16) & 0xF000; if ((type != 0 && type != (directory ? 0x4000 : 0x8000)) || ((entry.ExternalAttributes & (0x40 | 0x400)) != 0) || (!directory && (entry.ExternalAttributes & 0x10) != 0) || !names.TryAdd(name, (directory, name)) || entry.Length is < 0 or > MaximumFileBytes || entry.CompressedLength is < 0 or > MaximumArchiveBytes || (directory && (entry.Length != 0 || entry.CompressedLength != 0 || entry.Crc32 != 0)) || entry.Length > Math.Max(1, entry.CompressedLength) * 250 || (expanded = checked(expanded + entry.Length)) > 1024L * 1024 * 1024) throw new InvalidDataException("Native names/types/expansion invalid.");
                if (directory && name.StartsWith("App/Service/", StringComparison.Ordinal)) folders.Add(name[12..]);
                if (!directory && name.StartsWith("App/Service/", StringComparison.Ordinal))
                {
                    var relative = name[12..]; RequireName(relative);
                    // A selected file is counted before it is added: the 129th file fails, and so
                    // does a total size above 256 MiB.
                    if (_selected.Count >= 128 || (selectedBytes = checked(selectedBytes + entry.Length)) > MaximumClosureBytes) throw new InvalidDataException("Native Service closure exceeded bound.");
                    // Every parent of a selected file becomes a folder. For example, "lib/x/y.dll"
                    // adds "lib/x" and then "lib".
                    _selected.Add(relative, entry); var slash = relative.LastIndexOf('/'); while (slash > 0) { folders.Add(relative[..slash]); slash = relative.LastIndexOf('/', slash - 1); }
                }
            }
            // For each path, every proper prefix must be an explicit directory with the same
            // casing, or not an entry at all. Every other path using that prefix must spell it the
            // same way. For example, "app/x" and "App/y" fail here.
            var prefixes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var name2 in names.Keys)
            {
                int slash = name2.LastIndexOf('/');
                while (slash > 0)
                {
                    var prefix = name2[..slash];
                    if ((names.TryGetValue(prefix, out var found) && (!found.Directory || found.Case != prefix)) || (prefixes.TryGetValue(prefix, out var c) && c != prefix)) throw new InvalidDataException("Native prefix/casing collision.");
                    prefixes[prefix] = prefix; slash = name2.LastIndexOf('/', slash - 1);
                }
            }
            foreach (var required in new[] { "Peldedex.Service.exe", "Peldedex.Service.dll", "Peldedex.Service.deps.json", "Peldedex.Service.runtimeconfig.json" })
                if (!_selected.ContainsKey(required)) throw new InvalidDataException("Native Service closure incomplete.");
            // Folders and files together may number at most 256. A folder may have at most 6
            // slashes, so "a/b/c/d/e/f/g" passes and one level deeper fails.
            if ((folders.Count + _selected.Count) > 256 || folders.Any(path => path.Count(ch => ch == '/') > 6)) throw new InvalidDataException("Native Service tree exceeded bound.");
            // Each selected entry is read in full now, so a length, CRC or expansion fault is
            // found during construction rather than during copying.
            foreach (var pair in _selected) using (var input = pair.Value.Open()) files.Add(new(pair.Key, pair.Value.Length, ReadEntry(input, pair.Value, token)));
            // Directories are sorted by depth and then ordinally, so a parent always comes before
            // its children: "a", "b", "a/c".
            Files = files.ToArray(); Directories = [.. folders.OrderBy(path => path.Count(ch => ch == '/')).ThenBy(path => path, StringComparer.Ordinal)];
        }
        catch { _zip.Dispose(); throw; }
    }
    /// <summary>
    /// Streams the entry to output while hashing it. The final check runs only after all bytes are
    /// written, so output may already hold bytes from an entry that then fails.
    /// </summary>
    internal async Task CopyFileAsync(ConsoleOwnerNativeFile fact, Stream output, CancellationToken token)
    {
        if (!_selected.TryGetValue(fact.RelativePath, out var entry) || entry.Length != fact.Length) throw new InvalidDataException("Native selected entry changed.");
        await using var input = entry.Open(); using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256); var buffer = new byte[64 * 1024];
        long length = 0; uint crc = 0xffffffff; int read;
        while ((read = await input.ReadAsync(buffer, token).ConfigureAwait(false)) != 0)
        { length = checked(length + read); if (length > fact.Length) throw new InvalidDataException("Native selected entry exceeded length."); hash.AppendData(buffer, 0, read); crc = UpdateCrc(crc, buffer.AsSpan(0, read)); await output.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false); }
        // The running CRC starts at all ones and is complemented at the end, as ZIP's CRC-32
        // requires.
        if (length != fact.Length || ~crc != entry.Crc32 || Convert.ToHexStringLower(hash.GetHashAndReset()) != fact.Sha256) throw new InvalidDataException("Native selected entry length/CRC/hash failed.");
    }
    /// <summary>
    /// Computes the entry's SHA-256 as lowercase hex. It fails as soon as the data runs past the
    /// declared length, and it also fails on a short read or a wrong CRC.
    /// </summary>
    private static string ReadEntry(Stream input, ZipArchiveEntry entry, CancellationToken token)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256); var buffer = new byte[64 * 1024]; long length = 0; uint crc = 0xffffffff; int read;
        while ((read = input.Read(buffer)) != 0) { token.ThrowIfCancellationRequested(); length = checked(length + read); if (length > entry.Length) throw new InvalidDataException("Native entry expansion exceeded declared length."); hash.AppendData(buffer, 0, read); crc = UpdateCrc(crc, buffer.AsSpan(0, read)); }
        if (length != entry.Length || ~crc != entry.Crc32) throw new InvalidDataException("Native entry length/CRC failed.");
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }
    /// <summary>
    /// Reads the stream to its end. It fails if there are more or fewer than expected bytes, or if
    /// expected lies outside 0..maximum.
    /// </summary>
    internal static string HashStream(Stream input, long expected, long maximum, CancellationToken token)
    {
        if (expected < 0 || expected > maximum) throw new InvalidDataException("Native file bound exceeded."); using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256); var buffer = new byte[64 * 1024]; long total = 0; int read;
        while ((read = input.Read(buffer)) != 0) { token.ThrowIfCancellationRequested(); total = checked(total + read); if (total > expected) throw new InvalidDataException("Native file length exceeded."); hash.AppendData(buffer, 0, read); }
        if (total != expected) throw new InvalidDataException("Native file length incomplete."); return Convert.ToHexStringLower(hash.GetHashAndReset());
    }
    /// <summary>
    /// Accepts '/'-separated relative names of 1 to 240 characters. Each segment must be 1 to 120
    /// characters, not "." or "..", and must not end in a dot or space. Windows device names are
    /// rejected using the text before the first dot, so "con.txt" and "COM1" fail but "COM10"
    /// passes.
    /// </summary>
    internal static void RequireName(string name)
    {
        if (name.Length is < 1 or > 240 || name.Contains('\\')) throw new InvalidDataException("Native dependency name invalid.");
        foreach (var part in name.Split('/')) if (part.Length is < 1 or > 120 || part is "." or ".." || part.EndsWith('.') || part.EndsWith(' ') || part.Any(c => char.IsControl(c) || c is '"' or '*' or ':' or '<' or '>' or '?' or '|')) throw new InvalidDataException("Native dependency path unsafe.");
            else { var upper = part.Split('.')[0].ToUpperInvariant(); if (upper is "CON" or "PRN" or "AUX" or "NUL" || (upper.Length == 4 && (upper.StartsWith("COM", StringComparison.Ordinal) || upper.StartsWith("LPT", StringComparison.Ordinal)) && upper[3] is >= '0' and <= '9')) throw new InvalidDataException("Native dependency path reserved."); }
    }
    private static readonly uint[] CrcTable = BuildCrcTable();
    /// <summary>
    /// This is a table-driven reflected CRC-32 over the span. Callers set the initial value and
    /// apply the final complement.
    /// </summary>
    private static uint UpdateCrc(uint crc, ReadOnlySpan<byte> bytes) { foreach (var b in bytes) crc = (crc >> 8) ^ CrcTable[(int)((crc ^ b) & 0xff)]; return crc; }
    private static uint[] BuildCrcTable()
    {
        var table = new uint[256];
        // Each table slot is its byte index shifted through eight rounds of the reflected
        // polynomial.
        for (uint i = 0; i < table.Length; i++) { var value = i; for (var j = 0; j < 8; j++) value = (value >> 1) ^ ((value & 1) != 0 ? 0xedb88320 : 0); table[i] = value; }
        return table;
    }
    /// <summary>
    /// Only the ZIP reader is released; the stream opened by the caller stays open.
    /// </summary>
    public void Dispose() => _zip.Dispose();
}
