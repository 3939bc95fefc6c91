/*
 * Tests the Word rules on generated .docx parts: UDF export through DocumentExportService,
 * result-phrase bolding and atomic copies in DocumentActions, marker reading in TemplateManager
 * and outdated-text checks in TemplateRuntime. E, A, Val, Part and Run build WordprocessingML in
 * the w namespace. Udf writes a source document with extra parts, exports it, and returns the root
 * of content.xml from the UDF zip.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Mellavex.Desktop;
using Xunit;

namespace Mellavex.Tests {
 /// <summary>Rules of the Word jobs: UDF export (M12), result phrases and copies (M11, M17), markers and outdated legal text (M16, M17).</summary>
 public class WordRuleTests {
  static readonly XNamespace W = TestFiles.W;
  static XElement E(string name, params object[] content) { return new XElement(W + name, content); }
  static XAttribute A(string name, object value) { return new XAttribute(W + name, value); }
  static XElement Val(string name, object value) { return E(name, A("val", value)); }
  // Saved unindented, as Word saves its parts: indentation would put text between the runs.
  static XDocument Part(string root, params object[] content) { var part = new XDocument(new XElement(W + root, new XAttribute(XNamespace.Xmlns + "w", W), content)); part.AddAnnotation(SaveOptions.DisableFormatting); return part; }
  /// <summary>
  /// No rPr is written when no properties are given. xml:space="preserve" keeps edge spaces such as
  /// the one in "Karar ".
  /// </summary>
  static XElement Run(string text, params object[] properties) { return E("r", properties.Length == 0 ? null : E("rPr", properties), E("t", new XAttribute(XNamespace.Xml + "space", "preserve"), text)); }

  static XElement Udf(string folder, XDocument document, params (string, XDocument)[] parts) {
   var source = TestFiles.Word(Path.Combine(folder, "kaynak.docx"), document, parts); var target = Path.Combine(folder, "belge.udf");
   DocumentExportService.Export(source, target);
   using (var zip = ZipFile.OpenRead(target)) using (var stream = zip.GetEntry("content.xml").Open()) return XDocument.Load(stream).Root;
  }

  [Fact]
  public void UdfNumberingPrefixes() {
   // lvlText uses %n for the current number of level n, formatted by that level's numFmt.
   XElement Level(int level, int start, string format, string text) { return E("lvl", A("ilvl", level), Val("start", start), Val("numFmt", format), Val("lvlText", text)); }
   var numbering = Part("numbering",
    E("abstractNum", A("abstractNumId", 0), Level(0, 1, "decimal", "%1."), Level(1, 26, "upperLetter", "%1.%2")),
    E("abstractNum", A("abstractNumId", 1), Level(0, 4, "upperRoman", "%1)"), Level(1, 1, "bullet", "x")),
    E("num", A("numId", 1), Val("abstractNumId", 0)), E("num", A("numId", 2), Val("abstractNumId", 0)), E("num", A("numId", 3), Val("abstractNumId", 1)));
   // Each pair is (numId, ilvl). numIds 1 and 2 share abstract definition 0, numId 3 uses
   // definition 1, and numId 0 means no list.
   var items = new[] { (1, 0), (1, 1), (1, 1), (1, 0), (1, 1), (2, 0), (3, 0), (3, 0), (3, 1), (0, 0) };
   var body = E("body", items.Select(item => E("p", E("pPr", E("numPr", Val("ilvl", item.Item2), Val("numId", item.Item1))), Run("x"))));
   var udf = Udf(TestFiles.NewFolder(), Part("document", body), ("word/numbering.xml", numbering));
   // Splitting on '\n' gives one line per paragraph and a final empty entry. Level 1 starts at 26,
   // so it shows Z and then AA. numId 2 restarts at 1. Definition 1 starts at 4, giving IV and V,
   // and its bullet level shows •. The numId 0 paragraph has no prefix.
   var lines = udf.Element("content").Value.Split('\n');
   // Letters run on past Z, a lower level restarts under a new upper item, and a second list on the same definition counts on its own.
   Assert.Equal(new[] { "1. x", "1.Z x", "1.AA x", "2. x", "2.Z x", "1. x", "IV) x", "V) x", "• x", "x", "" }, lines);
  }

  [Fact]
  public void UdfStylePrecedence() {
   var styles = Part("styles",
    E("docDefaults", E("rPrDefault", E("rPr", Val("sz", 20), E("rFonts", A("ascii", "Arial")))), E("pPrDefault", E("pPr", Val("jc", "center")))),
    E("style", A("styleId", "Base"), E("pPr", Val("jc", "right")), E("rPr", E("b"), Val("sz", 24))),
    E("style", A("styleId", "Derived"), Val("basedOn", "Base"), E("rPr", E("i"), Val("sz", 28))),
    E("style", A("styleId", "Emph"), E("rPr", Val("b", 0), Val("u", "single"))));
   var body = E("body",
    E("p", E("pPr", Val("pStyle", "Derived"), Val("jc", "both")), Run("a"), Run("b", Val("rStyle", "Emph"), Val("sz", 32))),
    E("p", E("pPr", Val("pStyle", "Base")), Run("c")),
    E("p", Run("d")));
   var paragraphs = Udf(TestFiles.NewFolder(), Part("document", body), ("word/styles.xml", styles)).Element("elements").Elements("paragraph").ToArray();
   string Attribute(XElement element, string name) { return (string)element.Attribute(name); }
   // Alignment codes are justify 3, right 2 and center 1. They come from the direct jc, then
   // Base's style, then the document default.
   Assert.Equal(new[] { "3", "2", "1" }, paragraphs.Select(paragraph => Attribute(paragraph, "Alignment")));
   // Runs are taken as the content elements that carry a size attribute.
   var runs = paragraphs.SelectMany(paragraph => paragraph.Elements("content").Where(content => Attribute(content, "size") != null)).ToArray();
   // Direct beats the character style, which beats the paragraph style chain, which beats the defaults.
   Assert.Equal(new[] { "true|true||14|Arial", "false|true|true|16|Arial", "true|||12|Arial", "|||10|Arial" },
    runs.Select(run => string.Join("|", new[] { "bold", "italic", "underline", "size", "family" }.Select(name => Attribute(run, name)))));
  }

  [Fact]
  public void UdfTableBordersAndVerticalMerge() {
   XElement Border(string side, string value, int size) { return E(side, A("val", value), A("sz", size)); }
   XElement Cell(string text, params object[] properties) { return E("tc", properties.Length == 0 ? null : E("tcPr", properties), E("p", Run(text))); }
   var table = E("tbl",
    E("tblPr", E("tblBorders", Border("top", "single", 8), Border("left", "single", 8), Border("bottom", "single", 8), Border("right", "single", 8), Border("insideH", "single", 4), Border("insideV", "nil", 0))),
    E("tblGrid", E("gridCol", A("w", 2000)), E("gridCol", A("w", 3000))),
    E("tr", Cell("a", Val("vMerge", "restart")), Cell("b", E("tcBorders", Border("right", "dashed", 16)))),
    E("tr", Cell("", E("vMerge")), Cell("d")));
   // In a block-level content control, as a form's table may be.
   var rows = Udf(TestFiles.NewFolder(), Part("document", E("body", E("sdt", E("sdtContent", table))))).Element("elements").Element("table").Elements("row").ToArray();
   // sz counts eighths of a point, so 8 gives width 1 and the dashed 16 gives 2.
   string Describe(XElement cell) { return string.Join("|", new[] { "borderSpec", "borderWidth", "borderStyle" }.Select(name => (string)cell.Attribute(name))); }
   // Bits: top 2, right 4, bottom 8, left 16. The merged pair loses the edge between them.
   Assert.Equal(new[] { "18|1|borderStyle-plain", "14|2|borderStyle-dashed" }, rows[0].Elements("cell").Select(Describe));
   // The continued merge cell gets bottom 8 and left 16, which is 24, with no top. Cell d gets 2,
   // 4 and 8, which is 14.
   Assert.Equal(new[] { "24|1|borderStyle-plain", "14|1|borderStyle-plain" }, rows[1].Elements("cell").Select(Describe));
   // columnSpans lists the tblGrid widths in order.
   Assert.Equal("2000,3000", (string)rows[0].Attribute("columnSpans"));
  }

  [Fact]
  public void CopyGeneratedBoldsSplitResultPhraseOnlyForArchiveTargets() {
   var italic = E("i");
   // "UZLAŞMA SAĞLANAMAMIŞTIR" is split across a plain run and an italic run, so bolding must cut
   // both runs at the phrase's edges.
   var document = Part("document", E("body", E("p", Run("Sonuç: UZLAŞMA SAĞ"), Run("LANAMAMIŞTIR. Son", italic)), E("p", Run("Başka metin")), E("p", E("hyperlink", Run("Karar ")), Run("EDİMLİ UZLAŞMA"))));
   var source = TestFiles.Word(Path.Combine(TestFiles.NewFolder(), "sonuc.docx"), document);
   // The archive folder lies under RuntimeHost.Root but outside temp, so the bolding applies and
   // CopyGenerated returns 1.
   var archive = Path.Combine(RuntimeHost.Root, "archive-" + Guid.NewGuid().ToString("N"));
   try {
    Assert.Equal(1, DocumentActions.CopyGenerated(source, archive, "sonuc.docx"));
    XDocument saved; using (var zip = ZipFile.OpenRead(Path.Combine(archive, "sonuc.docx"))) using (var stream = zip.GetEntry("word/document.xml").Open()) saved = XDocument.Load(stream);
    string Describe(XElement run) { var properties = run.Element(W + "rPr"); return run.Element(W + "t").Value + (properties?.Element(W + "b") != null ? "+b" : "") + (properties?.Element(W + "i") != null ? "+i" : ""); }
    var paragraphs = saved.Descendants(W + "p").ToArray();
    // The italic piece keeps its italic and gains bold, and the text on either side of the phrase
    // stays unbolded.
    Assert.Equal(new[] { "Sonuç: ", "UZLAŞMA SAĞ+b", "LANAMAMIŞTIR+b+i", ". Son+i" }, paragraphs[0].Elements(W + "r").Select(Describe));
    // A paragraph without the phrase is copied unchanged, element for element.
    Assert.True(XNode.DeepEquals(document.Root.Element(W + "body").Elements().ElementAt(1), paragraphs[1]));
    // Text in a hyperlink before the phrase counts for the offsets as for the match.
    Assert.Equal(new[] { "Karar ", "EDİMLİ UZLAŞMA+b" }, paragraphs[2].Descendants(W + "r").Select(Describe));
   } finally { if (Directory.Exists(archive)) Directory.Delete(archive, true); }
   // A target inside temp/ is neither applied nor written.
   var untouched = TestFiles.Word(Path.Combine(TestFiles.NewFolder(), "sonuc.docx"), document); var before = File.ReadAllBytes(untouched);
   // NewFolder lies under a temp folder, so CopyGenerated returns 0, the source bytes stay the
   // same and nothing is written.
   var inside = TestFiles.NewFolder();
   Assert.Equal(0, DocumentActions.CopyGenerated(untouched, inside, "sonuc.docx"));
   Assert.Equal(before, File.ReadAllBytes(untouched)); Assert.Empty(Directory.GetFiles(inside));
  }

  [Fact]
  public void AtomicCopyKeepsStampedPreviousAndLeavesTheSamePath() {
   var folder = TestFiles.NewFolder(); var source = Path.Combine(folder, "yeni.docx"); var target = Path.Combine(folder, "hedef.docx");
   File.WriteAllText(source, "yeni"); File.WriteAllText(target, "eski");
   DocumentActions.AtomicCopy(source, target);
   Assert.Equal("yeni", File.ReadAllText(target));
   var previous = Directory.GetFiles(folder).Where(file => file != source && file != target).ToArray();
   // The replaced target is kept as hedef.docx.<21 digits>.previous with the old content.
   Assert.Single(previous); Assert.Matches(@"^hedef\.docx\.\d{21}\.previous$", Path.GetFileName(previous[0])); Assert.Equal("eski", File.ReadAllText(previous[0]));
   // The same file reached through a path with "." is not copied onto itself: the folder keeps
   // three files and the content is unchanged.
   DocumentActions.AtomicCopy(target, Path.Combine(folder, ".", "hedef.docx"));
   Assert.Equal(3, Directory.GetFiles(folder).Length); Assert.Equal("yeni", File.ReadAllText(target));
  }

  [Fact]
  public void ReadMarkersJoinsRunsReadsHeadersAndFootersAndKeepsCase() {
   // XXA and dXX lie in separate runs and must be joined into XXAdXX. XXadXX stays a separate
   // marker because case is kept.
   var document = Part("document", E("body", E("p", Run("XXA"), Run("dXX ve XXadXX"))));
   var path = TestFiles.Word(Path.Combine(TestFiles.NewFolder(), "sablon.sbl"), document,
    ("word/header1.xml", Part("hdr", E("p", Run("XXBaslikXX")))), ("word/footer2.xml", Part("ftr", E("p", Run("XXAltXX")))), ("word/comments.xml", Part("comments", E("p", Run("XXYokXX")))));
   // Markers come from headers and footers as well as the body, but XXYokXX in comments.xml is not
   // read; the ordinal sort puts capitals first.
   Assert.Equal(new[] { "XXAdXX", "XXAltXX", "XXBaslikXX", "XXadXX" }, TemplateManager.ReadMarkers(path).OrderBy(marker => marker, StringComparer.Ordinal));
  }

  [Fact]
  public void OutdatedLegalTextOfferPeriodAndCompensationSentence() {
   var folder = TestFiles.NewFolder(); int count = 0;
   // The counter gives each call a new file name, so earlier documents are not overwritten.
   bool Outdated(params string[] paragraphs) { return TemplateRuntime.HasOutdatedLegalText(TestFiles.Word(Path.Combine(folder, ++count + ".docx"), paragraphs)); }
   // A three-day reply period next to the offer counts as outdated whether it is written as a
   // digit, as a word or as "3 (Üç)". Seven days, or three days without the offer, does not count.
   Assert.True(Outdated("Teklifi inceleyip 3 gün içinde bildiriniz."));
   Assert.True(Outdated("Bu teklif formunu üç gün içinde iade ediniz."));
   Assert.True(Outdated("Teklif hakkındaki kararınızı 3 (Üç) gün içinde bildiriniz."));
   Assert.False(Outdated("Teklifi inceleyip 7 gün içinde bildiriniz."));
   Assert.False(Outdated("Görüşme 3 gün sonra yapılacaktır."));
   const string compensation = "Uzlaşmanın sağlanması halinde tarafların birbirine karşı tazminat davası açamaz.";
   // The compensation sentence is outdated unless the same sentence keeps the exception for
   // damages not known at settlement; the exception in a separate paragraph does not save it.
   Assert.True(Outdated(compensation));
   Assert.False(Outdated("Uzlaşmanın sağlanması halinde, uzlaşma anında tespit edilemeyen zararlar dışında tazminat davası açılamaz."));
   Assert.True(Outdated(compensation, "Uzlaşma anında tespit edilemeyen zararlar saklıdır."));
  }
 }
}
