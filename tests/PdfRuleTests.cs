using System.IO;
using System.Linq;
using System.Text;
using Mellavex.Desktop;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using Xunit;

namespace Mellavex.Tests {
 /// <summary>Rules of PDF finishing (M13, M14): trailing pages, footer renumbering, form fields, creator, merging.</summary>
 public class PdfRuleTests {
  // Text is placed with Tm, as Word's PDF export places it; XGraphics places it with Td, which the
  // pipeline reads as body text, so the pages are written as raw content streams.
  static string Text(double y, string value) { return "BT /F1 10 Tf 1 0 0 1 280 " + y + " Tm (" + value + ") Tj ET\n"; }

  /// <summary>One page per entry: its content stream, or null for a page with no content.</summary>
  static string Pdf(string path, double width, params string[] pages) {
   using (var document = new PdfDocument()) {
    foreach (var content in pages) {
     var page = document.AddPage(); page.Width = width; page.Height = 842;
     if (content == null) continue;
     var font = new PdfDictionary(document); font.Elements["/Type"] = new PdfName("/Font"); font.Elements["/Subtype"] = new PdfName("/Type1"); font.Elements["/BaseFont"] = new PdfName("/Helvetica");
     var fonts = new PdfDictionary(document); fonts.Elements["/F1"] = font; page.Resources.Elements["/Font"] = fonts;
     page.Contents.AppendContent().CreateStream(Encoding.ASCII.GetBytes(content));
    }
    document.Save(path);
   }
   return path;
  }

  static string[] PageTexts(string path) {
   using (var document = PdfReader.Open(path, PdfDocumentOpenMode.Import))
    return document.Pages.Cast<PdfPage>().Select(page => { var sequence = ContentReader.ReadContent(page); var text = new StringBuilder(); Collect(sequence, text); return text.ToString(); }).ToArray();
  }
  static void Collect(CSequence sequence, StringBuilder text) { foreach (var item in sequence) { if (item is CString s) text.Append(s.Value).Append('|'); else if (item is CSequence inner) Collect(inner, text); else if (item is COperator op) Collect(op.Operands, text); } }

  [Fact]
  public void FinalizeDropsBlankAndFooterOnlyTailsRenumbersAndSetsCreator() {
   var folder = TestFiles.NewFolder();
   // A blank trailing page goes; the body page stays.
   var blank = Pdf(Path.Combine(folder, "blank.pdf"), 595, Text(700, "Metin"), null);
   PdfPipeline.FinalizeGenerated(blank);
   Assert.Equal(new[] { "Metin|" }, PageTexts(blank));
   using (var document = PdfReader.Open(blank, PdfDocumentOpenMode.Import)) Assert.Equal("Uzlaştırmacı Asistanı — Mellavex Yazılım", document.Info.Creator);
   // A last page holding only "3/3" goes, and the earlier "k/3" footers read "k/2".
   var tail = Pdf(Path.Combine(folder, "tail.pdf"), 595, Text(700, "Bir") + Text(30, "1/3"), Text(700, "Iki") + Text(30, "2/3"), Text(30, "3/3"));
   PdfPipeline.FinalizeGenerated(tail);
   Assert.Equal(new[] { "Bir|1/2|", "Iki|2/2|" }, PageTexts(tail));
   // A last page whose footer is not "N/N", or that holds body text, is kept with every footer as it was.
   foreach (var last in new[] { Text(30, "2/3"), Text(700, "Son") + Text(30, "3/3") }) {
    var kept = Pdf(Path.Combine(folder, "kept.pdf"), 595, Text(700, "Bir") + Text(30, "1/3"), Text(700, "Iki") + Text(30, "2/3"), last);
    PdfPipeline.FinalizeGenerated(kept);
    Assert.Equal(3, PageTexts(kept).Length); Assert.Equal("Bir|1/3|", PageTexts(kept)[0]);
   }
  }

  [Fact]
  public void FinalizeRefusesFormFieldsAndLeavesTheFile() {
   var folder = TestFiles.NewFolder(); var path = Path.Combine(folder, "form.pdf");
   using (var document = new PdfDocument()) {
    document.AddPage();
    var field = new PdfDictionary(document); field.Elements["/FT"] = new PdfName("/Tx"); field.Elements["/T"] = new PdfString("ad"); document.Internals.AddObject(field);
    var form = new PdfDictionary(document); form.Elements["/Fields"] = new PdfArray(document, field.Reference); document.Internals.Catalog.Elements["/AcroForm"] = form;
    document.Save(path);
   }
   var before = File.ReadAllBytes(path);
   Assert.Throws<InvalidDataException>(() => PdfPipeline.FinalizeGenerated(path));
   Assert.Equal(before, File.ReadAllBytes(path));
   Assert.Equal(new[] { path }, Directory.GetFiles(folder));
  }

  [Fact]
  public void MergeKeepsSourceOrderAndRefusesAnEmptySource() {
   var folder = TestFiles.NewFolder();
   var first = Pdf(Path.Combine(folder, "a.pdf"), 300, Text(700, "A1"), Text(700, "A2"));
   var second = Pdf(Path.Combine(folder, "b.pdf"), 400, Text(700, "B1"));
   var target = Path.Combine(folder, "merged.pdf");
   NotificationWorkflow.Merge(new[] { second, first }, target);
   Assert.Equal(new[] { "B1|", "A1|", "A2|" }, PageTexts(target));
   var empty = Path.Combine(folder, "empty.pdf"); File.WriteAllBytes(empty, EmptyPdf());
   var refused = Path.Combine(folder, "refused.pdf");
   Assert.Throws<InvalidDataException>(() => NotificationWorkflow.Merge(new[] { first, empty }, refused));
   Assert.False(File.Exists(refused));
  }

  /// <summary>A well-formed PDF with no pages; PDFsharp refuses to save one.</summary>
  static byte[] EmptyPdf() {
   var objects = new[] { "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [] /Count 0 >>" };
   var text = new StringBuilder("%PDF-1.4\n"); var offsets = new int[objects.Length];
   for (int i = 0; i < objects.Length; i++) { offsets[i] = text.Length; text.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n"); }
   int xref = text.Length; text.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
   foreach (var offset in offsets) text.Append(offset.ToString("D10")).Append(" 00000 n \n");
   text.Append("trailer\n<< /Size ").Append(objects.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
   return Encoding.ASCII.GetBytes(text.ToString());
  }
 }
}
