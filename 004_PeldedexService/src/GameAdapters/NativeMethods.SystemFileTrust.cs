using System.Runtime.InteropServices;

namespace Peldedex.Service;

/// <summary>
/// The Authenticode calls WindowsGameAdapterV2SystemFileTrustVerifier makes: verify a file's
/// signature, then read the primary signer from the verification state.
/// </summary>
internal static partial class NativeMethods
{
    [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false)]
    internal static extern uint WinVerifyTrust(IntPtr windowHandle, IntPtr actionId, IntPtr data);

    [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false)]
    internal static extern IntPtr WTHelperProvDataFromStateData(IntPtr stateData);

    [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false)]
    internal static extern IntPtr WTHelperGetProvSignerFromChain(
        IntPtr providerData,
        uint signerIndex,
        [MarshalAs(UnmanagedType.Bool)] bool counterSigner,
        uint counterSignerIndex);
}
