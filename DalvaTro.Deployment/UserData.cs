/*
 * Seeds a per-user data folder from the installed program's Seed folder and starts the main
 * program inside the current application domain. Prepare holds a named mutex while it creates the
 * data folders and copies each seed file. It refreshes factory copies of templates, keeps
 * user-edited templates and replaces unedited older ones after a one-time backup. Hash and
 * CopyAtomic compare and write files. ProfileRunner sets up assembly resolution against the
 * program folder and then runs the main executable's entry point.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Linq;
using System.Reflection;

namespace DalvaTro.Deployment
{
    public static class UserData
    {
        /// <summary>
        /// Resolves under the per-user local application data folder, so it normally lies outside
        /// the program folder that Prepare rejects.
        /// </summary>
        public static string DefaultRoot
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalvaTro", "UzlastirmaciAsistani");
            }
        }

        public static void Prepare(string programRoot, string dataRoot)
        {
            programRoot = Path.GetFullPath(programRoot).TrimEnd(Path.DirectorySeparatorChar);
            dataRoot = Path.GetFullPath(dataRoot).TrimEnd(Path.DirectorySeparatorChar);
            // Trailing separators are trimmed first so the prefix test is exact: with programRoot
            // C:\App, C:\App\Data is rejected but C:\AppData is allowed.
            if (string.Equals(programRoot, dataRoot, StringComparison.OrdinalIgnoreCase) || dataRoot.StartsWith(programRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Kullanıcı verileri program klasöründen ayrı olmalıdır.");
            var seed = Path.Combine(programRoot, "Seed");
            if (!File.Exists(Path.Combine(seed, "settings", "db.mdb"))) throw new FileNotFoundException("Temiz başlangıç veritabanı kurulumda bulunamadı.");
            // The Local\ mutex only serializes first-run seeding within one session; an abandoned
            // mutex still grants ownership, so a crashed earlier run does not block this one.
            Directory.CreateDirectory(dataRoot); using (var mutex = new Mutex(false, @"Local\DalvaTro.UzlastirmaciAsistani.FirstRun")) {
                bool owned = false; try { try { owned = mutex.WaitOne(TimeSpan.FromSeconds(30)); } catch (AbandonedMutexException) { owned = true; } if (!owned) throw new IOException("Başka bir ilk açılış işlemi sürüyor. Birkaç saniye sonra yeniden deneyin.");
            foreach (var dir in new[] { "settings", "template", "templateuser", "FactoryTemplates", "Arsiv", "backup", "temp", "logs", "assets", "Resources" })
                Directory.CreateDirectory(Path.Combine(dataRoot, dir));
            var historyPath = Path.Combine(seed, "template-history.txt");
            // Each line is expected as a file name, a space and a lowercase hash, which is the
            // form built on the oldVersion line.
            var versions = File.Exists(historyPath) ? File.ReadAllLines(historyPath) : new string[0];
            foreach (var source in Directory.GetFiles(seed, "*", SearchOption.AllDirectories)) {
                string relative = source.Substring(seed.Length + 1);
                string destination = Path.Combine(dataRoot, relative);
                // Template files go to FactoryTemplates by bare file name, so the untouched
                // factory copy is always current whatever the user did to their own copy.
                bool template = relative.StartsWith("template" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
                if (template) {
                    CopyAtomic(source, Path.Combine(dataRoot, "FactoryTemplates", Path.GetFileName(source)));
                    if (File.Exists(destination) && Hash(destination) != Hash(source)) {
                        var oldVersion = Path.GetFileName(source) + " " + Hash(destination);
                        // A hash missing from the history means the user edited the template, so
                        // their file is kept and only the notice is written.
                        if (!versions.Contains(oldVersion, StringComparer.OrdinalIgnoreCase)) {
                            File.WriteAllText(Path.Combine(dataRoot, "FactoryTemplates", "PERSONAL-TEMPLATES-NOTICE.txt"),
                                "Kişisel şablonlarınız korunmuştur. Güncel varsayılanlar Şablon Ayarları / Varsayılana dön ile onayınızla uygulanabilir. CMK 253/4 karar süresi 7 gündür; CMK 253/19 tazminat istisnasını kontrol ediniz.");
                            continue;
                        }
                        var backup = Path.Combine(dataRoot, "backup", "TemplatesBefore-0.1.1.0");
                        Directory.CreateDirectory(backup);
                        var copy = Path.Combine(backup, Path.GetFileName(source));
                        // The backup is written only once, so a later run never overwrites the
                        // first saved copy of the user's template.
                        if (!File.Exists(copy)) File.Copy(destination, copy);
                        CopyAtomic(source, destination);
                        continue;
                    }
                }
                bool mutable = relative.StartsWith("settings" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || relative.StartsWith("template" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
                // Existing settings and template files are user state and are never overwritten
                // here; all other seed files are replaced on every run.
                if (mutable && File.Exists(destination)) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                var temp = destination + ".seed-" + Guid.NewGuid().ToString("N");
                try {
                    File.Copy(source, temp);
                    // For an existing mutable file this branch is not reached; otherwise
                    // File.Replace swaps the file in place. The finally block removes the
                    // temporary copy if the swap did not consume it.
                    if (File.Exists(destination)) { if (!mutable) File.Replace(temp, destination, null); }
                    else File.Move(temp, destination);
                } finally { if (File.Exists(temp)) File.Delete(temp); }
            }
                } finally { if (owned) mutex.ReleaseMutex(); }
            }
        }
        /// <summary>
        /// Returns 64 lowercase hex characters, matching the form stored in the history file.
        /// </summary>
        static string Hash(string path) { using (var sha = SHA256.Create()) using (var stream = File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }
        static void CopyAtomic(string source, string destination) {
            // Skips identical files, so a repeated run does not rewrite unchanged factory
            // templates.
            if (File.Exists(destination) && Hash(source) == Hash(destination)) return;
            var temp = destination + ".seed-" + Guid.NewGuid().ToString("N");
            try { File.Copy(source, temp); if (File.Exists(destination)) File.Replace(temp, destination, null); else File.Move(temp, destination); }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }

    public sealed class ProfileRunner : MarshalByRefObject
    {
        /// <summary>
        /// A null lease lets a proxy from another domain keep calling Run without the object being
        /// collected.
        /// </summary>
        public override object InitializeLifetimeService() { return null; }
        public void Run(string programRoot)
        {
            programRoot = Path.GetFullPath(programRoot);
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) => {
                string simpleName = new AssemblyName(args.Name).Name;
                // Rejects requested names that carry path parts, so lookups stay inside
                // programRoot.
                if (simpleName != Path.GetFileName(simpleName)) return null;
                // Requests for the UzlastirmaPro assembly are answered with the main executable;
                // every other name maps to a same-named DLL.
                string path = Path.Combine(programRoot, simpleName == "UzlastirmaPro" ? "MellavexAsistanMotor.exe" : simpleName + ".dll");
                return File.Exists(path) ? Assembly.LoadFrom(path) : null;
            };
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            var assembly = Assembly.LoadFrom(Path.Combine(programRoot, "MellavexAsistanMotor.exe"));
            // Rethrows the entry point's own exception rather than the reflection wrapper.
            try { assembly.EntryPoint.Invoke(null, null); } catch (TargetInvocationException ex) { throw ex.InnerException ?? ex; }
        }
    }
}
