/*
 * Stores one password verifier in a file encrypted with DPAPI for the current Windows user.
 * Prepare salts and stretches a password with PBKDF2-SHA256 and returns the encrypted record
 * without writing it, and Install then commits those bytes. Verify decrypts, parses and
 * re-derives, and returns false on any failure.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Mellavex.Desktop
{
    public sealed class CredentialStore
    {
        readonly string file;
        /// <summary>
        /// Serialized as JSON with salt and hash as Base64 text; version and iterations default to
        /// values that Verify accepts.
        /// </summary>
        sealed class Value { public string salt; public string hash; public int version = 1; public int iterations = 600000; }
        public CredentialStore(string path) { file = path; Directory.CreateDirectory(Path.GetDirectoryName(file)); }
        public bool Exists { get { return File.Exists(file); } }
        /// <summary>
        /// Starts from the length XOR so arrays of different length never compare equal, then ORs
        /// every byte difference over the shorter length without stopping early.
        /// </summary>
        static bool Equal(byte[] a, byte[] b) { int p = a.Length ^ b.Length; for (int i = 0; i < Math.Min(a.Length, b.Length); i++) p |= a[i] ^ b[i]; return p == 0; }
        static byte[] Derive(string password, byte[] salt, int iterations) { using (var pdb = new Rfc2898DeriveBytes(password, salt, iterations, HashAlgorithmName.SHA256)) return pdb.GetBytes(32); }
        public bool Verify(string password)
        {
            try
            {
                var raw = ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser);
                var v = new JavaScriptSerializer().Deserialize<Value>(Encoding.UTF8.GetString(raw));
                // Any other version, or an iteration count outside 600000 to 2000000, is refused
                // before derivation runs.
                if (v.version != 1 || v.iterations < 600000 || v.iterations > 2000000) return false;
                return Equal(Convert.FromBase64String(v.hash), Derive(password, Convert.FromBase64String(v.salt), v.iterations));
            }
            catch { return false; }
        }
        public byte[] Prepare(string password)
        {
            if (password == null || password.Length < 4 || password.Length > 256) throw new InvalidOperationException("Şifreniz 4 ile 256 karakter arasında olmalıdır.");
            var salt = new byte[32];
            using (var gen = RandomNumberGenerator.Create()) gen.GetBytes(salt);
            var v = new Value { salt = Convert.ToBase64String(salt), hash = Convert.ToBase64String(Derive(password, salt, 600000)) };
            return ProtectedData.Protect(Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(v)), null, DataProtectionScope.CurrentUser);
        }
        public void Install(byte[] bytes)
        {
            var temp = file + "." + Guid.NewGuid().ToString("N") + ".pending";
            File.WriteAllBytes(temp, bytes);
            // An existing record is swapped in place and kept as a .previous backup; otherwise the
            // pending file is just renamed.
            if (File.Exists(file)) File.Replace(temp, file, file + ".previous");
            else File.Move(temp, file);
        }
    }
}
