/*
 * Checks that a file carries a valid Authenticode signature from an expected publisher, and holds
 * the records and exception type used for candidate sign-in. Verify builds a WINTRUST_FILE_INFO
 * block in unmanaged memory, points a WINTRUST_DATA structure at it, and calls WinVerifyTrust with
 * the generic verify action. Only a zero result leads on to a publisher-name check against the
 * signer certificate. VerifyAsync runs the same check on the thread pool, and failures surface as
 * exceptions whose messages are short codes.
 */
using System.Security.Cryptography;

namespace TalneVio.App;

/// <summary>
/// The five starter flags default to false, so a caller that omits them marks no starter as
/// available.
/// </summary>
internal sealed record CandidateLesson(
    string? CourseName,
    string? Day,
    string? LessonDate,
    string? Hours,
    long? LessonId,
    string? LessonName,
    string StarterStatus,
    bool ScratchStarterAvailable = false,
    bool ScratchJrStarterAvailable = false,
    bool CodeBuilderStarterAvailable = false,
    bool MinecraftWorldStarterAvailable = false,
    bool RobloxStarterAvailable = false);

internal sealed record CandidateProfile(
    string Role,
    string GivenName,
    CandidateLesson? NextLesson);

internal sealed record CandidateLoginResult(
    string Token,
    string Role,
    string GivenName,
    CandidateLesson NextLesson)
{
    /// <summary>
    /// Built anew on each read. Here the lesson is always present, whereas a profile allows none.
    /// </summary>
    public CandidateProfile Profile => new(Role, GivenName, NextLesson);
}

/// <summary>
/// Keeps the token, role and name of a login result but no lesson.
/// </summary>
internal sealed record CandidateSavedSession(
    string Token,
    string Role,
    string GivenName);

internal static class AuthenticodeVerifier
{
    /// <summary>
    /// The well-known WINTRUST_ACTION_GENERIC_VERIFY_V2 identifier, which asks WinVerifyTrust to
    /// apply the standard Authenticode policy.
    /// </summary>
    private static readonly Guid ActionGenericVerifyV2 =
        new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [System.Runtime.InteropServices.DllImport(
        "wintrust.dll",
        ExactSpelling = true,
        SetLastError = true)]
    private static extern int WinVerifyTrust(
        nint hwnd,
        [System.Runtime.InteropServices.MarshalAs(
            System.Runtime.InteropServices.UnmanagedType.LPStruct)]
        Guid actionId,
        ref WinTrustData data);

    public static void Verify(string path, string expectedPublisher)
    {
        // With a null publisher, the development channel skips all signature checking and any
        // other channel throws.
        if (expectedPublisher is null)
        {
            if (AppConfiguration.DevelopmentChannel) return;
            throw new InvalidOperationException("ARTIFACT_PUBLISHER_REQUIRED");
        }
        using var fileInfo = new WinTrustFileInfo(path);
        var data = new WinTrustData(fileInfo);
        try
        {
            // WinVerifyTrust returns zero only for a trusted signature. Any other value becomes
            // the Win32Exception's error code.
            var result = WinVerifyTrust(nint.Zero, ActionGenericVerifyV2, ref data);
            if (result != 0)
                throw new System.ComponentModel.Win32Exception(result, "ARTIFACT_SIGNATURE_INVALID");
            // CreateFromSignedFile reads the signer certificate from the file's signature. It is
            // wrapped in X509Certificate2 to reach GetNameInfo.
            using var certificateChain =
                System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(path);
            using var certificate =
                new System.Security.Cryptography.X509Certificates.X509Certificate2(certificateChain);
            var publisherName = certificate.GetNameInfo(
                System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false);
            // Either the simple name or the full subject string may match, ignoring case, so
            // callers can pass either form.
            if (!string.Equals(publisherName, expectedPublisher, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(certificate.Subject, expectedPublisher, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("ARTIFACT_PUBLISHER_INVALID");
        }
        finally
        {
            data.Dispose();
        }
    }

    /// <summary>
    /// The token only prevents the check from starting. A WinVerifyTrust call that is already
    /// running is not interrupted.
    /// </summary>
    public static Task VerifyAsync(string path, string expectedPublisher, CancellationToken cancellationToken) =>
        Task.Run(() => Verify(path, expectedPublisher), cancellationToken);

    /// <summary>
    /// Owns two unmanaged blocks, the UTF-16 path and the native structure that points to it, so it
    /// must stay undisposed until WinVerifyTrust returns.
    /// </summary>
    private sealed class WinTrustFileInfo : IDisposable
    {
        private readonly nint _filePath;
        public nint Pointer { get; }

        public WinTrustFileInfo(string path)
        {
            _filePath = System.Runtime.InteropServices.Marshal.StringToCoTaskMemUni(path);
            var value = new FileInfoNative
            {
                StructSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf<FileInfoNative>(),
                FilePath = _filePath,
                FileHandle = nint.Zero,
                KnownSubject = nint.Zero
            };
            // The structure gets its own allocation because WinTrustData stores only a pointer to
            // it.
            Pointer = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(
                System.Runtime.InteropServices.Marshal.SizeOf<FileInfoNative>());
            System.Runtime.InteropServices.Marshal.StructureToPtr(value, Pointer, false);
        }

        public void Dispose()
        {
            System.Runtime.InteropServices.Marshal.FreeCoTaskMem(Pointer);
            System.Runtime.InteropServices.Marshal.FreeCoTaskMem(_filePath);
        }
    }

    /// <summary>
    /// Managed mirror of WINTRUST_DATA, passed by reference. Field order and types must match the
    /// native layout exactly.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(
        System.Runtime.InteropServices.LayoutKind.Sequential,
        CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private struct WinTrustData : IDisposable
    {
        public uint StructSize;
        public nint PolicyCallbackData;
        public nint SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public nint FileInfo;
        public uint StateAction;
        public nint StateData;
        public string? UrlReference;
        public uint ProviderFlags;
        public uint UiContext;

        public WinTrustData(WinTrustFileInfo fileInfo)
        {
            // The size field tells WinVerifyTrust which version of the structure it received.
            StructSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf<WinTrustData>();
            PolicyCallbackData = nint.Zero;
            SipClientData = nint.Zero;
            // UiChoice 2 requests no user interface. UnionChoice 1 selects the file form, so
            // FileInfo must point to a file block.
            UiChoice = 2;
            RevocationChecks = 0;
            UnionChoice = 1;
            FileInfo = fileInfo.Pointer;
            StateAction = 0;
            StateData = nint.Zero;
            UrlReference = null;
            ProviderFlags = 0x00000040;
            UiContext = 0;
        }

        public readonly void Dispose()
        {
        }
    }

    /// <summary>
    /// Mirror of WINTRUST_FILE_INFO. A zero file handle makes WinVerifyTrust open the file by its
    /// path.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(
        System.Runtime.InteropServices.LayoutKind.Sequential,
        CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private struct FileInfoNative
    {
        public uint StructSize;
        public nint FilePath;
        public nint FileHandle;
        public nint KnownSubject;
    }
}

/// <summary>
/// The code is kept both as the exception message and as its own property.
/// </summary>
internal sealed class CandidateAuthException : Exception
{
    public CandidateAuthException(string code) : base(code) => Code = code;
    public string Code { get; }
}
