/*
 * Remembers the last account name in a per-user file under local application data, encrypted with
 * DPAPI for the current user. SaveAccount writes it, or deletes the file when given null or empty.
 * LoadAccount reads it back and returns an empty string when the file is missing, unreadable,
 * undecryptable or holds an invalid name.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace BririLix
{
    public static class CredentialStore
    {
        private static string StorePath {
            get {
                var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(root, "KXOnline", "account.dat");
            }
        }

        public static string LoadAccount()
        {
            try {
                var raw = File.ReadAllBytes(StorePath);
                var account = Encoding.UTF8.GetString(ProtectedData.Unprotect(raw, null, DataProtectionScope.CurrentUser));
                // The decrypted text is checked against the same account pattern used at login, so
                // altered content yields "".
                return Regex.IsMatch(account, "\\A[A-Za-z0-9._@-]{3,64}\\z") ? account : "";
            }
            catch (IOException) { return ""; }
            catch (CryptographicException) { return ""; }
            catch (UnauthorizedAccessException) { return ""; }
        }

        public static void SaveAccount(string account)
        {
            if (string.IsNullOrEmpty(account)) {
                // A null or empty account clears any remembered name.
                if (File.Exists(StorePath)) File.Delete(StorePath);
                return;
            }
            if (!Regex.IsMatch(account, "\\A[A-Za-z0-9._@-]{3,64}\\z")) throw new InvalidDataException("账号格式无效。");
            // CreateDirectory does nothing if the folder already exists, so this is safe to repeat
            // on every save.
            Directory.CreateDirectory(Path.GetDirectoryName(StorePath));
            File.WriteAllBytes(StorePath, ProtectedData.Protect(Encoding.UTF8.GetBytes(account), null, DataProtectionScope.CurrentUser));
        }
    }
}
