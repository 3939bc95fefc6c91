/*
 * Bolds settlement-outcome phrases and edim field labels inside a .docx document body, in place.
 * The archive is opened for update and word/document.xml is parsed with whitespace kept. In each
 * paragraph with a match, plain text runs are split by Piece into unbolded and bolded pieces. The
 * part is written back only when some run was replaced, so a document with no match keeps its
 * original entry.
 */
using System;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Mellavex.Desktop
{
    public static class DocumentResults
    {
        private static readonly XNamespace Word =
            "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

        public static void Apply(string path)
        {
            using (var archive = ZipFile.Open(path, ZipArchiveMode.Update))
            {
                var part = archive.GetEntry("word/document.xml");
                if (part == null) return;
                XDocument document;
                using (var input = part.Open())
                    document = XDocument.Load(input, LoadOptions.PreserveWhitespace);
                var changed = false;
                foreach (var paragraph in document.Descendants(Word + "p"))
                {
                    // Matching runs on the whole paragraph so phrases split across runs are found;
                    // position maps offsets onto each run, also runs inside hyperlinks, tracked
                    // insertions and other wrappers, whose text the match counts too.
                    var text = string.Concat(paragraph.Descendants(Word + "t").Select(node => node.Value));
                    var matches = Regex.Matches(text,
                        @"UZLAŞMA SAĞLANAMAMIŞTIR|UZLAŞMA SAĞLANMIŞTIR|UZLAŞMA SAĞLANAMADI|UZLAŞMA SAĞLANDI|EDİMLİ UZLAŞMA|EDİMSİZ UZLAŞMA|Edimin türü\s*:|Edimin içeriği\s*:|Tarafların üzerinde anlaştıkları edimin yerine getirilme şekli ve zamanı\s*:",
                        RegexOptions.IgnoreCase);
                    if (matches.Count == 0) continue;
                    var position = 0;
                    // ToArray takes a snapshot of the runs because ReplaceWith changes the tree
                    // during the loop.
                    foreach (var run in paragraph.Descendants(Word + "r").ToArray())
                    {
                        var runText = string.Concat(run.Elements(Word + "t").Select(node => node.Value));
                        var runStart = position;
                        position += runText.Length;
                        // Runs with other children, such as tabs or breaks, stay whole, but their
                        // text has already advanced position, so offsets for later runs stay
                        // aligned.
                        if (run.Elements().Any(node => node.Name != Word + "t" && node.Name != Word + "rPr")) continue;
                        var cursor = 0;
                        var pieces = new System.Collections.Generic.List<XElement>();
                        foreach (Match match in matches)
                        {
                            // Each match is clipped to this run: a run starting at offset 10 with
                            // 8 characters and a match at 12 of length 20 give start 2 and end 8.
                            var start = Math.Max(0, match.Index - runStart);
                            var end = Math.Min(runText.Length, match.Index + match.Length - runStart);
                            if (end <= start) continue;
                            if (start > cursor) pieces.Add(Piece(run, runText.Substring(cursor, start - cursor), false));
                            pieces.Add(Piece(run, runText.Substring(start, end - start), true));
                            cursor = end;
                        }
                        // A run that no match touches keeps its original element.
                        if (pieces.Count == 0) continue;
                        if (cursor < runText.Length) pieces.Add(Piece(run, runText.Substring(cursor), false));
                        run.ReplaceWith(pieces);
                        changed = true;
                    }
                }
                if (!changed) return;
                // The old entry is removed before a new one with the same name is created, so the
                // archive holds a single document part.
                part.Delete();
                using (var output = archive.CreateEntry("word/document.xml", CompressionLevel.Optimal).Open())
                    document.Save(output, SaveOptions.DisableFormatting);
            }
        }

        /// <summary>
        /// Builds one run with the original run's attributes and a copy of its properties. Bold
        /// pieces get b and bCs exactly once each, and xml:space preserve keeps spaces at the edges
        /// of split text.
        /// </summary>
        private static XElement Piece(XElement original, string value, bool bold)
        {
            var run = new XElement(Word + "r", original.Attributes());
            var properties = original.Element(Word + "rPr") == null
                ? new XElement(Word + "rPr")
                : new XElement(original.Element(Word + "rPr"));
            if (bold)
            {
                properties.Elements(Word + "b").Remove();
                properties.Elements(Word + "bCs").Remove();
                properties.Add(new XElement(Word + "b"), new XElement(Word + "bCs"));
            }
            run.Add(properties, new XElement(Word + "t",
                new XAttribute(XNamespace.Xml + "space", "preserve"), value));
            return run;
        }
    }
}
