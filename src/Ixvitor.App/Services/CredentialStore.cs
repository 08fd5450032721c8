/*
 * Stores one username and password per server as a generic Windows credential through the advapi32
 * Cred functions, under a target name built from the server. Read copies the user name and UTF-16
 * password out of the buffer Windows allocates, then frees it. Save copies the password into
 * unmanaged memory only for the length of the write. A missing entry gives null from Read and is
 * ignored by Delete; any other failure throws a Win32Exception.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

namespace Ixvitor.App.Services;

/// <summary>Saved logins in Windows Credential Manager (protected for this user on this PC), one per server.</summary>
public static class CredentialStore
{
    private const int GenericType = 1;       // CRED_TYPE_GENERIC
    private const int PersistLocal = 2;      // CRED_PERSIST_LOCAL_MACHINE
    private const int NotFound = 1168;       // ERROR_NOT_FOUND

    /// <summary>
    /// The same server string always gives the same target, so Save, Read and Delete meet on one
    /// entry; server "sw01" is stored as "Ixvitor:sw01".
    /// </summary>
    private static string Target(string server) => "Ixvitor:" + server;

    public static (string Username, string Password)? Read(string server)
    {
        if (!CredReadW(Target(server), GenericType, 0, out IntPtr handle))
        {
            int error = Marshal.GetLastWin32Error();
            return error == NotFound ? null : throw new Win32Exception(error);
        }

        try
        {
            var credential = Marshal.PtrToStructure<Credential>(handle);
            string password = credential.CredentialBlobSize == 0
                ? ""
                : Marshal.PtrToStringUni(credential.CredentialBlob, credential.CredentialBlobSize / 2);
            return (credential.UserName ?? "", password);
        }
        finally
        {
            // The buffer belongs to Windows and must be released with CredFree, even when reading
            // the struct throws.
            CredFree(handle);
        }
    }

    public static void Save(string server, string user, string password)
    {
        byte[] blob = Encoding.Unicode.GetBytes(password);
        // At least one byte is allocated, so an empty password still gets a usable pointer, while
        // a blob size of 0 tells Windows there is no secret.
        IntPtr blobPtr = Marshal.AllocHGlobal(Math.Max(blob.Length, 1));
        try
        {
            Marshal.Copy(blob, 0, blobPtr, blob.Length);
            var credential = new Credential
            {
                Type = GenericType,
                TargetName = Target(server),
                UserName = user,
                CredentialBlob = blobPtr,
                CredentialBlobSize = blob.Length,
                Persist = PersistLocal,
            };
            if (!CredWriteW(ref credential, 0))
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        finally
        {
            Marshal.FreeHGlobal(blobPtr);
        }
    }

    /// <summary>Nothing saved for the server is not an error.</summary>
    public static void Delete(string server)
    {
        if (!CredDeleteW(Target(server), GenericType, 0) && Marshal.GetLastWin32Error() is var error and not NotFound)
            throw new Win32Exception(error);
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Credential
    {
        public int Flags;
        public int Type;
        public string TargetName;
        public string? Comment;
        public FILETIME LastWritten;
        public int CredentialBlobSize;
        public IntPtr CredentialBlob;
        public int Persist;
        public int AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string? UserName;
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredReadW(string target, int type, int flags, out IntPtr credential);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWriteW(ref Credential credential, int flags);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDeleteW(string target, int type, int flags);

    [DllImport("advapi32.dll")]
    private static extern void CredFree(IntPtr buffer);
}
