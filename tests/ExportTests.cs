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
  public void DocxExportCopiesAndKeepsPrevious() {
   var folder = TestFiles.NewFolder();
   var source = TestFiles.Word(Path.Combine(folder, "kaynak.docx"), "Birinci paragraf");
   var target = Path.Combine(folder, "out", "hedef.docx");
   DocumentExportService.Export(source, target);
   Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(target));
   DocumentExportService.Export(source, source);
   Assert.Single(Directory.GetFiles(folder));
   File.WriteAllText(target, "eski");
   DocumentExportService.Export(source, target);
   Assert.Equal("eski", File.ReadAllText(target + ".previous"));
   Assert.Throws<NotSupportedException>(() => DocumentExportService.Export(source, Path.Combine(folder, "x.rtf")));
  }
 }
}
