/*
 * Checks a file's Windows Authenticode signature through WinTrust and accepts it only when the
 * signer certificate names exactly one organization equal to a fixed publisher string. Verify and
 * VerifyInstaller only choose the file name the path must end with, and VerifyCore does the work.
 * It checks the name and existence, then makes a WinVerifyTrust verify call with no UI and no
 * revocation checks. It then walks from the returned state to the first signer, that signer's
 * first chain certificate and the certificate's DER bytes, which are copied into managed memory
 * and parsed. Only after that does the finally block close the WinTrust state and free every
 * unmanaged buffer.
 */
using System.Formats.Asn1;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Peldedex.Service;

internal sealed class WindowsGameAdapterV2SystemFileTrustVerifier : IGameAdapterV2SystemFileTrustVerifier
{
    private const uint ErrorSuccess = 0;
    private const uint WtdUiNone = 2;
    private const uint WtdRevokeNone = 0;
    private const uint WtdChoiceFile = 1;
    private const uint WtdStateActionVerify = 1;
    private const uint WtdStateActionClose = 2;
    /// <summary>
    /// The provider flags combine to 0x3000: use only cached URL data, and reject MD2 and MD4
    /// hashes.
    /// </summary>
    private const uint WtdCacheOnlyUrlRetrieval = 0x1000;
    private const uint WtdDisableMd2Md4 = 0x2000;

    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = true)]
    private static extern uint WinVerifyTrust(IntPtr windowHandle, IntPtr actionId, IntPtr trustData);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern IntPtr WTHelperProvDataFromStateData(IntPtr stateData);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern IntPtr WTHelperGetProvSignerFromChain(
        IntPtr providerData,
        uint signerIndex,
        [MarshalAs(UnmanagedType.Bool)] bool counterSigner,
        uint counterSignerIndex);

    /// <summary>
    /// Only a file named exactly XINPUT1_3.dll, with that casing, is accepted here.
    /// </summary>
    public GameAdapterV2SystemFileTrust Verify(string exactFilePath) =>
        VerifyCore(exactFilePath, "XINPUT1_3.dll");

    internal GameAdapterV2SystemFileTrust VerifyInstaller(
        string exactFilePath,
        Peldedex.Core.Packages.GameAdapterPrerequisiteKind kind)
    {
        var recipe = GameAdapterV2PrerequisiteInstaller.GetRecipe(kind);
        // The throw expression runs only when the kind has no recipe, so unsupported kinds fail
        // before any file access.
        return VerifyCore(exactFilePath, recipe?.FileName ?? throw new InvalidDataException(
            "No reviewed Microsoft installer exists for this prerequisite."));
    }

    private GameAdapterV2SystemFileTrust VerifyCore(string exactFilePath, string expectedFileName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(exactFilePath);
        var path = Path.GetFullPath(exactFilePath);
        // The compare is ordinal on the name of the full path, so "xinput1_3.dll" or any other
        // name fails as not found, just like a missing file.
        if (!string.Equals(Path.GetFileName(path), expectedFileName, StringComparison.Ordinal)
            || !File.Exists(path))
            throw new FileNotFoundException("The reviewed Windows system prerequisite was not found.", path);
        // The platform check comes after the file checks, so a wrong or missing file reports
        // FileNotFoundException even off Windows.
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Windows Authenticode verification requires Windows.");

        // All four buffers start at zero so that the finally block frees only what was actually
        // allocated, whichever step throws.
        var pathPointer = IntPtr.Zero;
        var fileInfoPointer = IntPtr.Zero;
        var dataPointer = IntPtr.Zero;
        var actionPointer = IntPtr.Zero;
        var closeAction = false;
        try
        {
            pathPointer = Marshal.StringToCoTaskMemUni(path);
            var info = new WinTrustFileInfo
            {
                StructureSize = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
                FilePath = pathPointer
            };
            fileInfoPointer = Marshal.AllocCoTaskMem(Marshal.SizeOf<WinTrustFileInfo>());
            Marshal.StructureToPtr(info, fileInfoPointer, false);

            var data = new WinTrustData
            {
                StructureSize = (uint)Marshal.SizeOf<WinTrustData>(),
                UiChoice = WtdUiNone,
                RevocationChecks = WtdRevokeNone,
                UnionChoice = WtdChoiceFile,
                FileInfo = fileInfoPointer,
                StateAction = WtdStateActionVerify,
                ProviderFlags = WtdCacheOnlyUrlRetrieval | WtdDisableMd2Md4
            };
            dataPointer = Marshal.AllocCoTaskMem(Marshal.SizeOf<WinTrustData>());
            Marshal.StructureToPtr(data, dataPointer, false);
            // WinVerifyTrust takes the action GUID by pointer, so it is copied into its own
            // unmanaged buffer and reused for the close call.
            actionPointer = Marshal.AllocCoTaskMem(Marshal.SizeOf<Guid>());
            Marshal.StructureToPtr(GenericVerifyV2, actionPointer, false);

            var result = WinVerifyTrust(new IntPtr(-1), actionPointer, dataPointer);
            // This is set as soon as the verify call returns, whatever its result, so the close
            // call also runs after a failed verification.
            closeAction = true;
            if (result != ErrorSuccess)
                throw new InvalidDataException(
                    $"The Windows system prerequisite failed Authenticode verification (0x{result:X8}).");

            // The managed data local is stale because WinVerifyTrust wrote StateData into the
            // unmanaged copy, so that copy is read back here.
            var verifiedData = Marshal.PtrToStructure<WinTrustData>(dataPointer);
            var providerData = WTHelperProvDataFromStateData(verifiedData.StateData);
            // Index 0 with counterSigner false asks for the first primary signer. A null provider
            // pointer falls through to the same no-signer error.
            var signer = providerData == IntPtr.Zero
                ? IntPtr.Zero
                : WTHelperGetProvSignerFromChain(providerData, 0, false, 0);
            if (signer == IntPtr.Zero)
                throw new InvalidDataException("Windows did not return a verified Authenticode signer.");
            var signerState = Marshal.PtrToStructure<CryptProviderSigner>(signer);
            // Rejects a signer that has an error, an empty chain, more than 64 chain elements or a
            // null chain pointer, before anything is dereferenced.
            if (signerState.Error != 0
                || signerState.CertificateChainCount is 0 or > 64
                || signerState.CertificateChain == IntPtr.Zero)
                throw new InvalidDataException("Windows returned an invalid verified Authenticode signer chain.");
            // Only the first chain element is read; in WinTrust's signer chain that is the
            // signer's own certificate, not an issuer.
            var certificate = Marshal.PtrToStructure<CryptProviderCertificate>(signerState.CertificateChain);
            if (certificate.Error != 0 || certificate.CertificateContext == IntPtr.Zero)
                throw new InvalidDataException("Windows returned an invalid verified Authenticode certificate.");
            var context = Marshal.PtrToStructure<CertificateContext>(certificate.CertificateContext);
            // The length must be 1 to 65,536 bytes, so a count of 0 or 70,000 is refused before an
            // array of that size is allocated.
            if (context.EncodedCertificate == IntPtr.Zero
                || context.EncodedCertificateBytes is 0 or > 65_536)
                throw new InvalidDataException("Windows returned invalid Authenticode certificate bytes.");
            var encoded = new byte[context.EncodedCertificateBytes];
            // The bytes are copied into a managed array because the native certificate memory
            // belongs to the WinTrust state that the finally block closes.
            Marshal.Copy(context.EncodedCertificate, encoded, 0, encoded.Length);
            using var publisher = X509CertificateLoader.LoadCertificate(encoded);
            var organizations = ReadSubjectOrganizations(publisher.SubjectName.RawData);
            // Zero organizations fail here, and so do two, even if both match. The match is
            // ordinal, so any difference in case or spacing fails.
            if (organizations.Count != 1
                || !string.Equals(organizations[0], "Microsoft Corporation", StringComparison.Ordinal))
                throw new InvalidDataException(
                    "The verified Authenticode signer is not Peldedex's reviewed Microsoft publisher.");
            if (string.IsNullOrWhiteSpace(publisher.Thumbprint))
                throw new InvalidDataException("The verified Authenticode signer has no certificate thumbprint.");
            return new GameAdapterV2SystemFileTrust(organizations[0], publisher.Thumbprint);
        }
        catch (CryptographicException exception)
        {
            // Certificate loading errors surface as InvalidDataException, like the signature
            // rejections above, with the original kept as the inner exception.
            throw new InvalidDataException(
                "Peldedex could not read the verified Authenticode signer certificate.", exception);
        }
        finally
        {
            // Per WinTrust lifecycle, close the verification state.
            if (closeAction && dataPointer != IntPtr.Zero && actionPointer != IntPtr.Zero)
            {
                // The struct is read back so that the StateData set by the verify call reaches the
                // close call; only StateAction changes.
                var data = Marshal.PtrToStructure<WinTrustData>(dataPointer);
                data.StateAction = WtdStateActionClose;
                Marshal.StructureToPtr(data, dataPointer, false);
                WinVerifyTrust(new IntPtr(-1), actionPointer, dataPointer);
            }
            // The buffers are freed only after the close call, because WinVerifyTrust still reads
            // the action and data buffers during it.
            if (actionPointer != IntPtr.Zero) Marshal.FreeCoTaskMem(actionPointer);
            if (dataPointer != IntPtr.Zero) Marshal.FreeCoTaskMem(dataPointer);
            if (fileInfoPointer != IntPtr.Zero) Marshal.FreeCoTaskMem(fileInfoPointer);
            if (pathPointer != IntPtr.Zero) Marshal.FreeCoTaskMem(pathPointer);
        }
    }

    /// <summary>
    /// Walks a DER Name, which is a sequence of sets, each holding pairs of an attribute OID and a
    /// value. It returns every value whose OID matches the one compared below, in encoding order,
    /// and an empty list for a subject with none.
    /// </summary>
    private static IReadOnlyList<string> ReadSubjectOrganizations(byte[] rawSubject)
    {
        var values = new List<string>();
        var root = new AsnReader(rawSubject, AsnEncodingRules.DER);
        var rdns = root.ReadSequence();
        // Trailing bytes after the Name sequence make the parse throw instead of being ignored.
        root.ThrowIfNotEmpty();
        while (rdns.HasData)
        {
            // Sort order inside a set is not enforced, so a multi-valued entry in non-canonical
            // order still parses. Each matching value in it is added, and the caller's count check
            // then rejects the extras.
            var set = rdns.ReadSetOf(skipSortOrderValidation: true);
            while (set.HasData)
            {
                var pair = set.ReadSequence();
                if (pair.ReadObjectIdentifier() == "2.5.4.10")
                {
                    var tag = pair.PeekTag();
                    // Only universal tags can name a string type; any context-specific,
                    // application or private tag is refused.
                    if (tag.TagClass != TagClass.Universal)
                        throw new InvalidDataException(
                            "The Authenticode signer organization used an unsupported encoding.");
                    values.Add(pair.ReadCharacterString(
                        (UniversalTagNumber)tag.TagValue));
                }
                else
                {
                    // Other attributes are skipped whole, whatever their encoding.
                    pair.ReadEncodedValue();
                }
                // Each pair must hold exactly the OID and one value; any extra element throws.
                pair.ThrowIfNotEmpty();
            }
        }
        return values;
    }

    private struct CertificateContext
    {
        public uint CertificateEncodingType;
        public IntPtr EncodedCertificate;
        public int EncodedCertificateBytes;
        public IntPtr CertificateInfo;
        public IntPtr CertificateStore;
    }

    private struct CryptProviderCertificate
    {
        public uint StructureSize;
        public IntPtr CertificateContext;
        /// <summary>
        /// Each BOOL is marshaled as a 4-byte Win32 BOOL so that later fields keep their native
        /// offsets. Only CertificateContext and Error are read from this struct.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)] public bool Commercial;
        [MarshalAs(UnmanagedType.Bool)] public bool TrustedRoot;
        [MarshalAs(UnmanagedType.Bool)] public bool SelfSigned;
        [MarshalAs(UnmanagedType.Bool)] public bool TestCertificate;
        public uint RevokedReason;
        public uint Confidence;
        public uint Error;
        public IntPtr TrustListContext;
        [MarshalAs(UnmanagedType.Bool)] public bool TrustListSignerCertificate;
        public IntPtr CertificateTrustListContext;
        public uint CertificateTrustListError;
        [MarshalAs(UnmanagedType.Bool)] public bool Cyclic;
        public IntPtr ChainElement;
    }

    private struct CryptProviderSigner
    {
        public uint StructureSize;
        /// <summary>
        /// An inline FILETIME, kept as two 32-bit halves so that CertificateChainCount and the
        /// later fields land at their native offsets.
        /// </summary>
        public NativeFileTime VerifyAsOf;
        public uint CertificateChainCount;
        public IntPtr CertificateChain;
        public uint SignerType;
        public IntPtr SignerInfo;
        public uint Error;
        public uint CounterSignerCount;
        public IntPtr CounterSigners;
        public IntPtr ChainContext;
    }

    private struct NativeFileTime
    {
        public uint LowDateTime;
        public uint HighDateTime;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustData
    {
        public uint StructureSize;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public IntPtr FileInfo;
        public uint StateAction;
        /// <summary>
        /// Written by the verify call, and it must be passed back unchanged in the close call.
        /// </summary>
        public IntPtr StateData;
        public IntPtr UrlReference;
        public uint ProviderFlags;
        public uint UiContext;
        public IntPtr SignatureSettings;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint StructureSize;
        public IntPtr FilePath;
        /// <summary>
        /// These stay zero; only the size and path are set, so WinTrust opens the file by its path.
        /// </summary>
        public IntPtr FileHandle;
        public IntPtr KnownSubject;
    }
}
