/*
 * Builds test inputs on disk. NewFolder makes a uniquely named folder under the base directory's
 * temp folder. Word writes a minimal .docx zip that holds word/document.xml plus any extra named
 * parts. The paragraph overload wraps each string in one w:p/w:r/w:t and hands the result to the
 * part overload. The assembly attribute makes all tests run one after another.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Xml.Linq;

// Tests share the workspace (the test folder) and the layer's static state, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Mellavex.Tests {
 /// <summary>Made inputs: fresh folders and small Word documents.</summary>
 static class TestFiles {
  public static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
  /// <summary>
  /// The GUID in "N" form is 32 hex digits with no dashes, so two calls never share a folder.
  /// </summary>
  public static string NewFolder() { var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "temp", "test-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(path); return path; }
  public static string Word(string path, params string[] paragraphs) {
   var body = new XElement(W + "body"); foreach (var text in paragraphs) body.Add(new XElement(W + "p", new XElement(W + "r", new XElement(W + "t", text))));
   return Word(path, new XDocument(new XElement(W + "document", new XAttribute(XNamespace.Xmlns + "w", W), body)));
  }
  public static string Word(string path, XDocument document, params (string name, XDocument part)[] parts) {
   // The delete is needed because ZipArchiveMode.Create opens the file as new and fails if it
   // already exists.
   Directory.CreateDirectory(Path.GetDirectoryName(path)); if (File.Exists(path)) File.Delete(path);
   using (var zip = ZipFile.Open(path, ZipArchiveMode.Create)) {
    using (var stream = zip.CreateEntry("word/document.xml").Open()) document.Save(stream);
    foreach (var (name, part) in parts) using (var stream = zip.CreateEntry(name).Open()) part.Save(stream);
   }
   return path;
  }
 }
}
