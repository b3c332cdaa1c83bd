/*
 * Collects what is known about a fixed set of 32-bit XNA assemblies and hands it to
 * TerrariaXnaAvailability.Evaluate. Read first queries Windows Installer for one product code and
 * for the products under one upgrade code, then reads each required assembly at its fixed GAC_32
 * path. ReadAssembly rejects any reparse point on the path, hashes the file and hands a PEReader
 * to InspectMetadata for name, version, public key token, runtime version and architecture. Each
 * failure becomes an Unavailable or Absent observation rather than an exception, and on
 * non-Windows systems every observation is Unavailable or incomplete.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Peldedex.Core.Configuration;
using Peldedex.Core.Presentation;
using Peldedex.Service.Games;
using Peldedex.Service.Packages;

namespace Peldedex.Service;

internal static class TerrariaXnaAvailabilityReader
{
    private const string InstallerProductCode = "{D69C8EDE-BBC5-436B-8E0E-C5A6D311CF4F}";
    private const string UpgradeCode = "{AF8BB005-3F5D-4A2D-9DFE-0CE170209D93}";
    private const int InstallStateDefault = 5;
    /// <summary>
    /// Cap on related products: reaching this index without hitting the end of the list marks the
    /// inventory incomplete.
    /// </summary>
    private const uint MaximumRelatedProducts = 16;

    [SupportedOSPlatform("windows")]
    [DllImport("msi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int MsiQueryProductStateW([MarshalAs(UnmanagedType.LPWStr)] string product);

    [SupportedOSPlatform("windows")]
    [DllImport("msi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern uint MsiEnumRelatedProductsW([MarshalAs(UnmanagedType.LPWStr)] string upgrade, uint reserved, uint index, StringBuilder product);

    [SupportedOSPlatform("windows")]
    [DllImport("msi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern uint MsiGetProductInfoW([MarshalAs(UnmanagedType.LPWStr)] string product, [MarshalAs(UnmanagedType.LPWStr)] string property, StringBuilder value, ref uint length);

    /// <summary>
    /// Cancellation is checked before the installer query, between assemblies and before
    /// evaluation, so a cancel stops at the next boundary.
    /// </summary>
    internal static TerrariaXnaAvailabilityResult Read(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        (bool complete, TerrariaXnaProductObservation exact, ImmutableArray<TerrariaXnaProductObservation> related) = ReadInstallerInventory();
        // MoveToImmutable needs Count to equal Capacity, so this works only when RequiredNames
        // yields exactly four names.
        ImmutableArray<TerrariaXnaAssemblyObservation>.Builder assemblies = ImmutableArray.CreateBuilder<TerrariaXnaAssemblyObservation>(4);
        foreach (string expected in TerrariaXnaAvailability.RequiredNames)
        {
            token.ThrowIfCancellationRequested();
            assemblies.Add(ReadAssembly(expected));
        }
        token.ThrowIfCancellationRequested();
        return TerrariaXnaAvailability.Evaluate(new TerrariaXnaSnapshot(complete, exact, related, assemblies.MoveToImmutable()));
    }

    private static (bool Complete, TerrariaXnaProductObservation Exact, ImmutableArray<TerrariaXnaProductObservation> Related) ReadInstallerInventory()
    {
        // Initial observation with state -2 and no version, returned unchanged off Windows; if a
        // later call throws, whatever was assigned to exact by then is kept.
        TerrariaXnaProductObservation exact = new(InstallerProductCode, -2, null);
        if (!OperatingSystem.IsWindows())
        {
            return (false, exact, ImmutableArray<TerrariaXnaProductObservation>.Empty);
        }

        try
        {
            int state = MsiQueryProductStateW(InstallerProductCode);
            // The version is read only when the state equals InstallStateDefault; any other state
            // leaves it null.
            exact = new(InstallerProductCode, state, state == InstallStateDefault ? VersionOf(InstallerProductCode) : null);
            ImmutableArray<TerrariaXnaProductObservation>.Builder related = ImmutableArray.CreateBuilder<TerrariaXnaProductObservation>();
            for (uint index = 0; index <= MaximumRelatedProducts; index++)
            {
                // 39 chars holds a braced GUID (38 chars) plus the terminating null.
                StringBuilder buffer = new(39);
                uint result = MsiEnumRelatedProductsW(UpgradeCode, 0, index, buffer);
                // A return of 259 ends the enumeration as complete, with all products found so
                // far.
                if (result is 259) return (true, exact, related.ToImmutable());
                // Any other error, a text that is not a braced GUID, or a success at index 16
                // makes the list incomplete; indices 0 to 15 can add up to 16 products.
                if (result is not 0 || index == MaximumRelatedProducts || !Guid.TryParseExact(buffer.ToString(), "B", out _)) return (false, exact, related.ToImmutable());
                related.Add(new(buffer.ToString(), MsiQueryProductStateW(buffer.ToString()), VersionOf(buffer.ToString())));
            }
        }
        catch
        {
        }
        return (false, exact, ImmutableArray<TerrariaXnaProductObservation>.Empty);
    }

    [SupportedOSPlatform("windows")]
    private static string? VersionOf(string product)
    {
        // A version longer than the 64-char buffer makes the call return non-zero, giving null
        // like any other failure.
        StringBuilder buffer = new(64);
        uint length = 64;
        return MsiGetProductInfoW(product, "VersionString", buffer, ref length) is 0 ? buffer.ToString() : null;
    }

    private static string ExpectedPath(string name)
    {
        string? common = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // Throwing here is caught in ReadAssembly and reported as Unavailable.
        if (!Path.IsPathFullyQualified(common) || !TerrariaXnaAvailability.RequiredNames.Contains(name, StringComparer.Ordinal)) throw new InvalidDataException("Fixed Windows GAC_32 identity unavailable.");
        ReadOnlySpan<string> parts = [Path.GetFullPath(common), "Microsoft.NET", "assembly", "GAC_32", name, "v4.0_4.0.0.0__842cf8be1de50553", name + ".dll"];
        return Path.Combine(parts);
    }

    private static TerrariaXnaAssemblyObservation ReadAssembly(string expectedName)
    {
        if (!OperatingSystem.IsWindows()) return new(expectedName, TerrariaXnaReadState.Unavailable, null, null, null, TerrariaXnaArchitecture.Other, false, null, null);
        try
        {
            string expectedPath = ExpectedPath(expectedName);
            bool absent = false;
            // Walks from the file up to the root; a reparse point at any level returns Unavailable
            // at once, while missing levels only set absent, so ancestors are still checked.
            for (string? current = expectedPath; current is not null; current = Path.GetDirectoryName(current))
            {
                try
                {
                    if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) return new(expectedName, TerrariaXnaReadState.Unavailable, null, null, null, TerrariaXnaArchitecture.Other, false, null, null);
                }
                catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
                {
                    absent = true;
                }
            }
            // Absent is reported only when no existing level of the path was a reparse point.
            if (absent) return new(expectedName, TerrariaXnaReadState.Absent, null, null, null, TerrariaXnaArchitecture.Other, false, null, null);
            using FileStream file = new(expectedPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Verify runs on the open handle before reading and again after inspection, so the
            // read sits between the two checks.
            HttpsZipPinnedFile.Verify(file, expectedPath);
            // Accepts 1 byte up to 4 MiB (4 × 1024 × 1024).
            if (file.Length is < 1 or > 4194304) return new(expectedName, TerrariaXnaReadState.Unavailable, null, null, null, TerrariaXnaArchitecture.Other, false, null, null);
            string hash = Convert.ToHexStringLower(SHA256.HashData(file));
            // Hashing reads to the end; rewinding lets PEReader start from byte 0.
            file.Position = 0;
            FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(expectedPath);
            // Null when the version resource has no FileVersion text or any numeric part is
            // outside 0–65535.
            Version? fileVersion = fileVersionInfo.FileVersion is null ? null : NumericVersionFromParts(fileVersionInfo.FileMajorPart, fileVersionInfo.FileMinorPart, fileVersionInfo.FileBuildPart, fileVersionInfo.FilePrivatePart);
            using PEReader pe = new(file, PEStreamOptions.LeaveOpen);
            TerrariaXnaAssemblyObservation metadata = InspectMetadata(pe, expectedName, hash, fileVersion);
            HttpsZipPinnedFile.Verify(file, expectedPath);
            // Only a read that got through every step above gets ExactPinnedPath set.
            return metadata with { ExactPinnedPath = true };
        }
        catch
        {
            return new(expectedName, TerrariaXnaReadState.Unavailable, null, null, null, TerrariaXnaArchitecture.Other, false, null, null);
        }
    }

    internal static Version? NumericVersionFromParts(int major, int minor, int build, int revision)
    {
        // Each part must fit 0–65535, so a build of 70000 gives null instead of a Version.
        if (!new[] { major, minor, build, revision }.All(static part => part is >= 0 and <= ushort.MaxValue)) return null;
        return new(major, minor, build, revision);
    }

    internal static TerrariaXnaAssemblyObservation InspectMetadata(PEReader pe, string expectedName, string hash, Version? numericFileVersion)
    {
        try
        {
            // Files without CLR metadata or a COR header, such as native DLLs, are Unavailable.
            if (!pe.HasMetadata || pe.PEHeaders.CorHeader is not { } header) return new(expectedName, TerrariaXnaReadState.Unavailable, null, null, null, TerrariaXnaArchitecture.Other, false, null, null);
            MetadataReader reader = pe.GetMetadataReader();
            AssemblyDefinition assembly = reader.GetAssemblyDefinition();
            byte[] publicKey = reader.GetBlobBytes(assembly.PublicKey);
            // An empty public key (no strong name) or one over 4096 bytes is Unavailable.
            if (publicKey.Length is < 1 or > 4096) return new(expectedName, TerrariaXnaReadState.Unavailable, null, null, null, TerrariaXnaArchitecture.Other, false, null, null);
            // The public key token is the last 8 bytes of the key's SHA-1 hash, stored reversed.
            byte[] token = SHA1.HashData(publicKey)[^8..];
            Array.Reverse(token);
            // x86 images that need 32-bit or hold native code count as X86; pure-IL x86 images
            // without that flag count as AnyCpu.
            TerrariaXnaArchitecture architecture = pe.PEHeaders.CoffHeader.Machine == Machine.I386 && (header.Flags.HasFlag(CorFlags.Requires32Bit) || !header.Flags.HasFlag(CorFlags.ILOnly))
                ? TerrariaXnaArchitecture.X86
                : pe.PEHeaders.CoffHeader.Machine == Machine.I386 ? TerrariaXnaArchitecture.AnyCpu : TerrariaXnaArchitecture.Other;
            // Reports the name from metadata rather than expectedName, so a mismatch stays visible
            // to Evaluate; ExactPinnedPath is left false for the caller to set.
            return new(reader.GetString(assembly.Name), TerrariaXnaReadState.Present, assembly.Version.ToString(), Convert.ToHexStringLower(token), reader.MetadataVersion, architecture, false, hash, numericFileVersion);
        }
        catch
        {
            return new(expectedName, TerrariaXnaReadState.Unavailable, null, null, null, TerrariaXnaArchitecture.Other, false, null, null);
        }
    }
}
