using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace TalkMail
{
   /// <summary>Stores secrets in the signed-in Windows account through Credential Manager.</summary>
   public static class CredentialStore
   {
      private const int CRED_TYPE_GENERIC = 1;
      private const int CRED_PERSIST_LOCAL_MACHINE = 2;

      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      private struct CREDENTIAL
      {
         public int Flags;
         public int Type;
         public string TargetName;
         public string Comment;
         public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
         public int CredentialBlobSize;
         public IntPtr CredentialBlob;
         public int Persist;
         public int AttributeCount;
         public IntPtr Attributes;
         public string TargetAlias;
         public string UserName;
      }

      [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
      private static extern bool CredRead(string target, int type, int flags, out IntPtr credential);

      [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
      private static extern bool CredWrite(ref CREDENTIAL credential, int flags);

      [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
      private static extern bool CredDelete(string target, int type, int flags);

      [DllImport("advapi32.dll", EntryPoint = "CredFree")]
      private static extern void CredFree(IntPtr buffer);

      /// <summary>Reads a generic credential saved under the given target; null when none exists.</summary>
      public static string Read(string target)
      {
         // A failed read, including when no credential exists for the target, returns null, so
         // callers can tell it apart from an empty secret.
         if (!CredRead(target, CRED_TYPE_GENERIC, 0, out var pointer))
            return null;

         try
         {
            var credential = Marshal.PtrToStructure<CREDENTIAL>(pointer);
            // A saved empty secret has no blob, and it reads back as an empty string rather than
            // null.
            if (credential.CredentialBlob == IntPtr.Zero || credential.CredentialBlobSize == 0)
               return "";

            // The blob holds UTF-16 bytes written by Save, so the character count is half the byte
            // size; for example, 10 bytes give 5 characters.
            return Marshal.PtrToStringUni(credential.CredentialBlob, credential.CredentialBlobSize / 2);
         }
         finally
         {
            // The buffer from CredRead belongs to Windows and is released with CredFree, even when
            // marshalling throws.
            CredFree(pointer);
         }
      }

      /// <summary>Writes a value into the current Windows account's credential store.</summary>
      public static void Save(string target, string userName, string secret)
      {
         var bytes = System.Text.Encoding.Unicode.GetBytes(secret);
         // At least one byte is allocated so an empty secret still gets a real buffer, while the
         // blob size stays 0.
         var bytesPointer = Marshal.AllocHGlobal(Math.Max(bytes.Length, 1));
         try
         {
            Marshal.Copy(bytes, 0, bytesPointer, bytes.Length);
            var credential = new CREDENTIAL
            {
               Type = CRED_TYPE_GENERIC,
               TargetName = target,
               UserName = userName,
               Comment = "Saved by TalkMail",
               CredentialBlob = bytesPointer,
               CredentialBlobSize = bytes.Length,
               Persist = CRED_PERSIST_LOCAL_MACHINE
            };
            // Failure throws with the Windows error code, and the finally block still runs to wipe
            // and free the buffer.
            if (!CredWrite(ref credential, 0))
               throw new Win32Exception(Marshal.GetLastWin32Error());
         }
         finally
         {
            // Both copies of the secret are overwritten with zeros before the unmanaged memory is
            // freed.
            Marshal.Copy(new byte[bytes.Length], 0, bytesPointer, bytes.Length);
            Array.Clear(bytes);
            Marshal.FreeHGlobal(bytesPointer);
         }
      }

      /// <summary>Removes a saved credential and reports whether one was deleted.</summary>
      public static bool Delete(string target) => CredDelete(target, CRED_TYPE_GENERIC, 0);
   }
}
