/*
 * Fits a temporary Word offer copy onto at most two PDF pages without removing any text. It
 * rewrites the copy's document.xml with zero paragraph spacing, half-inch margins and one run font
 * size, trying 11.5 pt and then 11 pt. After each rewrite it compares the text with the text read
 * before formatting, converts the copy to PDF and counts the pages. The first attempt that fits is
 * passed to PdfPipeline, which rejects PDFs with form fields, drops blank or footer-only trailing
 * pages and renumbers earlier "n/total" footers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Web.Script.Serialization;
using System.Xml;
using System.Xml.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;

namespace Mellavex.Desktop {
public static class OfferLayout {
    /// <summary>
    /// WordprocessingML main namespace; every element and attribute lookup is qualified with it,
    /// since unqualified names would match nothing in document.xml.
    /// </summary>
    static readonly XNamespace Word = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    // İçerik asla silinmez; aynı şablondan önce 11,5 ardından 11 puntoluk güvenli fallback denenir.
    public static void TwoPages(string word, string pdf) {
        // The trailing separator makes the prefix test match only paths inside the temp folder,
        // not a sibling folder whose name merely starts with "temp".
        string allowedTemp = Path.GetFullPath(Path.Combine(RuntimeHost.Root, "temp")) + Path.DirectorySeparatorChar;
        if (!Path.GetFullPath(word).StartsWith(allowedTemp, StringComparison.OrdinalIgnoreCase)) throw new IOException("Sayfa düzeni yalnız yeni geçici teklif kopyasına uygulanabilir.");
        // Read once before any formatting, so both attempts are compared against the untouched
        // text rather than against the previous attempt.
        string originalText = TemplateRuntime.ReadText(word);
        // Sizes are in half-points, as Word stores them: 23 is 11.5 pt and 22 is 11 pt. The second
        // pass reformats the already formatted file, which works because Format overwrites values
        // instead of scaling them.
        foreach (int halfPoints in new[] { 23, 22 }) {
            Format(word, halfPoints);
            if (originalText != TemplateRuntime.ReadText(word)) throw new InvalidDataException("Teklif sayfa düzeninde metin farkı saptandı.");
            DocumentExportService.ConvertPdfRaw(word, pdf);
            int pages = Pages(pdf);
            // The sidecar is rewritten on every attempt, e.g. fontPoints 23 / 2.0 = 11.5 with
            // rawPages 3, then 11 for the next try.
            File.WriteAllText(word + ".layout.json", new JavaScriptSerializer().Serialize(new { fontPoints = halfPoints / 2.0, rawPages = pages, textPreserved = true }));
            // The page count comes from the raw PDF before trailing pages are trimmed, so an extra
            // blank third page still counts against the fit.
            if (pages <= 2) { PdfPipeline.FinalizeGenerated(pdf); return; }
        }
        throw new InvalidDataException("Teklif formu 11,5 ve 11 puntoyla içerik silinmeden iki sayfaya sığmadı. Daha küçük punto kullanılmadı; eksik belge kaydedilmedi.");
    }
    /// <summary>
    /// Edits only word/document.xml inside the .docx archive; headers, footers and styles are left
    /// as they are.
    /// </summary>
    static void Format(string word, int halfPoints) {
        using (ZipArchive archive = ZipFile.Open(word, ZipArchiveMode.Update)) {
            ZipArchiveEntry entry = archive.GetEntry("word/document.xml");
            XDocument doc;
            using (Stream input = entry.Open()) using (XmlReader reader = XmlReader.Create(input, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null })) doc = XDocument.Load(reader);
            foreach (XElement paragraph in doc.Descendants(Word + "p")) {
                XElement props = paragraph.Element(Word + "pPr");
                // pPr is inserted as the first child, the position the schema requires inside a
                // paragraph.
                if (props == null) { props = new XElement(Word + "pPr"); paragraph.AddFirst(props); }
                XElement spacing = props.Element(Word + "spacing");
                if (spacing == null) { spacing = new XElement(Word + "spacing"); props.Add(spacing); }
                // With lineRule auto, line is measured in 240ths of a line, so 240 means single
                // spacing.
                spacing.SetAttributeValue(Word + "before", 0); spacing.SetAttributeValue(Word + "after", 0); spacing.SetAttributeValue(Word + "line", 240); spacing.SetAttributeValue(Word + "lineRule", "auto");
                bool inTableCell = paragraph.Ancestors(Word + "tc").Any();
                // A paragraph counts as empty when its only children are pPr and bookmark markers.
                // A run without text, such as one holding only a break, makes it non-empty.
                bool empty = !paragraph.Elements().Any(node => node.Name != Word + "pPr" && node.Name != Word + "bookmarkStart" && node.Name != Word + "bookmarkEnd");
                if (!inTableCell && empty) {
                    XElement runProps = props.Element(Word + "rPr"); if (runProps == null) { runProps = new XElement(Word + "rPr"); props.Add(runProps); }
                    // Empty paragraphs outside tables shrink to a 1 pt mark (sz 2 half-points) and
                    // an exact line of 20 twentieths, which is also 1 pt. Empty paragraphs in
                    // table cells keep single spacing.
                    SetSize(runProps, 2); spacing.SetAttributeValue(Word + "line", 20); spacing.SetAttributeValue(Word + "lineRule", "exact");
                }
            }
            foreach (XElement run in doc.Descendants(Word + "r")) {
                // Only runs that contain w:t get the new size; runs holding just tabs or breaks
                // keep theirs.
                if (!run.Elements(Word + "t").Any()) continue;
                XElement props = run.Element(Word + "rPr"); if (props == null) { props = new XElement(Word + "rPr"); run.AddFirst(props); }
                SetSize(props, halfPoints);
            }
            foreach (XElement sectionProps in doc.Descendants(Word + "sectPr")) {
                XElement margins = sectionProps.Element(Word + "pgMar");
                if (margins == null) { margins = new XElement(Word + "pgMar"); sectionProps.Add(margins); }
                // 720 twips is half an inch on each of the four sides.
                foreach (string side in new[] { "top", "bottom", "left", "right" }) margins.SetAttributeValue(Word + side, 720);
            }
            // Row heights become minimums, so a row with an exact height grows with its text
            // instead of clipping it.
            foreach (XElement height in doc.Descendants(Word + "trHeight")) height.SetAttributeValue(Word + "hRule", "atLeast");
            // Deleting and recreating the entry writes the XML into an empty entry, so no trailing
            // bytes from a longer original can remain.
            entry.Delete(); using (Stream output = archive.CreateEntry("word/document.xml").Open()) doc.Save(output);
        }
    }
    /// <summary>
    /// Writes the same half-point value into sz and szCs, so complex-script text gets the same
    /// size; missing elements are appended.
    /// </summary>
    static void SetSize(XElement properties, int halfPoints) {
        foreach (string name in new[] { "sz", "szCs" }) {
            XElement size = properties.Element(Word + name);
            if (size == null) { size = new XElement(Word + name); properties.Add(size); }
            size.SetAttributeValue(Word + "val", halfPoints);
        }
    }
    static int Pages(string path) { using (PdfDocument document = PdfReader.Open(path, PdfDocumentOpenMode.Import)) return document.PageCount; }
}

static class PdfPipeline {
    // PDFsharp re-writes every object, so an existing signature would become invalid.
    // Therefore documents with form fields are rejected with a typed error.
    internal static void FinalizeGenerated(string path) {
        // The temp file sits beside the target with a random suffix, so Save never writes over the
        // file that is open; the finally block removes it whether or not the steps succeed.
        string temp = path + ".normalized-" + Guid.NewGuid().ToString("N");
        try {
            using (var document = PdfReader.Open(path, PdfDocumentOpenMode.Modify)) {
                if (document.AcroForm != null && document.AcroForm.Fields.Elements.Count > 0) throw new InvalidDataException("İmzalı veya etkileşimli PDF bu işlemle yeniden yazılamaz.");
                // Word/LibreOffice page splitting can occasionally copy an otherwise empty template page.
                // Remove only a final page that has no field annotation and no visible object.
                while (document.PageCount > 1 && IsEmptyTrailingPage(document.Pages[document.PageCount - 1])) document.Pages.RemoveAt(document.PageCount - 1);
                // Runs after the blank-page loop, so it inspects whatever page is last once those
                // pages are gone.
                RemoveFooterOnlyTail(document);
                document.Info.Elements["/Creator"] = new PdfString("Uzlaştırmacı Asistanı — Mellavex Yazılım", PdfStringEncoding.Unicode);
                document.Save(temp);
            }
            // The target is overwritten only after the full save has succeeded.
            File.Copy(temp, path, true);
        } finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Parts holds CString objects taken from Content itself, so changing their Value changes the
    /// parsed stream that is later written back.
    /// </summary>
    sealed class Footer { public CSequence Content; public readonly List<CString> Parts = new List<CString>(); public bool BodyText; public string Text { get { return string.Concat(Parts.Select(part => part.Value)); } } }
    static Footer ReadFooter(PdfPage page) {
        var footer = new Footer { Content = ContentReader.ReadContent(page) };
        // NaN means the text position is unknown; only an absolute Tm gives a known y.
        double y = double.NaN;
        for (int i = 0; i < footer.Content.Count; i++) {
            var op = footer.Content[i] as COperator; if (op == null) continue;
            string name = op.OpCode.Name;
            // BT and the relative moves Td, TD and T* reset y to unknown. Non-blank text shown
            // while y is unknown counts as body text rather than footer.
            if (name == "BT") y = double.NaN;
            if (name == "Tm" && op.Operands.Count == 6) double.TryParse(op.Operands[5].ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out y);
            if (name == "Td" || name == "TD" || name == "T*") y = double.NaN;
            if (name != "TJ" && name != "Tj" && name != "'" && name != "\"") continue;
            var parts = new List<CString>(); CollectStrings(op.Operands, parts);
            // For example, "1 0 0 1 300 40 Tm (2/3) Tj" gives y = 40, so "2/3" joins the footer
            // parts.
            if (!double.IsNaN(y) && y >= 0 && y < 60) footer.Parts.AddRange(parts);
            else if (parts.Any(part => !string.IsNullOrWhiteSpace(part.Value))) footer.BodyText = true;
        }
        return footer;
    }
    /// <summary>
    /// Recursive because a TJ operand is an array that mixes strings with kerning numbers.
    /// </summary>
    static void CollectStrings(CSequence sequence, List<CString> strings) {
        for (int i = 0; i < sequence.Count; i++) {
            var s = sequence[i] as CString; if (s != null) strings.Add(s);
            var array = sequence[i] as CArray; if (array != null) CollectStrings(array, strings);
        }
    }
    static void RemoveFooterOnlyTail(PdfDocument document) {
        int pages = document.PageCount; if (pages < 2) return;
        var last = document.Pages[pages - 1];
        var tail = ReadFooter(last);
        // The last page qualifies only with no annotations, no body text and a footer reading
        // exactly its own "pages/pages", e.g. "3/3".
        if (last.Annotations.Count > 0 || tail.BodyText || tail.Text.Trim() != pages + "/" + pages) return;
        // Allows state, colour, clipping, marked-content and text-setup operators plus fills. Path
        // drawing, strokes and XObject painting are excluded, so any of them keeps the page.
        var allowed = new[] { "q", "Q", "cm", "w", "J", "j", "M", "d", "RG", "rg", "G", "g", "K", "k", "CS", "cs", "SC", "sc", "SCN", "scn", "re", "W", "W*", "n", "Dictionary", "BMC", "BDC", "EMC", "gs", "f*", "BT", "ET", "Tf", "Tm", "TJ", "Tj", "Tc", "Tw", "Tz", "TL", "Ts", "Tr" };
        COperator previous = null;
        for (int i = 0; i < tail.Content.Count; i++) {
            var op = tail.Content[i] as COperator; if (op == null || !allowed.Contains(op.OpCode.Name)) return;
            // Marked content that carries ActualText counts as real content.
            if (op.OpCode.Name == "Dictionary" && op.ToString().Contains("ActualText")) return;
            if (op.OpCode.Name == "f*") {
                // A fill is accepted only directly after a four-operand rectangle at most 2 units
                // thick in one direction. For example, 500 by 1 passes while 3 by 3 stops the
                // removal.
                if (previous == null || previous.OpCode.Name != "re" || previous.Operands.Count != 4) return;
                double width, height;
                if (!double.TryParse(previous.Operands[2].ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out width) || !double.TryParse(previous.Operands[3].ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out height)) return;
                if (Math.Abs(width) > 2 && Math.Abs(height) > 2) return;
            }
            previous = op;
        }
        var earlierFooters = new List<Footer>();
        // Each earlier page must have no footer text or exactly "k/pages"; one mismatch aborts
        // before anything is removed.
        for (int page = 0; page < pages - 1; page++) { var footer = ReadFooter(document.Pages[page]); if (!string.IsNullOrWhiteSpace(footer.Text) && footer.Text.Trim() != (page + 1) + "/" + pages) return; earlierFooters.Add(footer); }
        document.Pages.RemoveAt(pages - 1);
        for (int page = 0; page < earlierFooters.Count; page++) {
            var footer = earlierFooters[page]; if (string.IsNullOrWhiteSpace(footer.Text)) continue;
            int slash = footer.Text.IndexOf('/');
            // Keeps the text up to the slash, inserts the new total and skips the old total's
            // digits, then pads to the old length. For example, "9/10" becomes "9/9 " and "2/3"
            // becomes "2/2".
            string replacement = (footer.Text.Substring(0, slash + 1) + document.PageCount + footer.Text.Substring(slash + 1 + pages.ToString(CultureInfo.InvariantCulture).Length)).PadRight(footer.Text.Length);
            int offset = 0;
            // Each string part receives a slice of its original length, so the text is split back
            // across the same show operators.
            foreach (var part in footer.Parts) { int length = part.Value.Length; part.Value = replacement.Substring(offset, length); offset += length; }
            // The page's content streams are replaced by one stream serialized from the edited
            // sequence.
            document.Pages[page].Contents.Elements.Clear();
            document.Pages[page].Contents.AppendContent().CreateStream(footer.Content.ToContent());
        }
    }
    static bool IsEmptyTrailingPage(PdfPage page) {
        if (page.Annotations.Count > 0) return false;
        var sequence = ContentReader.ReadContent(page);
        var list = new List<COperator>(); for (int i = 0; i < sequence.Count; i++) if (sequence[i] is COperator) list.Add((COperator)sequence[i]);
        // A page with more than 60 operators is always treated as having content.
        var operations = list.ToArray(); if (operations.Length > 60) return false;
        // Unlike the footer check, lines and strokes are allowed, but there are no text operators,
        // so any BT or Tj makes the page non-empty.
        var allowed = new[] { "q", "Q", "cm", "w", "J", "j", "M", "d", "RG", "rg", "G", "g", "K", "k", "CS", "cs", "SC", "sc", "SCN", "scn", "m", "l", "re", "h", "S", "s", "W", "W*", "n", "Dictionary", "BMC", "BDC", "EMC", "gs", "f*" };
        for (int i = 0; i < operations.Length; i++) {
            var operation = operations[i];
            if (operation.OpCode.Name == "Dictionary" && operation.ToString().Contains("ActualText")) return false;
            if (operation.OpCode.Name == "f*") {
                if (i == 0 || operations[i - 1].OpCode.Name != "re") return false;
                var operands = operations[i - 1].Operands;
                double x, y, width, height;
                if (operands.Count != 4 || !double.TryParse(operands[0].ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out x) || !double.TryParse(operands[1].ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out y) || !double.TryParse(operands[2].ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out width) || !double.TryParse(operands[3].ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out height)) return false;
                // Word may leave a tiny, invisible path-finish marker in the final page after page splitting.
                if (Math.Abs(width) > 1.5 || Math.Abs(height) > 8 || (x > 20 && y > 20)) return false;
            }
        }
        // Even when every operator is allowed, more than 8 path pieces (m, l or re) mean the page
        // draws something.
        return operations.All(operation => allowed.Contains(operation.OpCode.Name)) && operations.Count(operation => operation.OpCode.Name == "m" || operation.OpCode.Name == "l" || operation.OpCode.Name == "re") <= 8;
    }
}

}
