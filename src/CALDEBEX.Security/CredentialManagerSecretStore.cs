/*
 * Stores string secrets in the Windows Credential Manager through advapi32 calls, each under a
 * target name made by prefixing the key. Saving writes a credential whose blob is the value's
 * UTF-16 bytes with no terminator, and reading turns that blob back into a string. A read returns
 * null when nothing exists or the blob is empty. Unmanaged memory is freed inside the method that
 * obtained it: the blob allocated for a write, and the buffer CredRead returns.
 */
using System.Runtime.InteropServices;
using CALDEBEX.Core.Contracts;

namespace CALDEBEX.Security;

public sealed class CredentialManagerSecretStore : ISecretStore
{
    private const string TargetNamePrefix = "CALDEBEX_";

    public Task SaveSecretAsync(string key, string value, CancellationToken cancellationToken = default)
    {
        // Cancellation is checked only here; once started, the native write cannot be cancelled.
        cancellationToken.ThrowIfCancellationRequested();

        string target = TargetNamePrefix + key;
        // Type 1 is the generic credential type, the same type that read and delete pass. The blob
        // size is in bytes, two per UTF-16 unit, so "abc" gives 6.
        NativeMethods.CREDENTIAL credential = new()
        {
            Type = 1,
            TargetName = target,
            UserName = "CALDEBEX",
            CredentialBlob = Marshal.StringToCoTaskMemUni(value),
            CredentialBlobSize = (uint)(value.Length * sizeof(char)),
            // Local-machine persistence, so the entry outlives the logon session.
            Persist = 2
        };

        try
        {
            // Because the import sets SetLastError, GetLastWin32Error reports the code from this
            // call.
            if (!NativeMethods.CredWrite(ref credential, 0))
            {
                throw new InvalidOperationException($"CredWrite failed: {Marshal.GetLastWin32Error()}");
            }
        }
        finally
        {
            // The finally frees the copied value whether or not the write succeeded.
            if (credential.CredentialBlob != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(credential.CredentialBlob);
            }
        }

        return Task.CompletedTask;
    }

    public Task<string?> GetSecretAsync(string key, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        string target = TargetNamePrefix + key;
        // Any failure of CredRead, not only a missing entry, is reported as null.
        if (!NativeMethods.CredRead(target, 1, 0, out IntPtr credPtr))
        {
            return Task.FromResult<string?>(null);
        }

        try
        {
            NativeMethods.CREDENTIAL credential = Marshal.PtrToStructure<NativeMethods.CREDENTIAL>(credPtr);
            if (credential.CredentialBlob == IntPtr.Zero || credential.CredentialBlobSize == 0)
            {
                return Task.FromResult<string?>(null);
            }

            // The byte size is halved to get a character count, so a 6-byte blob yields 3
            // characters.
            string value = Marshal.PtrToStringUni(credential.CredentialBlob, (int)credential.CredentialBlobSize / sizeof(char));
            return Task.FromResult<string?>(value);
        }
        finally
        {
            // The struct and string have already been copied into managed memory, so the native
            // buffer can be released here.
            NativeMethods.CredFree(credPtr);
        }
    }

    public Task DeleteSecretAsync(string key, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The result is ignored, so deleting a key that does not exist is silent.
        NativeMethods.CredDelete(TargetNamePrefix + key, 1, 0);
        return Task.CompletedTask;
    }

    public Task<bool> HasSecretAsync(string key, CancellationToken cancellationToken = default)
    {
        // True only for a non-empty stored value, since Get returns null for an empty blob; a
        // faulted Get surfaces as an AggregateException from Result.
        return GetSecretAsync(key, cancellationToken)
            .ContinueWith(t => t.Result != null, cancellationToken);
    }

    private static class NativeMethods
    {
        /// <summary>
        /// Sequential Unicode layout matches the wide-character native structure, so the string
        /// fields marshal as UTF-16 pointers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct CREDENTIAL
        {
            public uint Flags;
            public uint Type;
            public string TargetName;
            public string? Comment;
            public long LastWritten;
            public uint CredentialBlobSize;
            public IntPtr CredentialBlob;
            public uint Persist;
            public uint AttributeCount;
            public IntPtr Attributes;
            public string? TargetAlias;
            public string? UserName;
        }

        [DllImport("advapi32", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool CredWrite(ref CREDENTIAL credential, uint flags);

        [DllImport("advapi32", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool CredRead(
            string target,
            uint type,
            uint flags,
            out IntPtr credential);

        [DllImport("advapi32", SetLastError = true)]
        public static extern bool CredFree(IntPtr credential);

        [DllImport("advapi32", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool CredDelete(string target, uint type, uint flags);
    }
}
