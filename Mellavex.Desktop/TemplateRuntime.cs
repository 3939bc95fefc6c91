/*
 * Picks the template file a document is generated from, screens it for outdated legal wording, and
 * copies it into the temp area. CopyForGeneration checks the source folder and the target path,
 * then calls Resolve. Resolve maps a personal or factory template path to a concrete file and runs
 * HasOutdatedLegalText, which matches patterns against the text that ReadText extracts from the
 * Office XML parts. If the wording is outdated, Resolve may swap in the current factory copy,
 * asking the user first. Trace appends each decision as a JSON line, and a thread-static depth
 * counter opened by CurrentDefaults turns off the prompt.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;

namespace Mellavex.Desktop {
public static class TemplateRuntime {
    /// <summary>
    /// Serializes appends to the shared log file across threads in this process.
    /// </summary>
    static readonly object TraceLock = new object();
    /// <summary>
    /// Counts the CurrentDefaults scopes open on this thread; while it is above zero, Resolve
    /// replaces outdated templates without prompting, and scopes on other threads have no effect.
    /// </summary>
    [ThreadStatic] static int currentDefaultsDepth;
    /// <summary>
    /// Meant for a using block; nested scopes work because each one adds one to the depth and
    /// removes one on dispose.
    /// </summary>
    public static IDisposable CurrentDefaults()
    {
        return new DefaultsScope();
    }
    private sealed class DefaultsScope : IDisposable
    {
        /// <summary>
        /// Stops a second Dispose from decrementing again, which would leave the depth below the
        /// number of scopes actually open.
        /// </summary>
        bool disposed;
        public DefaultsScope()
        {
            currentDefaultsDepth++;
        }
        public void Dispose()
        {
            if (!disposed)
            {
                currentDefaultsDepth--;
                disposed = true;
            }
        }
    }
    /// <summary>
    /// Returns 1 after copying, 0 when the path checks reject the request, and -1 when the user
    /// declines the outdated-template prompt; other exceptions, such as InvalidDataException from
    /// Resolve, propagate.
    /// </summary>
    public static int CopyForGeneration(string source, string directory, string fileName) {
        var folder = Path.GetDirectoryName(Path.GetFullPath(source));
        // Compares the exact parent folder, so a file in a subfolder of an approved folder is
        // rejected.
        var approvedTemplateFolder = new[] { "template", "templateuser", "FactoryTemplates" }.Any(name => string.Equals(folder, Path.GetFullPath(Path.Combine(RuntimeHost.Root, name)), StringComparison.OrdinalIgnoreCase));
        var tempRoot = Path.GetFullPath(Path.Combine(RuntimeHost.Root, "temp")) + Path.DirectorySeparatorChar;
        // Returns 0 without copying unless the source sits directly in an approved folder and the
        // target, file name included, is under temp. The trailing separator stops a sibling such
        // as "temp2" from matching.
        if (!approvedTemplateFolder || !Path.GetFullPath(Path.Combine(directory, fileName)).StartsWith(tempRoot, StringComparison.OrdinalIgnoreCase)) return 0;
        // The directory is created before File.Copy, which overwrites any existing target file.
        try { LicensePolicy.DemandWrite(); var resolved = Resolve(source); Directory.CreateDirectory(directory); File.Copy(resolved, Path.Combine(directory, fileName), true); return 1; }
        catch (OperationCanceledException) { return -1; }
    }
    /// <summary>
    /// Visits entries in ordinal name order so the output is repeatable, which means header10 comes
    /// before header2. Each p, si or is element becomes one line made by joining its t descendants,
    /// so text runs split mid-word join back together.
    /// </summary>
    public static string ReadText(string path) {
        var result = new StringBuilder();
        using (var zip = ZipFile.OpenRead(path)) {
            foreach (var part in zip.Entries.OrderBy(part => part.FullName, StringComparer.Ordinal)) {
                if (Regex.IsMatch(part.FullName, "^(word/(document|header\\d+|footer\\d+)\\.xml|xl/(sharedStrings|worksheets/sheet\\d+)\\.xml)$")) {
                    // Prohibiting DTDs and setting no resolver refuses entity expansion and
                    // external references, and the character cap limits each part.
                    using (var stream = part.Open()) using (var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 16777216 })) {
                        var document = XDocument.Load(reader);
                        foreach (var paragraph in document.Descendants().Where(node => node.Name.LocalName == "p" || node.Name.LocalName == "si" || node.Name.LocalName == "is"))
                            result.AppendLine(string.Concat(paragraph.Descendants().Where(node => node.Name.LocalName == "t").Select(node => node.Value)));
                    }
                }
            }
        }
        return result.ToString();
    }
    // A keyword such as "dava" is not evidence: the approved current text uses
    // it in the acceptable reconciled-compensation sentence. The detector is
    // therefore tied to the known editable instructions and to the specific
    // imbalanced language that turns a fact-finding meeting into a bar.
    public static bool HasOutdatedLegalText(string path) {
        // Soft hyphens become spaces before matching.
        var text = ReadText(path).Replace('\u00AD', ' ');
        // The old timeframe may be written as "3", "üç" or "3 (Üç)" before "gün".
        if (Regex.IsMatch(text, "(?:teklif|karar|tebli[gğ]|mektu[bp]|inceleyip)[^\\r\\n]{0,800}(?:3|üç)\\s*(?:\\(Üç\\)\\s*)?gün", RegexOptions.IgnoreCase)) return true;
        // A paragraph stating that no compensation suit may follow settlement is flagged only if
        // it lacks the clause about damage not detectable at settlement time.
        return text.Split('\n').Any(paragraph =>
            Regex.IsMatch(paragraph, "Uzlaşmanın sağlanması h[aâ]linde[^\\r\\n]{0,500}tazminat davası a[çc](?:amaz|ılamaz)", RegexOptions.IgnoreCase)
            && paragraph.IndexOf("uzlaşma anında tespit edilemeyen", StringComparison.CurrentCultureIgnoreCase) < 0);
    }
    /// <summary>
    /// Paths outside template and templateuser are returned unchanged, with no check and no trace.
    /// For example, templateuser/Ihtar_42.docx with kullanici_id 42 gives the stem Ihtar, and the
    /// factory fallback becomes FactoryTemplates/Ihtar.sbl, or template/Ihtar.sbl if that file is
    /// missing.
    /// </summary>
    public static string Resolve(string source) {
        var sourceFull = Path.GetFullPath(source);
        var directory = Path.GetDirectoryName(sourceFull);
        var factory = Path.GetFullPath(Path.Combine(RuntimeHost.Root, "template"));
        var personal = Path.GetFullPath(Path.Combine(RuntimeHost.Root, "templateuser"));
        if (!string.Equals(directory, factory, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(directory, personal, StringComparison.OrdinalIgnoreCase))
            return source;
        // User templates carry a _<ID> suffix. Map that stem back to the
        // caller's current extension instead of the bundled .sbl so source
        // paths such as .xlsx inputs choose the current .sblx copy.
        var extension = Path.GetExtension(sourceFull).Equals(".xlsx", StringComparison.OrdinalIgnoreCase)
            || Path.GetExtension(sourceFull).Equals(".sblx", StringComparison.OrdinalIgnoreCase) ? ".sblx" : ".sbl";
        var stem = Path.GetFileNameWithoutExtension(sourceFull);
        var personalSuffix = "_" + Convert.ToString(RuntimeHost.Settings["kullanici_id"]);
        bool isPersonalTemplate = string.Equals(directory, personal, StringComparison.OrdinalIgnoreCase);
        if (isPersonalTemplate && stem.EndsWith(personalSuffix, StringComparison.Ordinal))
            stem = stem.Substring(0, stem.Length - personalSuffix.Length);
        var factoryTemplate = Path.Combine(RuntimeHost.Root, "FactoryTemplates", stem + extension);
        if (!File.Exists(factoryTemplate)) factoryTemplate = Path.Combine(RuntimeHost.Root, "template", stem + extension);
        // A personal source keeps its own file; a factory-folder source is swapped for the
        // FactoryTemplates copy.
        var selected = isPersonalTemplate ? sourceFull : factoryTemplate;
        // A selected file that does not exist skips the check and is returned, and traced, as it
        // is.
        if (File.Exists(selected) && HasOutdatedLegalText(selected)) {
            // Generation stops when no clean fallback exists, whether or not the prompt would have
            // been shown.
            if (!File.Exists(factoryTemplate) || HasOutdatedLegalText(factoryTemplate))
                throw new InvalidDataException("Şablonda eski teklif süresi veya tazminat açıklaması var. Güncel varsayılan şablon bulunamadığından belge üretimi durduruldu.");
            if (currentDefaultsDepth == 0) {
                var choice = UiNotice.Show(null, "Seçilen kişisel şablonda eski teklif süresi veya tazminat açıklaması bulundu.\n\nBu belge için güncel varsayılan kullanılsın mı? Kişisel şablonunuz değiştirilmeyecek. Kalıcı yenileme için Şablon Ayarları > Güncel varsayılanı uygula seçeneğini kullanabilirsiniz.\n\nHayır: belge oluşturmayı iptal eder.", "Şablon güncellik denetimi", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                // The cancellation is logged with a null selection, and CopyForGeneration turns
                // the exception into -1.
                if (choice != DialogResult.Yes) { Trace(sourceFull, null, "cancelled-outdated-personal"); throw new OperationCanceledException("Eski kişisel şablon kullanılmadı."); }
            }
            // Reached after the user accepts the prompt or when a defaults scope suppresses it.
            selected = factoryTemplate;
        }
        Trace(sourceFull, selected, isPersonalTemplate && selected == sourceFull ? "personal-template" : "current-factory-template");
        return selected;
    }
    /// <summary>
    /// Writes one JSON object per line to logs/template-resolution.jsonl, UTF-8 without a
    /// byte-order mark.
    /// </summary>
    public static void Trace(string requested, string selected, string reason) {
        var logDirectory = Path.Combine(RuntimeHost.Root, "logs");
        Directory.CreateDirectory(logDirectory);
        string hash = null;
        // The lowercase hex SHA-256 of the chosen file stays null when selected is null or
        // missing.
        if (selected != null && File.Exists(selected)) using (var sha = SHA256.Create()) using (var stream = File.OpenRead(selected)) hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        var serializer = new JavaScriptSerializer();
        var entry = serializer.Serialize(new { utc = DateTime.UtcNow.ToString("o"), requested, selected, sha256 = hash, templateRevision = "2026-10-18-cmk253-v2", reason });
        lock (TraceLock) File.AppendAllText(Path.Combine(logDirectory, "template-resolution.jsonl"), entry + Environment.NewLine, new UTF8Encoding(false));
    }
}
}
