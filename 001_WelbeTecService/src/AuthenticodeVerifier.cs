using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace WelbeTec.Service;

/// <summary>
/// Authenticode trust of a signed file through WinVerifyTrust. Compiled into both programs: the
/// service checks its peers, its own image and the studio target; the provisioner checks the
/// bundle and the installed service.
/// </summary>
internal static class AuthenticodeVerifier
{
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    private const uint UiNone = 2;
    private const uint RevokeWholeChain = 1;
    private const uint ChoiceFile = 1;
    private const uint StateActionVerify = 1;
    private const uint StateActionClose = 2;
    private const uint RevocationCheckChainExcludeRoot = 0x80;

    /// <summary>
    /// Throws unless the file carries an Authenticode signature that chains to a trusted root and
    /// whose chain is not revoked. The verification state is always closed again.
    /// </summary>
    internal static void RequireTrusted(string path)
    {
        IntPtr fileInfo = IntPtr.Zero;
        WintrustFileInfo file = new() { StructSize = (uint)Marshal.SizeOf<WintrustFileInfo>(), FilePath = path };
        WintrustData data = new()
        {
            StructSize = (uint)Marshal.SizeOf<WintrustData>(),
            UiChoice = UiNone,
            RevocationChecks = RevokeWholeChain,
            UnionChoice = ChoiceFile,
            StateAction = StateActionVerify,
            ProviderFlags = RevocationCheckChainExcludeRoot,
        };
        try
        {
            fileInfo = Marshal.AllocHGlobal(Marshal.SizeOf<WintrustFileInfo>());
            Marshal.StructureToPtr(file, fileInfo, false);
            data.File = fileInfo;
            int result = WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref data);
            data.StateAction = StateActionClose;
            _ = WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref data);
            if (result != 0) throw new CryptographicException(result);
        }
        finally
        {
            if (fileInfo != IntPtr.Zero)
            {
                Marshal.DestroyStructure<WintrustFileInfo>(fileInfo);
                Marshal.FreeHGlobal(fileInfo);
            }
        }
    }

    /// <summary>
    /// The signer's certificate of a file that RequireTrusted accepts.
    /// </summary>
    internal static X509Certificate2 ReadTrustedSigner(string path)
    {
        RequireTrusted(path);
        return new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WintrustFileInfo
    {
        public uint StructSize;
        [MarshalAs(UnmanagedType.LPWStr)] public string FilePath;
        public IntPtr FileHandle;
        public IntPtr KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WintrustData
    {
        public uint StructSize;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public IntPtr File;
        public uint StateAction;
        public IntPtr StateData;
        public IntPtr UrlReference;
        public uint ProviderFlags;
        public uint UiContext;
        public IntPtr SignatureSettings;
    }

    [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr window, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref WintrustData data);
}
