/*
 * Checks DocumentExportService.Export for a plain .docx copy, export onto the source itself, a
 * backup of an overwritten target, conversion to .udf, and refusal of any other extension.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Mellavex.Desktop;
using Xunit;

namespace Mellavex.Tests {
 public class ExportTests {
  [Fact]
  public void ExportWritesDocxAndUdfAndRefusesOtherTypes() {
   var folder = TestFiles.NewFolder();
   var source = TestFiles.Word(Path.Combine(folder, "kaynak.docx"), "Birinci paragraf", "İkinci paragraf");
   var target = Path.Combine(folder, "out", "hedef.docx");
   DocumentExportService.Export(source, target);
   // A .docx target is a byte-for-byte copy.
   Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(target));
   DocumentExportService.Export(source, source);
   // Exporting a file onto itself leaves only the source in the folder, with no backup or
   // temporary file.
   Assert.Single(Directory.GetFiles(folder));
   File.WriteAllText(target, "eski");
   DocumentExportService.Export(source, target);
   // The overwritten target's previous text is kept in a .previous file.
   Assert.Equal("eski", File.ReadAllText(target + ".previous"));
   var udf = Path.Combine(folder, "out", "hedef.udf"); DocumentExportService.Export(source, udf);
   XElement template; using (var zip = ZipFile.OpenRead(udf)) using (var stream = zip.GetEntry("content.xml").Open()) template = XDocument.Load(stream).Root;
   var text = template.Element("content").Value;
   // Each content element selects a slice of the root's text by startOffset and length. Every
   // paragraph comes out as its text followed by a newline slice.
   var pieces = template.Element("elements").Descendants("content").Select(piece => text.Substring((int)piece.Attribute("startOffset"), (int)piece.Attribute("length")));
   Assert.Equal(new[] { "Birinci paragraf", "\n", "İkinci paragraf", "\n" }, pieces);
   // Any other extension throws NotSupportedException.
   Assert.Throws<NotSupportedException>(() => DocumentExportService.Export(source, Path.Combine(folder, "x.rtf")));
  }
 }
}
