/*
 * Checks a file's Authenticode signature through WinVerifyTrust and accepts it only when the
 * signing certificate's subject names a single organization, exactly "Microsoft Corporation".
 * Verify checks the XInput DLL, and VerifyInstaller checks a downloaded installer whose name comes
 * from GameAdapterV2PrerequisiteInstaller.GetRecipe. Both go through VerifyCore. VerifyCore
 * marshals the native structures into unmanaged memory, runs a verify action, walks the returned
 * provider data to the signer certificate, and parses its subject with ReadSubjectOrganizations. A
 * matching close action releases the native state afterwards, and every block of unmanaged memory
 * is freed.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Peldedex.Service.GameAdapters;

/// <summary>
/// Verifies the exact Windows system file or reviewed Microsoft installer by
/// its Authenticode signature and requires Microsoft as the signer's only
/// organization.
/// </summary>
internal sealed class WindowsGameAdapterV2SystemFileTrustVerifier
    : IGameAdapterV2SystemFileTrustVerifier
{
    /// <summary>
    /// These values fill WinTrustData fields: no user interface, no revocation checking, a file
    /// subject, and a state action that verifies first and later closes.
    /// </summary>
    private const uint ErrorSuccess = 0;
    private const uint WtdUiNone = 2;
    private const uint WtdRevokeNone = 0;
    private const uint WtdChoiceFile = 1;
    private const uint WtdStateActionVerify = 1;
    private const uint WtdStateActionClose = 2;
    /// <summary>
    /// The provider flags confine URL retrieval to the local cache and reject MD2 and MD4 hashes.
    /// </summary>
    private const uint WtdCacheOnlyUrlRetrieval = 0x00001000;
    private const uint WtdDisableMd2Md4 = 0x00002000;
    // {00AAC56B-CD44-11D0-8CC2-00C04FC295EE}
    private static readonly Guid GenericVerifyV2 = new(
        0x00aac56b,
        unchecked((short)0xcd44),
        0x11d0,
        0x8c,
        0xc2,
        0x00,
        0xc0,
        0x4f,
        0xc2,
        0x95,
        0xee);

    /// <summary>
    /// The expected file name is fixed, so any other path fails the name check before the signature
    /// is read.
    /// </summary>
    public GameAdapterV2SystemFileTrust Verify(string exactFilePath)
    {
        return VerifyCore(exactFilePath, "XINPUT1_3.dll");
    }

    internal GameAdapterV2SystemFileTrust VerifyInstaller(
        string exactFilePath,
        Peldedex.Core.Packages.GameAdapterPrerequisiteKind kind)
    {
        // A kind with no recipe throws before the file is touched.
        var expectedFileName = GameAdapterV2PrerequisiteInstaller.GetRecipe(kind)?.FileName
            ?? throw new InvalidDataException(
                "No reviewed Microsoft installer exists for this prerequisite.");
        return VerifyCore(exactFilePath, expectedFileName);
    }

    private GameAdapterV2SystemFileTrust VerifyCore(
        string exactFilePath,
        string expectedFileName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(exactFilePath);
        // The name comparison uses the normalized full path and is ordinal. For example,
        // "xinput1_3.dll" does not match "XINPUT1_3.dll".
        var fullPath = Path.GetFullPath(exactFilePath);
        if (!string.Equals(Path.GetFileName(fullPath), expectedFileName, StringComparison.Ordinal) ||
            !File.Exists(fullPath))
        {
            throw new FileNotFoundException(
                "The reviewed Windows system prerequisite was not found.",
                fullPath);
        }

        // The file checks run first, so on another platform a missing file still reports
        // FileNotFoundException.
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException(
                "Windows Authenticode verification requires Windows.");
        }

        // Every pointer starts at zero, so the finally block frees only what was actually
        // allocated if an allocation partway through throws.
        var pathPointer = IntPtr.Zero;
        var fileInfoPointer = IntPtr.Zero;
        var dataPointer = IntPtr.Zero;
        var actionIdPointer = IntPtr.Zero;
        // This flag stays false until WinVerifyTrust has returned. If the call itself throws, no
        // close action is issued.
        var trustEstablished = false;

        try
        {
            pathPointer = Marshal.StringToCoTaskMemUni(fullPath);
            var fileInfo = new WinTrustFileInfo
            {
                StructureSize = checked((uint)Marshal.SizeOf<WinTrustFileInfo>()),
                FilePath = pathPointer
            };

            fileInfoPointer = Marshal.AllocCoTaskMem(
                Marshal.SizeOf<WinTrustFileInfo>());
            // The false argument is correct because the memory is freshly allocated and has no old
            // contents to release.
            Marshal.StructureToPtr(fileInfo, fileInfoPointer, false);

            // StructureSize is taken from the managed layout, so the struct must mirror the native
            // field order exactly.
            var data = new WinTrustData
            {
                StructureSize = checked((uint)Marshal.SizeOf<WinTrustData>()),
                UiChoice = WtdUiNone,
                RevocationChecks = WtdRevokeNone,
                UnionChoice = WtdChoiceFile,
                FileInfo = fileInfoPointer,
                StateAction = WtdStateActionVerify,
                ProviderFlags =
                    WtdCacheOnlyUrlRetrieval |
                    WtdDisableMd2Md4
            };

            dataPointer = Marshal.AllocCoTaskMem(Marshal.SizeOf<WinTrustData>());
            Marshal.StructureToPtr(data, dataPointer, false);

            actionIdPointer = Marshal.AllocCoTaskMem(Marshal.SizeOf<Guid>());
            Marshal.StructureToPtr(GenericVerifyV2, actionIdPointer, false);

            // A handle of -1 asks WinVerifyTrust to run without an interactive window.
            var result = NativeMethods.WinVerifyTrust(
                new IntPtr(unchecked((int)0xFFFFFFFF)),
                actionIdPointer,
                dataPointer);
            trustEstablished = true;

            // Non-zero results throw with the code in hex. The close action in finally still runs,
            // because trustEstablished is already true.
            if (result != ErrorSuccess)
            {
                throw new InvalidDataException(
                    $"The Windows system prerequisite failed Authenticode verification (0x{result:X8}).");
            }

            // The struct is read back because WinVerifyTrust writes StateData into the unmanaged
            // copy, not into the managed data variable.
            var resultData = Marshal.PtrToStructure<WinTrustData>(dataPointer);
            var providerData = NativeMethods.WTHelperProvDataFromStateData(resultData.StateData);
            // The call asks for signer index 0, not a countersigner, with countersigner index 0.
            var signer = providerData == IntPtr.Zero
                ? IntPtr.Zero
                : NativeMethods.WTHelperGetProvSignerFromChain(
                    providerData,
                    0,
                    false,
                    0);
            if (signer == IntPtr.Zero)
            {
                throw new InvalidDataException(
                    "Windows did not return a verified Authenticode signer.");
            }

            var signerData = Marshal.PtrToStructure<CryptProviderSigner>(signer);
            // The chain count must be between 1 and 64, which bounds what Windows can hand back.
            if (signerData.Error != 0 ||
                signerData.CertificateChainCount is 0 or > 64 ||
                signerData.CertificateChain == IntPtr.Zero)
            {
                throw new InvalidDataException(
                    "Windows returned an invalid verified Authenticode signer chain.");
            }

            // Only the first chain element is read, which is the signer's own certificate.
            var signerCertificate = Marshal
                .PtrToStructure<CryptProviderCertificate>(
                    signerData.CertificateChain);
            if (signerCertificate.Error != 0 ||
                signerCertificate.CertificateContext == IntPtr.Zero)
            {
                throw new InvalidDataException(
                    "Windows returned an invalid verified Authenticode certificate.");
            }

            var certificateContext = Marshal.PtrToStructure<CertificateContext>(
                signerCertificate.CertificateContext);
            // The length must be between 1 and 65536 bytes before it sizes the managed array.
            if (certificateContext.EncodedCertificate == IntPtr.Zero ||
                certificateContext.EncodedCertificateBytes is 0 or > 65536)
            {
                throw new InvalidDataException(
                    "Windows returned invalid Authenticode certificate bytes.");
            }

            var encodedCertificate = new byte[
                certificateContext.EncodedCertificateBytes];
            Marshal.Copy(
                certificateContext.EncodedCertificate,
                encodedCertificate,
                0,
                encodedCertificate.Length);

            // The bytes are copied into a managed certificate, so it stays valid after the native
            // state is closed.
            using var certificate = X509CertificateLoader.LoadCertificate(
                encodedCertificate);
            var organizations = ReadSubjectOrganizations(
                certificate.SubjectName.RawData);
            // Example: a subject with two O attributes gives a count of 2 and is rejected, even if
            // one of them matches.
            if (organizations.Count != 1 ||
                !string.Equals(
                    organizations[0],
                    "Microsoft Corporation",
                    StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "The verified Authenticode signer is not Peldedex's reviewed Microsoft publisher.");
            }
            if (string.IsNullOrWhiteSpace(certificate.Thumbprint))
            {
                throw new InvalidDataException(
                    "The verified Authenticode signer has no certificate thumbprint.");
            }

            return new GameAdapterV2SystemFileTrust(
                organizations[0],
                certificate.Thumbprint);
        }
        catch (CryptographicException exception)
        {
            // Certificate parsing failures are rethrown as InvalidDataException, like the other
            // verification failures.
            throw new InvalidDataException(
                "Peldedex could not read the verified Authenticode signer certificate.",
                exception);
        }
        finally
        {
            // The struct is read back again so the close action reuses the StateData that the
            // verify action returned, along with the same action GUID.
            if (trustEstablished && dataPointer != IntPtr.Zero &&
                actionIdPointer != IntPtr.Zero)
            {
                var data = Marshal.PtrToStructure<WinTrustData>(dataPointer);
                data.StateAction = WtdStateActionClose;
                Marshal.StructureToPtr(data, dataPointer, false);
                NativeMethods.WinVerifyTrust(
                    new IntPtr(unchecked((int)0xFFFFFFFF)),
                    actionIdPointer,
                    dataPointer);
            }

            // Memory is freed in the reverse order of allocation, and each block only if it was
            // allocated.
            if (actionIdPointer != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(actionIdPointer);
            }
            if (dataPointer != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(dataPointer);
            }
            if (fileInfoPointer != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(fileInfoPointer);
            }
            if (pathPointer != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(pathPointer);
            }
        }
    }

    /// <summary>
    /// Reads only X.520 organization naming-attribute values from the verified
    /// end-entity certificate. No display-name or fuzzy publisher fallback.
    /// </summary>
    private static IReadOnlyList<string> ReadSubjectOrganizations(byte[] rawSubject)
    {
        // The input is the DER subject Name: a SEQUENCE of relative distinguished names, each a
        // SET of attribute type-and-value SEQUENCEs.
        var organizations = new List<string>();
        var reader = new System.Formats.Asn1.AsnReader(
            rawSubject,
            System.Formats.Asn1.AsnEncodingRules.DER);
        var name = reader.ReadSequence();
        // This throws on trailing bytes after the Name.
        reader.ThrowIfNotEmpty();

        while (name.HasData)
        {
            // Sort order validation is skipped, so a SET with out-of-order members is still read.
            var relativeDistinguishedName = name.ReadSetOf(skipSortOrderValidation: true);
            while (relativeDistinguishedName.HasData)
            {
                var attribute = relativeDistinguishedName.ReadSequence();
                if (string.Equals(
                        attribute.ReadObjectIdentifier(),
                        "2.5.4.10",
                        StringComparison.Ordinal))
                {
                    // Only universal string tags are accepted. A universal tag that is not a
                    // character string type makes ReadCharacterString throw.
                    var tag = attribute.PeekTag();
                    if (tag.TagClass != System.Formats.Asn1.TagClass.Universal)
                    {
                        throw new InvalidDataException(
                            "The Authenticode signer organization used an unsupported encoding.");
                    }

                    organizations.Add(
                        attribute.ReadCharacterString(
                            (System.Formats.Asn1.UniversalTagNumber)tag.TagValue));
                }
                else
                {
                    // Values of other attributes are read and discarded so the reader moves past
                    // them.
                    attribute.ReadEncodedValue();
                }
                // Each attribute must hold exactly one OID and one value.
                attribute.ThrowIfNotEmpty();
            }
        }

        return organizations;
    }

    /// <summary>
    /// These sequential layouts mirror the native WinTrust and CryptoAPI structures. Reordering or
    /// retyping a field shifts every later offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint StructureSize;
        public IntPtr FilePath;
        public IntPtr FileHandle;
        public IntPtr KnownSubject;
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
        public IntPtr StateData;
        public IntPtr UrlReference;
        public uint ProviderFlags;
        public uint UiContext;
        public IntPtr SignatureSettings;
    }

    private struct NativeFileTime
    {
        public uint LowDateTime;
        public uint HighDateTime;
    }

    private struct CryptProviderSigner
    {
        public uint StructureSize;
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

    private struct CryptProviderCertificate
    {
        public uint StructureSize;
        public IntPtr CertificateContext;

        /// <summary>
        /// UnmanagedType.Bool marshals these fields as 4-byte Windows BOOLs, which keeps the later
        /// fields at their native offsets.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public bool Commercial;

        [MarshalAs(UnmanagedType.Bool)]
        public bool TrustedRoot;

        [MarshalAs(UnmanagedType.Bool)]
        public bool SelfSigned;

        [MarshalAs(UnmanagedType.Bool)]
        public bool TestCertificate;
        public uint RevokedReason;
        public uint Confidence;
        public uint Error;
        public IntPtr TrustListContext;

        [MarshalAs(UnmanagedType.Bool)]
        public bool TrustListSignerCertificate;
        public IntPtr CertificateTrustListContext;
        public uint CertificateTrustListError;

        [MarshalAs(UnmanagedType.Bool)]
        public bool Cyclic;
        public IntPtr ChainElement;
    }

    private struct CertificateContext
    {
        public uint CertificateEncodingType;
        public IntPtr EncodedCertificate;
        public int EncodedCertificateBytes;
        public IntPtr CertificateInfo;
        public IntPtr CertificateStore;
    }
}
