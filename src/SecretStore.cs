/*
 * Keeps single secret strings in files: on Windows encrypted with DPAPI for the current user,
 * elsewhere as plain UTF-8 in a file only the owner may read and write. Read, Write and Delete use
 * the fixed account.key file in the data folder; the File variants do the same for any path given.
 * Every method swallows exceptions, so reads return null and writes or deletes quietly do nothing.
 */
using System.Security.Cryptography;
using System.Text;

namespace Fenroria
{
    // On Windows, the account itself is the credential (the user profile), guarded with DPAPI;
    // elsewhere, a file only the user can read. Never a connection setting, never the network.
    internal static class SecretStore
    {
        /// <summary>
        /// Qualified in full because this property is itself named Path.
        /// </summary>
        private static string Path => System.IO.Path.Combine(Paths.Data, "account.key");

        public static string Read()
        {
            try
            {
                if (!File.Exists(Path)) return null;
                var bytes = File.ReadAllBytes(Path);
                // Data protected under one Windows user fails to unprotect under another, and that
                // failure comes back as null.
                if (OperatingSystem.IsWindows())
                    bytes = ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(bytes);
            }
            catch { return null; }
        }

        public static void Write(string value)
        {
            try
            {
                var bytes = Encoding.UTF8.GetBytes(value);
                if (OperatingSystem.IsWindows())
                    bytes = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(Path, bytes);
                // Owner read and write only; on Windows the DPAPI encryption is the guard instead.
                if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(Path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
            catch { }
        }

        /// <summary>
        /// A missing file is no error.
        /// </summary>
        public static void Delete() { try { File.Delete(Path); } catch { } }

        public static void DeleteFile(string path) { try { File.Delete(path); } catch { } }

        // One named secret per file, in the same storage.
        public static string ReadFile(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                var bytes = File.ReadAllBytes(path);
                if (OperatingSystem.IsWindows())
                    bytes = ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(bytes);
            }
            catch { return null; }
        }

        /// <summary>
        /// Same steps as Write, for the given path.
        /// </summary>
        public static void WriteFile(string path, string value)
        {
            try
            {
                var bytes = Encoding.UTF8.GetBytes(value);
                if (OperatingSystem.IsWindows())
                    bytes = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(path, bytes);
                if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
            catch { }
        }
    }
}
