/*
 * Confirms that a SteamCMD executable on disk has a Windows Authenticode signature the system
 * accepts, a usable timestamp countersignature, and a signing certificate whose subject names
 * exactly one approved organization. Verify builds native WINTRUST_FILE_INFO and WINTRUST_DATA
 * blocks in COM task memory and runs WinVerifyTrust with the generic verify action. It then walks
 * the provider data to the primary signer, its countersigners and its leaf certificate.
 * ReadSubjectOrganizations parses the certificate subject with AsnReader. The finally block issues
 * a close action to release WinVerifyTrust's state, then frees every native block.
 */
using System.Formats.Asn1;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Peldedex.Service.SteamCmd;

namespace Peldedex.Service;

/// <summary>
/// Verifies SteamCMD's embedded Authenticode signer against system endpoint trust.
/// </summary>
internal sealed class WindowsSteamCmdExecutableVerifier : ISteamCmdExecutableVerifier
{
    /// <summary>
    /// Compared ordinally and case-sensitively against the organization value taken from the
    /// certificate subject.
    /// </summary>
    private static readonly IReadOnlySet<string> ReviewedPublisherOrganizations =
        new HashSet<string>(StringComparer.Ordinal) { "Valve", "Valve Corp." };
    /// <summary>
    /// WINTRUST_ACTION_GENERIC_VERIFY_V2, the standard Authenticode policy action. It is copied
    /// into native memory because WinVerifyTrust takes a pointer to it.
    /// </summary>
    private static readonly Guid GenericVerifyV2 =
        new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    public SteamCmdExecutableVerification Verify(string executablePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);
        // Relative paths resolve against the current directory, so the existence check and
        // WinVerifyTrust see the same absolute file.
        string fullPath = Path.GetFullPath(executablePath);
        if (!File.Exists(fullPath))
            throw new FileNotFoundException(
                "The extracted SteamCMD executable was not found for Authenticode verification.",
                fullPath);
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("SteamCMD Authenticode verification requires Windows.");

        // Every pointer starts at zero so finally frees only blocks that were actually allocated
        // before any failure.
        nint filePathPointer = IntPtr.Zero;
        nint fileInfoPointer = IntPtr.Zero;
        nint trustDataPointer = IntPtr.Zero;
        nint actionPointer = IntPtr.Zero;
        bool verificationSucceeded = false;
        try
        {
            // The Unicode path copy is referenced by the file-info block, so it must stay
            // allocated until the close call.
            filePathPointer = Marshal.StringToCoTaskMemUni(fullPath);
            WinTrustFileInfo fileInfo = new()
            {
                StructureSize = checked((uint)Marshal.SizeOf<WinTrustFileInfo>()),
                FilePath = filePathPointer
            };
            fileInfoPointer = Marshal.AllocCoTaskMem(Marshal.SizeOf<WinTrustFileInfo>());
            Marshal.StructureToPtr(fileInfo, fileInfoPointer, false);

            // No UI, no revocation checks and cache-only URL retrieval keep the check offline, and
            // MD2 and MD4 hashes are refused. The verify state action makes Windows keep state
            // data for the helper calls below.
            WinTrustData trustData = new()
            {
                StructureSize = checked((uint)Marshal.SizeOf<WinTrustData>()),
                UiChoice = WtdUiNone,
                RevocationChecks = WtdRevokeNone,
                UnionChoice = WtdChoiceFile,
                FileInfo = fileInfoPointer,
                StateAction = WtdStateActionVerify,
                ProviderFlags = WtdCacheOnlyUrlRetrieval | WtdDisableMd2Md4
            };
            trustDataPointer = Marshal.AllocCoTaskMem(Marshal.SizeOf<WinTrustData>());
            Marshal.StructureToPtr(trustData, trustDataPointer, false);
            actionPointer = Marshal.AllocCoTaskMem(Marshal.SizeOf<Guid>());
            Marshal.StructureToPtr(GenericVerifyV2, actionPointer, false);

            // A handle of -1 is INVALID_HANDLE_VALUE, which tells WinVerifyTrust there is no
            // interactive user.
            uint result = WinVerifyTrust(new IntPtr(-1), actionPointer, trustDataPointer);
            // Set before the result is examined, so even a failed verify gets the close action in
            // finally that releases state the verify call allocated.
            verificationSucceeded = true;
            if (result != ErrorSuccess)
                throw new InvalidDataException(
                    $"Valve's SteamCMD executable failed Windows Authenticode verification (0x{result:X8}).");

            // WinVerifyTrust writes StateData into the native block, so the struct is read back
            // from the pointer instead of using the local copy.
            nint providerData = WTHelperProvDataFromStateData(
                Marshal.PtrToStructure<WinTrustData>(trustDataPointer).StateData);
            if (providerData == IntPtr.Zero)
                throw new InvalidDataException("Windows did not return verified SteamCMD Authenticode provider data.");

            // Signer index 0 with the countersigner flag false selects the primary signer.
            nint signerPointer = WTHelperGetProvSignerFromChain(providerData, 0, false, 0);
            if (signerPointer == IntPtr.Zero)
                throw new InvalidDataException("Windows did not return a verified SteamCMD Authenticode signer.");

            CryptProviderSigner signer = Marshal.PtrToStructure<CryptProviderSigner>(signerPointer);
            // Requires between 1 and MaximumTimestampCounterSigners (8) countersigners, which also
            // bounds the loop below.
            if (signer.Error != 0 || signer.CounterSignerCount > MaximumTimestampCounterSigners ||
                signer.CounterSignerCount == 0 || signer.CounterSigners == IntPtr.Zero)
            {
                throw new InvalidDataException(
                    "The verified SteamCMD Authenticode signature did not include a trusted timestamp countersignature.");
            }

            bool hasTimestampSigner = false;
            // Accepts the first countersigner that is a timestamp signer with no error, a
            // non-empty certificate chain and a non-zero verification time. Others are skipped,
            // and if none qualifies the method throws.
            for (uint signerIndex = 0; signerIndex < signer.CounterSignerCount; signerIndex++)
            {
                nint counterSignerPointer = WTHelperGetProvSignerFromChain(
                    providerData, 0, true, signerIndex);
                if (counterSignerPointer == IntPtr.Zero)
                    continue;
                CryptProviderSigner counterSigner = Marshal.PtrToStructure<CryptProviderSigner>(
                    counterSignerPointer);
                if (counterSigner.SignerType != SignerTypeTimestamp || counterSigner.Error != 0 ||
                    counterSigner.CertificateChainCount == 0 ||
                    counterSigner.CertificateChain == IntPtr.Zero ||
                    (counterSigner.VerifyAsOf.LowDateTime == 0 && counterSigner.VerifyAsOf.HighDateTime == 0))
                {
                    continue;
                }
                hasTimestampSigner = true;
                break;
            }
            if (!hasTimestampSigner)
            {
                throw new InvalidDataException(
                    "The verified SteamCMD Authenticode signature did not include a valid trusted timestamp signer.");
            }

            if (signer.CertificateChainCount == 0 || signer.CertificateChain == IntPtr.Zero)
                throw new InvalidDataException("Windows did not return the verified SteamCMD signing certificate.");
            // The first entry of the signer's certificate chain is the signing certificate itself.
            CryptProviderCertificate provider = Marshal.PtrToStructure<CryptProviderCertificate>(
                signer.CertificateChain);
            if (provider.CertificateContext == IntPtr.Zero)
                throw new InvalidDataException("Windows returned an empty SteamCMD signing certificate context.");
            CertificateContext certificateContext = Marshal.PtrToStructure<CertificateContext>(
                provider.CertificateContext);
            // Rejects a null blob or a zero length, and caps the size at 65,536 bytes before
            // allocating the managed copy.
            if (certificateContext.EncodedCertificate == IntPtr.Zero ||
                certificateContext.EncodedCertificateBytes is 0 or > 65_536)
            {
                throw new InvalidDataException("Windows returned an invalid SteamCMD signing certificate.");
            }

            // The DER bytes are copied out of native memory because that memory belongs to the
            // state released in finally.
            byte[] encodedCertificate = new byte[certificateContext.EncodedCertificateBytes];
            Marshal.Copy(certificateContext.EncodedCertificate, encodedCertificate, 0, encodedCertificate.Length);
            using X509Certificate2 certificate = X509CertificateLoader.LoadCertificate(encodedCertificate);
            IReadOnlyList<string> organizations = ReadSubjectOrganizations(
                certificate.SubjectName.RawData);
            // Exactly one organization attribute is allowed; a subject with none, or with two even
            // when one matches, is rejected.
            if (organizations.Count != 1 || !ReviewedPublisherOrganizations.Contains(organizations[0]))
            {
                throw new InvalidDataException(
                    "The SteamCMD Authenticode signer is not Peldedex's reviewed exact Valve publisher.");
            }

            return new SteamCmdExecutableVerification(organizations[0], certificate.Thumbprint);
        }
        catch (CryptographicException cryptographicException)
        {
            throw new InvalidDataException(
                "Peldedex could not read the verified SteamCMD Authenticode signer certificate.",
                cryptographicException);
        }
        finally
        {
            // The close action reuses the same action GUID and trust block with only StateAction
            // changed. The native blocks are freed afterwards, in reverse order of allocation.
            if (verificationSucceeded && trustDataPointer != IntPtr.Zero && actionPointer != IntPtr.Zero)
            {
                WinTrustData closeData = Marshal.PtrToStructure<WinTrustData>(trustDataPointer);
                closeData.StateAction = WtdStateActionClose;
                Marshal.StructureToPtr(closeData, trustDataPointer, false);
                WinVerifyTrust(new IntPtr(-1), actionPointer, trustDataPointer);
            }
            if (actionPointer != IntPtr.Zero)
                Marshal.FreeCoTaskMem(actionPointer);
            if (trustDataPointer != IntPtr.Zero)
                Marshal.FreeCoTaskMem(trustDataPointer);
            if (fileInfoPointer != IntPtr.Zero)
                Marshal.FreeCoTaskMem(fileInfoPointer);
            if (filePathPointer != IntPtr.Zero)
                Marshal.FreeCoTaskMem(filePathPointer);
        }
    }

    /// <summary>
    /// The same ordinal set lookup that Verify uses; null yields false.
    /// </summary>
    internal static bool IsReviewedPublisherOrganization(string? organization)
    {
        return organization is not null && ReviewedPublisherOrganizations.Contains(organization);
    }

    private static IReadOnlyList<string> ReadSubjectOrganizations(byte[] rawSubject)
    {
        List<string> organizations = [];
        AsnReader reader = new(rawSubject, AsnEncodingRules.DER);
        AsnReader rdn = reader.ReadSequence();
        // Trailing bytes after the Name sequence make parsing fail.
        reader.ThrowIfNotEmpty();
        while (rdn.HasData)
        {
            // Sort-order validation is skipped, so multi-valued RDNs that are not in DER sort
            // order still parse.
            AsnReader attributeSet = rdn.ReadSetOf(skipSortOrderValidation: true);
            while (attributeSet.HasData)
            {
                AsnReader attribute = attributeSet.ReadSequence();
                if (attribute.ReadObjectIdentifier() == "2.5.4.10")
                {
                    // The value's own universal tag picks the string type, such as PrintableString
                    // or UTF8String. Context-specific or other tag classes are refused.
                    Asn1Tag tag = attribute.PeekTag();
                    if (tag.TagClass != TagClass.Universal)
                    {
                        throw new InvalidDataException(
                            "The SteamCMD signer organization used an unsupported certificate encoding.");
                    }
                    organizations.Add(attribute.ReadCharacterString((UniversalTagNumber)tag.TagValue));
                }
                else
                {
                    // Values of other attribute types are skipped whole, whatever their encoding.
                    _ = attribute.ReadEncodedValue();
                }
                // Each attribute must contain exactly a type and one value.
                attribute.ThrowIfNotEmpty();
            }
        }
        return organizations;
    }

    /// <summary>
    /// Native constant values for the WinTrust result, flags and signer type named by each field.
    /// MaximumTimestampCounterSigners is a local bound.
    /// </summary>
    private const uint ErrorSuccess = 0;
    private const uint WtdUiNone = 2;
    private const uint WtdRevokeNone = 0;
    private const uint WtdChoiceFile = 1;
    private const uint WtdStateActionVerify = 1;
    private const uint WtdStateActionClose = 2;
    private const uint WtdCacheOnlyUrlRetrieval = 4096;
    private const uint WtdDisableMd2Md4 = 8192;
    private const uint SignerTypeTimestamp = 0x10;
    private const uint MaximumTimestampCounterSigners = 8;

    /// <summary>
    /// Performs an offline WinVerifyTrust action for exactly the downloaded Valve executable.
    /// </summary>
    [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", ExactSpelling = true, SetLastError = true)]
    private static extern uint WinVerifyTrust(nint windowHandle, nint actionId, nint trustData);

    [DllImport("wintrust.dll", EntryPoint = "WTHelperProvDataFromStateData", ExactSpelling = true)]
    private static extern nint WTHelperProvDataFromStateData(nint stateData);

    [DllImport("wintrust.dll", EntryPoint = "WTHelperGetProvSignerFromChain", ExactSpelling = true)]
    private static extern nint WTHelperGetProvSignerFromChain(
        nint providerData,
        uint signerIndex,
        [MarshalAs(UnmanagedType.Bool)] bool counterSigner,
        uint counterSignerIndex);

    /// <summary>
    /// Mirrors WINTRUST_FILE_INFO. Only the size and path are set, leaving the file handle and
    /// known-subject pointer null.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint StructureSize;
        public nint FilePath;
        public nint FileHandle;
        public nint KnownSubject;
    }

    /// <summary>
    /// Mirrors WINTRUST_DATA field for field. It is marshaled by pointer, so its field order and
    /// sizes must match the native layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustData
    {
        public uint StructureSize;
        public nint PolicyCallbackData;
        public nint SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public nint FileInfo;
        public uint StateAction;
        public nint StateData;
        public nint UrlReference;
        public uint ProviderFlags;
        public uint UiContext;
        public nint SignatureSettings;
    }

    /// <summary>
    /// Mirrors CERT_CONTEXT; only the encoded-certificate pointer and its byte length are read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CertificateContext
    {
        public uint CertificateEncodingType;
        public nint EncodedCertificate;
        public int EncodedCertificateBytes;
        public nint CertificateInfo;
        public nint CertificateStore;
    }

    /// <summary>
    /// Mirrors CRYPT_PROVIDER_CERT; only CertificateContext is read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CryptProviderCertificate
    {
        public uint StructureSize;
        public nint CertificateContext;
        [MarshalAs(UnmanagedType.Bool)] public bool Commercial;
        [MarshalAs(UnmanagedType.Bool)] public bool TrustedRoot;
        [MarshalAs(UnmanagedType.Bool)] public bool SelfSigned;
        [MarshalAs(UnmanagedType.Bool)] public bool TestCertificate;
        public uint RevokedReason;
        public uint Confidence;
        public uint Error;
        public nint TrustListContext;
        [MarshalAs(UnmanagedType.Bool)] public bool TrustListSignerCertificate;
        public nint CertificateTrustListContext;
        public uint CertificateTrustListError;
        [MarshalAs(UnmanagedType.Bool)] public bool Cyclic;
        public nint ChainElement;
    }

    /// <summary>
    /// Mirrors CRYPT_PROVIDER_SGNR, used for both the primary signer and each countersigner.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CryptProviderSigner
    {
        public uint StructureSize;
        public NativeFileTime VerifyAsOf;
        public uint CertificateChainCount;
        public nint CertificateChain;
        public uint SignerType;
        public nint SignerInfo;
        public uint Error;
        public uint CounterSignerCount;
        public nint CounterSigners;
        public nint ChainContext;
    }

    /// <summary>
    /// FILETIME halves; both zero is treated as no verification time.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeFileTime
    {
        public uint LowDateTime;
        public uint HighDateTime;
    }
}
