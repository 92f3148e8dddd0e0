/*
 * Reads, writes and deletes generic Windows credentials through P/Invoke calls to advapi32, keyed
 * by a target name. Secrets are stored as UTF-16 bytes and read back as UTF-16 characters, and the
 * unmanaged buffers are freed in finally blocks.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace TalkMail;

/// <summary>
/// The Windows Credential Manager, which encrypts what it stores with the user's logon.
/// </summary>
public static class CredentialStore
{
    private const int CRED_TYPE_GENERIC = 1;
    private const int CRED_PERSIST_LOCAL_MACHINE = 2;

    /// <summary>
    /// Marshalled to and from the native credential struct, so the field order and types must stay
    /// as they are.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDENTIAL
    {
        public int Flags, Type;
        public string? TargetName, Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public int CredentialBlobSize;
        public IntPtr CredentialBlob;
        public int Persist, AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias, UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, int type, int flags, out IntPtr credential);

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref CREDENTIAL credential, int flags);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, int type, int flags);

    [DllImport("advapi32.dll")]
    private static extern void CredFree(IntPtr buffer);

    /// <returns>The stored text, or null if there is no such credential.</returns>
    public static string? Read(string target)
    {
        // A failed read, including a missing credential, gives null.
        if (!CredRead(target, CRED_TYPE_GENERIC, 0, out IntPtr ptr)) return null;
        try
        {
            CREDENTIAL c = Marshal.PtrToStructure<CREDENTIAL>(ptr);
            // The blob size is in bytes, and halving it gives UTF-16 characters: "abc" is stored
            // as 6 bytes and read back as 3 characters.
            return c.CredentialBlob == IntPtr.Zero || c.CredentialBlobSize == 0
                ? ""
                : Marshal.PtrToStringUni(c.CredentialBlob, c.CredentialBlobSize / 2);
        }
        finally { CredFree(ptr); }
    }

    public static void Save(string target, string userName, string secret)
    {
        byte[] bytes = Encoding.Unicode.GetBytes(secret);
        // At least one byte is allocated, so an empty secret still has a valid buffer.
        IntPtr blob = Marshal.AllocHGlobal(bytes.Length == 0 ? 1 : bytes.Length);
        try
        {
            Marshal.Copy(bytes, 0, blob, bytes.Length);
            CREDENTIAL c = new()
            {
                Type = CRED_TYPE_GENERIC,
                TargetName = target,
                UserName = userName,
                Comment = "Saved by TalkMail",
                CredentialBlob = blob,
                CredentialBlobSize = bytes.Length,
                Persist = CRED_PERSIST_LOCAL_MACHINE,
            };
            // Throws with the Win32 error code; the finally block still clears and frees the
            // buffer.
            if (!CredWrite(ref c, 0)) throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        finally
        {
            Marshal.Copy(new byte[bytes.Length], 0, blob, bytes.Length);   // drop our copy as well
            // Clears the managed copy of the secret too.
            Array.Clear(bytes, 0, bytes.Length);
            Marshal.FreeHGlobal(blob);
        }
    }

    /// <summary>
    /// Returns false if nothing was deleted or the call failed.
    /// </summary>
    public static bool Delete(string target) => CredDelete(target, CRED_TYPE_GENERIC, 0);
}
