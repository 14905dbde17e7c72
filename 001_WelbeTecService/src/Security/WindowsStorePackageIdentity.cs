/*
 * Checks that a process runs under one fixed Windows app package identity, and finds the current
 * user's installed copy of that package, using the Windows packaging APIs in kernel32 and
 * kernelbase. TryVerify reads the process's package full name, derives its family name and origin,
 * and checks the origin against the verification mode. It then requires the executable to be
 * WelbeTec.exe inside the package root, and that root must sit under Program Files\WindowsApps.
 * RequireCurrentUserStorePackagePath lists the family's packages and applies the same family,
 * Store-origin and root checks. Each native call is made twice: first to get a size, then to fill
 * a buffer.
 */
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace WelbeTec.Service.Security;

internal static class WindowsStorePackageIdentity
{
    /// <summary>
    /// Compared ordinally, so case-sensitively, against the family derived from the process and
    /// from the listed package.
    /// </summary>
    internal const string PackageFamilyName = "CaltaLioLTD.WelbeTec_gxnz9yrxc9b50";
    /// <summary>
    /// Read at machine scope only, and only the exact value "1" counts as enabled.
    /// </summary>
    internal const string QualificationEnvironmentVariable = "WELBETEC_SERVICE_NATIVE_QUALIFICATION";
    private const int ErrorSuccess = 0;
    private const int ErrorInsufficientBuffer = 122;
    /// <summary>
    /// Returned by GetPackageFullName when the process has no package identity; TryVerify turns it
    /// into a plain false instead of an exception.
    /// </summary>
    private const int AppModelErrorNoPackage = 15700;

    /// <summary>
    /// Marshalled directly as the out value of GetStagedPackageOrigin, so the numeric values must
    /// match the codes that call returns.
    /// </summary>
    internal enum PackageOrigin
    {
        Unknown = 0,
        Unsigned = 0x1,
        Inbox = 0x2,
        Store = 0x3,
        DeveloperUnsigned = 0x4,
        DeveloperSigned = 0x5,
        LineOfBusiness = 0x6,
        SignedSbom = 0x7,
    }

    internal enum VerificationMode
    {
        RuntimePeer,
        ProvisionerDiagnostics,
        ProductionProvisioning,
        NativeQualification,
    }

    /// <summary>
    /// Uses RuntimePeer mode, which accepts Store packages and, when the machine variable is set,
    /// developer-signed ones.
    /// </summary>
    internal static bool TryVerify(
        SafeProcessHandle process,
        string executablePath,
        out string identityDigest)
    {
        return TryVerify(
            process,
            executablePath,
            VerificationMode.RuntimePeer,
            out identityDigest);
    }

    /// <summary>
    /// A mismatch returns false, but a native failure after a package is found throws
    /// InvalidOperationException, so callers must handle both; identityDigest stays empty unless
    /// true is returned.
    /// </summary>
    internal static bool TryVerify(
        SafeProcessHandle process,
        string executablePath,
        VerificationMode mode,
        out string identityDigest)
    {
        identityDigest = string.Empty;
        string? fullName = ReadProcessPackageFullName(process);
        if (fullName is null)
        {
            return false;
        }

        string family = ReadPackageFamilyName(fullName);
        if (!string.Equals(family, PackageFamilyName, StringComparison.Ordinal))
        {
            return false;
        }

        PackageOrigin origin = ReadPackageOrigin(fullName);
        if (!IsOriginAllowed(origin, mode, IsNativeQualificationEnabled()))
        {
            return false;
        }

        // The trailing separator is trimmed so that exactly one is appended below; that separator
        // keeps a sibling folder such as ...\Pkg2\WelbeTec.exe from matching the root ...\Pkg.
        string packagePath = Path.GetFullPath(ReadPackagePath(fullName))
            .TrimEnd(Path.DirectorySeparatorChar);
        string fullExecutablePath = Path.GetFullPath(executablePath);
        if (string.Equals(
                Path.GetFileName(fullExecutablePath),
                "WelbeTec.exe",
                StringComparison.OrdinalIgnoreCase)
            && fullExecutablePath.StartsWith(
                packagePath + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase)
            && IsProtectedPackageRoot(packagePath))
        {
            // The digest depends only on the family and the origin name, so every version with the
            // same origin gives the same 64-character lowercase hex value, for example the hash of
            // "<family>:Store".
            identityDigest = Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes(
                    $"{family}:{origin}"))).ToLowerInvariant();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Store is accepted in every mode except NativeQualification; DeveloperSigned only when the
    /// machine flag is set and the mode is not ProductionProvisioning; all other origins, Unknown
    /// included, are rejected. Example: DeveloperSigned, RuntimePeer, flag true gives true, while
    /// the same with ProductionProvisioning gives false.
    /// </summary>
    internal static bool IsOriginAllowed(
        PackageOrigin origin,
        VerificationMode mode,
        bool machineQualificationEnabled)
        => origin switch
        {
            PackageOrigin.Store => mode != VerificationMode.NativeQualification,
            PackageOrigin.DeveloperSigned => machineQualificationEnabled
                && mode != VerificationMode.ProductionProvisioning,
            _ => false,
        };

    /// <summary>
    /// Returns the root path of the single installed package of the family, and throws
    /// InvalidOperationException with a short code unless that package exists alone, has Store
    /// origin and lies under WindowsApps.
    /// </summary>
    internal static string RequireCurrentUserStorePackagePath()
    {
        uint count = 0, length = 0;
        // With null buffers the call only reports sizes, so ErrorInsufficientBuffer is the
        // expected status here, and count and length are bounded before anything is allocated.
        int status = FindPackagesByPackageFamily(
            PackageFamilyName,
            16u,
            ref count,
            IntPtr.Zero,
            ref length,
            IntPtr.Zero,
            IntPtr.Zero);
        if (status != ErrorInsufficientBuffer
            || count is < 1 or > 16
            || length is < 1 or > 65_536)
        {
            throw new InvalidOperationException("store_package_unavailable");
        }

        // The buffers are sized from these first-call values, and the second call may rewrite
        // count and length, so the originals are kept for bounds checks.
        uint originalCount = count, originalLength = length;
        // One pointer-sized slot per package name, plus a buffer of length UTF-16 characters for
        // the names themselves.
        IntPtr nameLengths = Marshal.AllocHGlobal(checked((int)count * IntPtr.Size));
        IntPtr nameBuffer = Marshal.AllocHGlobal(checked((int)length * sizeof(char)));
        try
        {
            status = FindPackagesByPackageFamily(
                PackageFamilyName,
                16u,
                ref count,
                nameLengths,
                ref length,
                nameBuffer,
                IntPtr.Zero);
            // Rejects any result other than exactly one package, and any growth in the sizes
            // between the two calls.
            if (status != ErrorSuccess
                || count != 1
                || count > originalCount
                || length > originalLength)
            {
                throw new InvalidOperationException("store_package_ambiguous");
            }

            // The first slot holds a pointer into nameBuffer; before any read, it is checked to
            // fall inside that allocation and on a character boundary.
            IntPtr namePointer = Marshal.ReadIntPtr(nameLengths);
            long offset = namePointer.ToInt64() - nameBuffer.ToInt64();
            if (offset < 0
                || offset >= (long)originalLength * sizeof(char)
                || offset % sizeof(char) != 0)
            {
                throw new InvalidOperationException("store_package_invalid");
            }

            // Caps the read at the end of the buffer. Example: an offset of 0 bytes with
            // originalLength 120 allows 120 characters, and the name itself ends at the first NUL.
            int remainingLength = checked((int)(originalLength - offset / sizeof(char)));
            string fullName = Marshal.PtrToStringUni(namePointer, remainingLength)
                ?? throw new InvalidOperationException();
            int terminator = fullName.IndexOf('\0');
            // Rejects an empty name (NUL at index 0), a missing terminator (-1) and names longer
            // than 4096 characters.
            if (terminator is < 1 or > 4096)
            {
                throw new InvalidOperationException();
            }

            fullName = fullName[..terminator];
            // Family and origin are checked again from the name itself, not taken from the listing
            // alone.
            if (!string.Equals(ReadPackageFamilyName(fullName), PackageFamilyName, StringComparison.Ordinal)
                || ReadPackageOrigin(fullName) != PackageOrigin.Store)
            {
                throw new InvalidOperationException("store_package_untrusted");
            }

            // Not trimmed as in TryVerify; IsProtectedPackageRoot still requires the path to
            // extend past WindowsApps plus a separator.
            string packagePath = Path.GetFullPath(ReadPackagePath(fullName));
            if (!IsProtectedPackageRoot(packagePath))
            {
                throw new InvalidOperationException("store_package_untrusted");
            }

            return packagePath;
        }
        finally
        {
            Marshal.FreeHGlobal(nameLengths);
            Marshal.FreeHGlobal(nameBuffer);
        }
    }

    /// <summary>
    /// Any non-zero status throws, so an unreadable origin stops verification instead of yielding
    /// Unknown.
    /// </summary>
    private static PackageOrigin ReadPackageOrigin(string fullName)
    {
        int status = GetStagedPackageOrigin(fullName, out PackageOrigin origin);
        if (status != ErrorSuccess)
        {
            throw new InvalidOperationException("store_package_identity_unavailable");
        }

        return origin;
    }

    private static bool IsNativeQualificationEnabled()
        => string.Equals(
            Environment.GetEnvironmentVariable(
                QualificationEnvironmentVariable,
                EnvironmentVariableTarget.Machine),
            "1",
            StringComparison.Ordinal);

    private static string? ReadProcessPackageFullName(SafeProcessHandle process)
    {
        uint length = 0;
        // A null buffer makes this a size query; length is set to the buffer size needed for the
        // second call.
        int status = GetPackageFullName(process, ref length, null);
        if (status == AppModelErrorNoPackage)
        {
            return null;
        }

        // Bounds the size before allocation; any other failure status throws.
        if (status != ErrorInsufficientBuffer || length is 0 or > 4096)
        {
            throw new InvalidOperationException(
                "store_package_identity_unavailable");
        }

        var result = new StringBuilder(checked((int)length));
        status = GetPackageFullName(process, ref length, result);
        if (status != ErrorSuccess || result.Length == 0)
        {
            throw new InvalidOperationException(
                "store_package_identity_unavailable");
        }

        return result.ToString();
    }

    private static string ReadPackageFamilyName(string fullName)
    {
        uint length = 0;
        int status = PackageFamilyNameFromFullName(
            fullName,
            ref length,
            null);
        // Same two-call pattern as the full-name read, with a 512-character cap.
        if (status != ErrorInsufficientBuffer || length is 0 or > 512)
        {
            throw new InvalidOperationException(
                "store_package_identity_unavailable");
        }

        var result = new StringBuilder(checked((int)length));
        status = PackageFamilyNameFromFullName(fullName, ref length, result);
        if (status != ErrorSuccess || result.Length == 0)
        {
            throw new InvalidOperationException(
                "store_package_identity_unavailable");
        }

        return result.ToString();
    }

    private static string ReadPackagePath(string fullName)
    {
        uint length = 0;
        int status = GetPackagePathByFullName(fullName, ref length, null);
        // Same two-call pattern, with a 32,768-character cap for the path.
        if (status != ErrorInsufficientBuffer || length is 0 or > 32_768)
        {
            throw new InvalidOperationException(
                "store_package_identity_unavailable");
        }

        var result = new StringBuilder(checked((int)length));
        status = GetPackagePathByFullName(fullName, ref length, result);
        if (status != ErrorSuccess || result.Length == 0)
        {
            throw new InvalidOperationException(
                "store_package_identity_unavailable");
        }

        return result.ToString();
    }

    /// <summary>
    /// If Program Files cannot be resolved, the check fails. Otherwise the comparison is
    /// case-insensitive, and the appended separator stops a folder such as WindowsAppsX from
    /// matching.
    /// </summary>
    private static bool IsProtectedPackageRoot(string packagePath)
    {
        string? programFiles = Environment.GetFolderPath(
            Environment.SpecialFolder.ProgramFiles);
        if (string.IsNullOrWhiteSpace(programFiles))
        {
            return false;
        }

        string windowsApps = Path.GetFullPath(
            Path.Combine(programFiles, "WindowsApps"))
            .TrimEnd(Path.DirectorySeparatorChar);
        return packagePath.StartsWith(
            windowsApps + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// These imports return the Win32 status code as their result, and every caller compares it
    /// with the constants above.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int FindPackagesByPackageFamily(
        string family,
        uint filters,
        ref uint count,
        IntPtr names,
        ref uint chars,
        IntPtr buffer,
        IntPtr properties);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetPackageFullName(
        SafeProcessHandle process,
        ref uint packageFullNameLength,
        StringBuilder? packageFullName);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int PackageFamilyNameFromFullName(
        string packageFullName,
        ref uint packageFamilyNameLength,
        StringBuilder? packageFamilyName);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetPackagePathByFullName(
        string packageFullName,
        ref uint pathLength,
        StringBuilder? path);

    [DllImport("kernelbase.dll", CharSet = CharSet.Unicode)]
    private static extern int GetStagedPackageOrigin(
        string packageFullName,
        out PackageOrigin origin);
}
