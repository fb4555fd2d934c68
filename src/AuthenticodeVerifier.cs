/*
 * Decides whether a downloaded file may run by two checks in order: WinVerifyTrust must return
 * zero for it, and only then must the subject's simple name on its signing certificate equal the
 * expected publisher exactly. VerifyTrust copies the path and a file-info struct into unmanaged
 * memory, points a WinTrustData at them, runs a verify action and then a close action on that same
 * data, and frees both blocks in finally. Each failure returns false with a message giving the hex
 * trust result, the signer found, or the exception text.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;

namespace WinOneShot;

/// <summary>
/// Checks a downloaded program before it is started: Windows must trust its Authenticode
/// signature (WinVerifyTrust), and the certificate that signed it must name the expected
/// publisher.
/// </summary>
internal static class AuthenticodeVerifier
{
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    private const uint UiNone = 2;
    private const uint RevokeWholeChain = 1;
    private const uint ChoiceFile = 1;
    private const uint StateActionVerify = 1;
    private const uint StateActionClose = 2;

    [SupportedOSPlatform("windows")]
    public static bool TryVerifyTrustedPublisher(string path, string expectedPublisher, out string? failureMessage)
    {
        // Any nonzero value is the failure code from WinVerifyTrust, so the certificate is read
        // only for a file Windows already trusts.
        int trust = VerifyTrust(path);
        if (trust != 0)
        {
            // X8 prints the int as its two's-complement bits, so a result of -1 appears as
            // 0xFFFFFFFF.
            failureMessage = $"Windows does not trust the file's signature (0x{trust:X8}).";
            return false;
        }

        try
        {
#pragma warning disable SYSLIB0057 // The signer of a signed file has no loader replacement.
            // A failure to read the signer surfaces as the CryptographicException caught below.
            using var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
#pragma warning restore SYSLIB0057
            string publisher = signer.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
            // Ordinal comparison means case counts: a signer named "Example Ltd" does not match
            // "example ltd".
            if (!string.Equals(publisher, expectedPublisher, StringComparison.Ordinal))
            {
                failureMessage = $"The file is signed by '{publisher}', not by '{expectedPublisher}'.";
                return false;
            }
        }
        catch (System.Security.Cryptography.CryptographicException exception)
        {
            failureMessage = $"The file's signer could not be read: {exception.Message}";
            return false;
        }

        failureMessage = null;
        return true;
    }

    private static int VerifyTrust(string path)
    {
        // The native call reads the path through a raw pointer, so it is copied to unmanaged
        // memory that stays put until finally frees it.
        IntPtr pathPointer = Marshal.StringToHGlobalUni(path);
        // Starting at Zero lets finally tell whether this block was ever allocated.
        IntPtr fileInfoPointer = IntPtr.Zero;
        try
        {
            var fileInfo = new WinTrustFileInfo
            {
                Size = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
                FilePath = pathPointer
            };
            fileInfoPointer = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
            Marshal.StructureToPtr(fileInfo, fileInfoPointer, false);
            var data = new WinTrustData
            {
                Size = (uint)Marshal.SizeOf<WinTrustData>(),
                UiChoice = UiNone,
                RevocationChecks = RevokeWholeChain,
                UnionChoice = ChoiceFile,
                File = fileInfoPointer,
                StateAction = StateActionVerify
            };
            Guid action = GenericVerifyV2;
            // Window handle -1 together with UiNone keeps the check from showing any dialog.
            int result = WinVerifyTrust(new IntPtr(-1), ref action, ref data);
            // The verify call leaves state behind that only a close call releases.
            data.StateAction = StateActionClose;
            WinVerifyTrust(new IntPtr(-1), ref action, ref data);
            return result;
        }
        finally
        {
            if (fileInfoPointer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(fileInfoPointer);
            }

            Marshal.FreeHGlobal(pathPointer);
        }
    }

    [DllImport("wintrust.dll")]
    private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref WinTrustData data);

    /// <summary>
    /// Sequential layout keeps the fields in the order the native API reads them; Size tells it how
    /// large a struct it was given.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustFileInfo
    {
        public uint Size;
        public IntPtr FilePath;
        public IntPtr File;
        public IntPtr KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public uint Size;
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
}
